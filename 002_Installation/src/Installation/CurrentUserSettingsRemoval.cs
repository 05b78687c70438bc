namespace TORLARIA.Installation;

public sealed class CurrentUserSettingsRemoval : IDisposable
{
    internal static CurrentUserSettingsRemoval Begin(InstallationEnvironment env) => throw new NotImplementedException();
    public void Commit() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
