namespace TORLARIA.Installation;

/// <summary>ACLs of all-users folders and files.</summary>
internal static class MachineSecurity
{
    public static void ValidateProtectedDirectory(string path) => throw new NotImplementedException();
    public static void CreateProtectedDirectory(string path,bool repairExisting=false,bool requireNew=false) => throw new NotImplementedException();
    public static void GiveApplicationReadAccess(string path) => throw new NotImplementedException();
}
