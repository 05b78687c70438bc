using TORLARIA.Runtime;

namespace TORLARIA.Installation;

public sealed record PowerShellEditionStatus(string Edition, string? ProfilePath, bool Enabled);

public sealed record PowerShellIntegrationStatus(IReadOnlyList<PowerShellEditionStatus> Editions);

public sealed class PowerShellIntegrationService(InstallationEnvironment env)
{
    public PowerShellIntegrationStatus Status(string modulePath) => throw new NotImplementedException();
    public PowerShellIntegrationResult Enable(string modulePath, bool requireModule) => throw new NotImplementedException();
    public PowerShellIntegrationResult Disable(string modulePath, bool requireModule) => throw new NotImplementedException();
    public PowerShellIntegrationChange BeginDisable(string modulePath, bool requireModule) => throw new NotImplementedException();
}
