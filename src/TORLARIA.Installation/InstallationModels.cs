/*
 * Plain data shapes shared by setup: the options of one run, the stored record of an installation,
 * the payload manifest and its files, owned shortcuts, and an internal journal of file changes and
 * registry snapshots. JsonDefaults gives them one serializer configuration: web defaults
 * (camelCase names, case-insensitive reading), indented output and enums written as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace TORLARIA.Installation;

/// <summary>
/// AllUsers is only a second name for Machine with the same value, so comparisons against either
/// name give the same result.
/// </summary>
public enum InstallScope { CurrentUser, Machine, AllUsers = Machine }

public enum ProgressLevel { Info, Success, Warning, Error }

public sealed record InstallProgress(int? Percent, string Message, ProgressLevel Level);

public sealed class InstallOptions
{
    public string Directory { get; set; } = "";
    /// <summary>
    /// A new options object defaults to the all-users scope, PATH entry and Start Menu shortcut;
    /// every other flag starts false.
    /// </summary>
    public InstallScope Scope { get; set; } = InstallScope.AllUsers;
    public bool AddToPath { get; set; } = true;
    public bool StartMenuShortcut { get; set; } = true;
    public bool DesktopShortcut { get; set; }
    public bool MigrateInno { get; set; }
    public bool PowerShellIntegration { get; set; }
    public bool PowerShellIntegrationSpecified { get; set; }
    public bool RepairPowerShellIntegration { get; set; }
    public bool RepairExisting { get; set; }
}

public sealed class InstallationRecord
{
    public string Directory { get; set; } = "";
    public string Version { get; set; } = "";
    public InstallScope Scope { get; set; }
    public InstallOptions Options { get; set; } = new();
    public List<PayloadFile> Files { get; set; } = [];
    public List<OwnedShortcut> Shortcuts { get; set; } = [];
    public DateTimeOffset InstalledAt { get; set; }
    public bool OwnsPathEntry { get; set; }
    /// <summary>
    /// WindowsIntegration.RemovePath reads this flag. When it is true and the removed entry was the
    /// last one, a trailing ';' is put back.
    /// </summary>
    public bool PathReusedTrailingSeparator { get; set; }
    public bool IsLegacyInno { get; set; }
    public string LegacyUninstallCommand { get; set; } = "";
    public bool RequiresRecovery { get; set; }
    public bool RecoveryHasPreviousOptions { get; set; }
}

public sealed class PayloadFile
{
    public string Path { get; set; } = "";
    public long Length { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class PayloadManifest
{
    public string Version { get; set; } = "";
    public string RuntimeIdentifier { get; set; } = "";
    public long TotalBytes { get; set; }
    public List<PayloadFile> Files { get; set; } = [];
}

public sealed class OwnedShortcut
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// AppBefore has the shape that WindowsIntegration.RestoreApp takes, and PathBefore and PathAfter
/// have the shape that WritePath takes, so a journal holds what those calls need to put the
/// registry back.
/// </summary>
internal sealed class TransactionJournal
{
    public string Directory { get; set; } = "";
    public InstallScope Scope { get; set; }
    public List<FileChange> Changes { get; set; } = [];
    public bool AppChanged { get; set; }
    public RegistrySnapshot? AppBefore { get; set; }
    public bool PathChanged { get; set; }
    public RegistryValueSnapshot? PathBefore { get; set; }
    public RegistryValueSnapshot? PathAfter { get; set; }
    public bool Committed { get; set; }
}

internal sealed class FileChange
{
    public string Destination { get; set; } = "";
    public string Backup { get; set; } = "";
    public bool HadOriginal { get; set; }
    public string? NewHash { get; set; }
}

/// <summary>The values of one registry key; an empty snapshot means the key does not exist.</summary>
public sealed class RegistrySnapshot
{
    /// <summary>
    /// RestoreApp deletes the key and stops when this list is empty, so an empty snapshot restores
    /// a missing key.
    /// </summary>
    public List<RegistryValueSnapshot> Values { get; set; } = [];
}

/// <summary>One registry value as text: numbers in decimal, multi-strings joined by NUL, binary as hex.</summary>
public sealed class RegistryValueSnapshot
{
    public string Name { get; set; } = "";
    public string? Text { get; set; }
    /// <summary>
    /// WindowsIntegration.Value uses this kind to turn Text back into a DWord, QWord, string array,
    /// byte array or plain string.
    /// </summary>
    public RegistryValueKind Kind { get; set; }
}

internal static class JsonDefaults
{
    /// <summary>
    /// The same options instance serves every read and write, so enum names and property casing
    /// match between manifest, record and journal files.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
