using System;
using System.Collections.Generic;
using TORLARIA.Installation;

namespace TORLARIA.Setup.UI.Services;

/// <summary>Command-line options shared by the installer and the stand-alone uninstaller.</summary>
/// <remarks>
/// The parser has no process or window dependencies, so every accepted option combination
/// can be tested deterministically. Interactive options order the choices presented by the
/// wizard; silent operation uses the corresponding defaults or requested values.
/// </remarks>
public sealed class SetupArguments
{
    /// <summary>All-user installation, the default scope.</summary>
    public InstallScope Scope { get; set; } = InstallScope.AllUsers;

    /// <summary>Destination directory. Null selects the scope-specific default.</summary>
    public string? Directory { get; set; }

    /// <summary>Requests the action directly without showing the action page.</summary>
    public SetupAction Action { get; set; }

    /// <summary>True when the user explicitly requested repair, modify or remove.</summary>
    public bool ActionSpecified { get; private set; }

    /// <summary>Runs to completion without showing the application window.</summary>
    public bool Silent { get; set; }

    /// <summary>Displays the command syntax and exits.</summary>
    public bool Help { get; private set; }

    /// <summary>Resumes an interrupted operation.</summary>
    public bool Resume { get; set; }

    /// <summary>True when the user explicitly selected a scope.</summary>
    public bool ScopeSpecified { get; private set; }

    /// <summary>Adds the installation folder to PATH. On by default.</summary>
    public bool AddToPath { get; set; } = true;

    /// <summary>True when PATH was requested on or off explicitly.</summary>
    public bool PathSpecified { get; private set; }

    /// <summary>Creates the Start Menu shortcut when installing.</summary>
    public bool StartMenuShortcut { get; set; } = true;

    /// <summary>True when Start Menu shortcut creation was requested on or off explicitly.</summary>
    public bool StartMenuSpecified { get; private set; }

    /// <summary>Creates the optional Desktop shortcut. Off by default.</summary>
    public bool DesktopShortcut { get; set; }

    /// <summary>True when Desktop shortcut creation was requested on or off explicitly.</summary>
    public bool DesktopSpecified { get; private set; }

    /// <summary>
    /// Removes a matching legacy Inno compatibility installation after
    /// the complete replacement installation validates. Administrator
    /// rights are required when that installation is all-user.
    /// </summary>
    public bool MigrateInno { get; set; }

    /// <summary>Configures PowerShell integration when installing.</summary>
    public bool PowerShellIntegration { get; set; }

    /// <summary>True when PowerShell integration was requested on or off explicitly.</summary>
    public bool PowerShellIntegrationSpecified { get; set; }

    /// <summary>Reconfigures PowerShell integration for an existing installation.</summary>
    public bool RepairPowerShellIntegration { get; set; }

    /// <summary>Internal non-repairable warning forwarded to the full installation after migration.</summary>
    public string? OperationWarning { get; internal set; }

    /// <summary>Removes user TORLARIA settings during uninstall.</summary>
    public bool RemoveSettings { get; set; }

    /// <summary>Optional log path. Null selects a new log under %LOCALAPPDATA%\TORLARIA\SetupLogs.</summary>
    public string? LogPath { get; set; }

    /// <summary>Directory whose rendered window screenshots are written before the process returns.</summary>
    public string? RenderDirectory { get; private set; }

    /// <summary>Writable copy of the uninstaller hosted from a temporary staging directory.</summary>
    public string? BootstrapSource { get; set; }

    /// <summary>Staging directory owned by that temporary copy after a prior update was interrupted.</summary>
    public string? BootstrapDirectory { get; set; }

    /// <summary>Parent installer process waited on by that temporary copy.</summary>
    public int? BootstrapParent { get; set; }

    /// <summary>Session identity that authorizes that temporary copy's staging cleanup.</summary>
    public string? BootstrapSha { get; set; }

    /// <summary>
    /// Parses arguments, which may use either slash options or GNU-style double-hyphen
    /// options. A valid empty command line takes the default interactive path.
    /// </summary>
    /// <param name="values">Raw process arguments.</param>
    /// <param name="uninstall">Exposes remove-only options while rejecting installer actions.</param>
    /// <returns>The requested setup configuration.</returns>
    /// <exception cref="ArgumentException">An argument is unknown or missing its required value.</exception>
    public static SetupArguments Parse(IEnumerable<string> values, bool uninstall)
    {
        var result = new SetupArguments();
        // Tracked apart from DesktopSpecified, which /no-desktop and /no-shortcut also set. This
        // way only /no-shortcut together with /desktop is refused, in either order.
        var shortcutDisabledExplicitly = false;
        var desktopEnabledExplicitly = false;
        foreach (var raw in values)
        {
            // "--dir=x" is read as "/dir=x". A single leading "-" is not rewritten and ends as an
            // unknown argument.
            var value = raw.StartsWith("--", StringComparison.Ordinal) ? "/" + raw[2..] : raw;
            var separator = value.IndexOf('=');
            // Only the text before the first '=' is the name, matched case-insensitively:
            // "/DIR=a=b" names /dir with the value "a=b".
            var name = (separator < 0 ? value : value[..separator]).ToLowerInvariant();
            // Surrounding quotes are trimmed. "/dir" alone gives null and "/dir=" gives an empty
            // value, and RequireValue refuses both. RequireFlag refuses even the empty value.
            var inline = separator < 0 ? null : value[(separator + 1)..].Trim('"');
            switch (name)
            {
                case "/help": case "/?":
                    RequireFlag(inline, name); result.Help = true; break;
                case "/silent":
                    RequireFlag(inline, name); result.Silent = true; break;
                // Installer-only cases carry "when !uninstall", so the uninstaller reports them
                // through default as unknown.
                case "/accept-license" when !uninstall:
                    // Accepted for familiar automation of the original license evaluation.
                    RequireFlag(inline, name);
                    break;
                case "/dir":
                    result.Directory = RequireValue(inline, name); break;
                case "/log":
                    result.LogPath = RequireValue(inline, name); break;
                case "/all-users":
                    RequireFlag(inline, name);
                    // Repeating the same scope is allowed; only the other scope conflicts.
                    if (result.ScopeSpecified && result.Scope != InstallScope.AllUsers)
                    {
                        throw new ArgumentException("/all-users and /per-user cannot be combined.");
                    }

                    result.Scope = InstallScope.AllUsers; result.ScopeSpecified = true; break;
                case "/per-user":
                    RequireFlag(inline, name);
                    if (result.ScopeSpecified && result.Scope != InstallScope.CurrentUser)
                    {
                        throw new ArgumentException("/all-users and /per-user cannot be combined.");
                    }

                    result.Scope = InstallScope.CurrentUser; result.ScopeSpecified = true; break;
                case "/repair" when !uninstall:
                    RequireFlag(inline, name); result.SelectAction(SetupAction.Repair); break;
                case "/modify" when !uninstall:
                    RequireFlag(inline, name); result.SelectAction(SetupAction.Modify); break;
                case "/remove" when !uninstall:
                    RequireFlag(inline, name); result.SelectAction(SetupAction.Remove); break;
                case "/no-path" when !uninstall:
                    RequireFlag(inline, name); result.AddToPath = false; result.PathSpecified = true; break;
                case "/path" when !uninstall:
                    RequireFlag(inline, name); result.AddToPath = true; result.PathSpecified = true; break;
                case "/no-shortcut" when !uninstall:
                    RequireFlag(inline, name);
                    result.StartMenuShortcut = false;
                    result.DesktopShortcut = false;
                    // /no-shortcut also fixes the Desktop choice off. A later /shortcut still
                    // turns the Start Menu shortcut back on.
                    result.DesktopSpecified = result.StartMenuSpecified = true;
                    shortcutDisabledExplicitly = true;
                    break;
                case "/shortcut" when !uninstall:
                    RequireFlag(inline, name); result.StartMenuShortcut = true; result.StartMenuSpecified = true; break;
                case "/no-start-menu" when !uninstall:
                    RequireFlag(inline, name); result.StartMenuShortcut = false; result.StartMenuSpecified = true; break;
                case "/desktop" when !uninstall:
                    RequireFlag(inline, name); result.DesktopShortcut = true; result.DesktopSpecified = true; desktopEnabledExplicitly = true; break;
                case "/no-desktop" when !uninstall:
                    RequireFlag(inline, name); result.DesktopShortcut = false; result.DesktopSpecified = true; break;
                case "/migrate-inno" when !uninstall:
                    RequireFlag(inline, name); result.MigrateInno = true; break;
                case "/powershell-integration" when !uninstall:
                    RequireFlag(inline, name); result.PowerShellIntegration = true; result.PowerShellIntegrationSpecified = true; break;
                case "/no-powershell-integration" when !uninstall:
                    RequireFlag(inline, name); result.PowerShellIntegration = false; result.PowerShellIntegrationSpecified = true; break;
                case "/repair-powershell-integration" when !uninstall:
                    RequireFlag(inline, name); result.RepairPowerShellIntegration = true; break;
                case "/remove-settings":
                    RequireFlag(inline, name); result.RemoveSettings = true; break;
                case "/resume":
                    RequireFlag(inline, name); result.Resume = true; break;
                case "/render-preview":
                    result.RenderDirectory = RequireValue(inline, name); break;
                case "/bootstrap-source" when uninstall:
                    result.BootstrapSource = RequireValue(inline, name); break;
                case "/bootstrap-directory" when uninstall:
                    result.BootstrapDirectory = RequireValue(inline, name); break;
                case "/bootstrap-parent" when uninstall:
                    // The value must parse as a positive integer.
                    if (!int.TryParse(RequireValue(inline, name), out var parent) || parent <= 0)
                    {
                        throw new ArgumentException("Invalid bootstrap parent process ID.");
                    }

                    result.BootstrapParent = parent;
                    break;
                case "/bootstrap-sha" when uninstall:
                    result.BootstrapSha = RequireValue(inline, name); break;
                default:
                    throw new ArgumentException($"Unknown argument '{raw}'. Use /help to list supported arguments.");
            }
        }

        // Checked after the loop, so the order of the two options does not matter.
        if (shortcutDisabledExplicitly && desktopEnabledExplicitly)
        {
            throw new ArgumentException("/no-shortcut and /desktop cannot be combined.");
        }

        // The uninstaller always removes, so only the installer needs /remove here.
        if (result.RemoveSettings && !uninstall && result.Action != SetupAction.Remove)
        {
            throw new ArgumentException("/remove-settings requires /remove or TORLARIAUninstall.exe.");
        }

        // A plain install or /repair may migrate.
        if (result.MigrateInno && result.Action is SetupAction.Modify or SetupAction.Remove)
        {
            throw new ArgumentException(
                "/migrate-inno cannot be combined with /modify or /remove. Migrate the legacy installation first.");
        }

        // /repair-powershell-integration alone or with /powershell-integration is accepted.
        if (result.RepairPowerShellIntegration && result.PowerShellIntegrationSpecified && !result.PowerShellIntegration)
        {
            throw new ArgumentException("/repair-powershell-integration and /no-powershell-integration cannot be combined.");
        }

        if (result.RenderDirectory is not null && (result.Resume || result.Silent))
        {
            throw new ArgumentException("Layout preview cannot be combined with /silent or /resume.");
        }

        // Directory, parent or hash without a source are accepted; only a source without all three
        // is refused.
        if (result.BootstrapSource is not null &&
            (result.BootstrapDirectory is null || result.BootstrapParent is null || result.BootstrapSha is null))
        {
            throw new ArgumentException("A bootstrap source requires the complete temporary uninstaller context.");
        }

        return result;
    }

    private void SelectAction(SetupAction action)
    {
        // Repeating the same action is allowed.
        if (ActionSpecified && Action != action)
        {
            throw new ArgumentException("/repair, /modify and /remove cannot be combined.");
        }

        Action = action;
        ActionSpecified = true;
    }

    private static void RequireFlag(string? value, string name)
    {
        if (value is not null)
        {
            throw new ArgumentException($"{name} does not accept a value.");
        }
    }

    private static string RequireValue(string? value, string name)
    {
        // A whitespace-only value counts as empty.
        return string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException($"{name} requires a nonempty value, for example {name}=\"D:\\TORLARIA\".")
            : value;
    }

    /// <summary>
    /// Serializes the decisions needed to continue in a stand-alone uninstaller process.
    /// Unknown arguments are rejected during parsing, so printable values are sufficient.
    /// </summary>
    /// <param name="uninstall">True when the command line is for the stand-alone uninstaller.</param>
    /// <returns>Arguments preserving the original scope, target and interaction mode.</returns>
    public IEnumerable<string> ToCommandLine(bool uninstall)
    {
        // The output must parse again with Parse for the same uninstall flag. Help,
        // RenderDirectory and OperationWarning are not carried.
        if (Silent)
        {
            yield return "/silent";
        }

        if (Resume)
        {
            yield return "/resume";
        }

        // The scope is always written, so the new process never falls back to the all-users
        // default.
        yield return Scope == InstallScope.AllUsers ? "/all-users" : "/per-user";
        if (Directory is not null)
        {
            // Values are written unquoted; each caller quotes arguments when building the process
            // command line.
            yield return "/dir=" + Directory;
        }
        if (LogPath is not null)
        {
            yield return "/log=" + LogPath;
        }

        // Install is the default action and has no option of its own.
        if (!uninstall && Action != SetupAction.Install)
        {
            yield return "/" + Action.ToString().ToLowerInvariant();
        }

        if (!uninstall && Action != SetupAction.Remove)
        {
            yield return AddToPath ? "/path" : "/no-path";
            // With both shortcuts off this writes /no-shortcut. With only Desktop on it must write
            // /no-start-menu, because Parse refuses /no-shortcut with /desktop.
            yield return StartMenuShortcut ? "/shortcut" : DesktopShortcut ? "/no-start-menu" : "/no-shortcut";
            if (DesktopShortcut)
            {
                yield return "/desktop";
            }
            else
            {
                yield return "/no-desktop";
            }

            // Parse refuses /migrate-inno with /modify; Remove never reaches this branch.
            if (MigrateInno && Action != SetupAction.Modify)
            {
                yield return "/migrate-inno";
            }

            // Omitted when not specified, so the new process keeps its own default.
            if (PowerShellIntegrationSpecified)
            {
                yield return PowerShellIntegration ? "/powershell-integration" : "/no-powershell-integration";
            }

            if (RepairPowerShellIntegration)
            {
                yield return "/repair-powershell-integration";
            }
        }

        // Written only where Parse accepts it: in the uninstaller, or in the installer with
        // /remove.
        if ((uninstall || Action == SetupAction.Remove) && RemoveSettings)
        {
            yield return "/remove-settings";
        }

        // Parse accepts the bootstrap options only for the uninstaller.
        if (BootstrapSource is not null)
        {
            yield return "/bootstrap-source=" + BootstrapSource;
        }
        if (BootstrapDirectory is not null)
        {
            yield return "/bootstrap-directory=" + BootstrapDirectory;
        }
        if (BootstrapParent is not null)
        {
            yield return "/bootstrap-parent=" + BootstrapParent;
        }
        if (BootstrapSha is not null)
        {
            yield return "/bootstrap-sha=" + BootstrapSha;
        }
    }
}
