using Microsoft.Win32;

namespace TORLARIA.Installation;

/// <summary>PATH, the Installed Apps entry and shortcuts.</summary>
internal static class WindowsIntegration
{
    public static RegistryValueSnapshot? ReadPath(InstallationEnvironment env,InstallScope scope) => throw new NotImplementedException();
    public static void WritePath(InstallationEnvironment env,InstallScope scope,RegistryValueSnapshot? value) => throw new NotImplementedException();
    public static bool ContainsPath(string? path,string directory) => throw new NotImplementedException();
    public static bool ContainsOwnedPath(string? path,string directory) => throw new NotImplementedException();
    public static RegistryValueSnapshot AddPath(RegistryValueSnapshot? path,string directory) => throw new NotImplementedException();
    public static RegistryValueSnapshot? RemovePath(RegistryValueSnapshot? path,string directory,bool reusedTrailingSeparator) => throw new NotImplementedException();
    public static RegistrySnapshot ReadApp(InstallationEnvironment env,InstallScope scope) => throw new NotImplementedException();
    public static void RestoreApp(InstallationEnvironment env,InstallScope scope,RegistrySnapshot? snapshot) => throw new NotImplementedException();
    public static void WriteApp(InstallationEnvironment env,InstallationRecord record,long totalBytes,string manifestSha256) => throw new NotImplementedException();
    public static void Shortcut(string path,string target,string arguments,string description,string workingDirectory) => throw new NotImplementedException();
}
