/*
 * Drives both setup executables from command line to exit code. Run parses arguments, opens the
 * log, loads the embedded payload for setup, then hands everything to a SetupViewModel that is
 * shown in a window, run without one, or rendered to PNG files. An uninstaller started from inside
 * its installation folder copies itself to a temporary folder, starts the copy with bootstrap
 * arguments carrying the original path, that folder, its process ID and hash, and returns. The
 * copy verifies itself, runs, then deletes the original launcher and schedules its own folder for
 * deletion.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TORLARIA.Installation;
using TORLARIA.Setup.UI.ViewModels;
using TORLARIA.Setup.UI.Views;

namespace TORLARIA.Setup.UI.Services;

/// <summary>Starts TORLARIASetup.exe and TORLARIAUninstall.exe: arguments, log, payload, window or silent run.</summary>
public static class SetupLauncher
{
    private const string ModuleRelativePath = @"PowerShell\TORLARIA.PowerShellIntegration.psm1";

    /// <summary>Runs the installer or the uninstaller and returns the process exit code.</summary>
    public static int Run(string[] args, bool uninstall, Assembly assembly, Func<Application> createApplication)
    {
        var title = uninstall ? "TORLARIA Uninstall" : "TORLARIA Setup";
        SetupArguments arguments;
        try
        {
            // A parse error is shown in a message box even when /silent was given, because the
            // arguments are not known until parsing succeeds.
            arguments = SetupArguments.Parse(args, uninstall);
        }
        catch (ArgumentException exception)
        {
            MessageBox.Show(exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }

        if (arguments.Help)
        {
            MessageBox.Show(Usage(uninstall), title, MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }

        SetupLog log;
        try
        {
            // Failing to open the log ends the run with 1; a silent run reports nothing.
            log = new SetupLog(arguments.LogPath, uninstall);
        }
        catch (Exception exception)
        {
            if (!arguments.Silent)
            {
                MessageBox.Show("Could not open the setup log: " + exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return 1;
        }

        using (log)
        {
            try
            {
                string? startupError = null;
                EmbeddedPayload? payload = null;
                // Only setup loads the payload. A load error is kept as text for the view model to
                // show instead of ending the run, while a payload that is simply absent gives null
                // without an error.
                if (!uninstall)
                {
                    try
                    {
                        payload = EmbeddedPayload.Load(assembly);
                    }
                    catch (Exception exception)
                    {
                        startupError = "The embedded installation payload could not be read: " + exception.Message;
                    }
                }

                // ToString(3) keeps major, minor and build, for example "2.4.1"; an assembly
                // without a version shows "0.0.0".
                var version = assembly.GetName().Version?.ToString(3) ?? "0.0.0";
                var service = new InstallationService();
                string? bootstrapDirectory = null;
                // Preview rendering never relaunches or checks a bootstrap copy.
                if (uninstall && arguments.RenderDirectory is null)
                {
                    if (arguments.BootstrapSource is null)
                    {
                        // When the copy was started, this process ends with 0 at once and the copy
                        // does the removal.
                        if (RelaunchFromTemporaryCopy(service, arguments, log))
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        bootstrapDirectory = VerifiedBootstrapDirectory(arguments);
                        if (bootstrapDirectory is null)
                        {
                            startupError ??= "This temporary uninstaller copy could not be verified. Run TORLARIAUninstall.exe from the TORLARIA installation folder again.";
                        }
                        else
                        {
                            // UninstallCore leaves the original launcher to this copy (FinishBootstrap).
                            InstallationEnvironment.Default.DeferredUninstallerPath = arguments.BootstrapSource;
                        }
                    }
                }

                var viewModel = new SetupViewModel(uninstall, payload, service, log, arguments, version, startupError);
                if (arguments.RenderDirectory is not null)
                {
                    return RenderPreview(viewModel, createApplication(), arguments.RenderDirectory);
                }

                if (arguments.Silent)
                {
                    RunSilently(viewModel);
                }
                else
                {
                    var app = createApplication();
                    var window = new SetupWindow(viewModel);
                    app.MainWindow = window;
                    app.Run(window);
                }

                // The bootstrap copy cleans up after every run; FinishBootstrap deletes the
                // original launcher only when the exit code is 0.
                if (bootstrapDirectory is not null)
                {
                    FinishBootstrap(arguments, bootstrapDirectory, viewModel.ExitCode, log);
                }

                return viewModel.ExitCode;
            }
            catch (Exception exception)
            {
                // TryWrite is used here because the error may come from the log itself.
                log.TryWrite("Error", exception.ToString());
                if (!arguments.Silent)
                {
                    MessageBox.Show(exception.Message + Environment.NewLine + Environment.NewLine + "Log: " + log.Path, title, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Any exception that escapes the run becomes exit code 2 for cancellation and 1
                // otherwise.
                return ErrorExitCode(exception);
            }
        }
    }

    /// <summary>
    /// Chooses the installation this run works on: the record at an explicit /dir (in the explicit
    /// scope, if any); for the uninstaller the record whose folder holds its launcher; else the
    /// first record of an explicit scope; else the first record. Null when none applies.
    /// </summary>
    public static InstallationRecord? SelectInstallation(IReadOnlyList<InstallationRecord> installations, SetupArguments arguments, bool uninstall)
    {
        if (arguments.Directory is not null)
        {
            return installations.FirstOrDefault(record => SafePaths.Same(record.Directory, arguments.Directory)
                && (!arguments.ScopeSpecified || record.Scope == arguments.Scope));
        }

        if (uninstall)
        {
            var launcher = arguments.BootstrapSource ?? Environment.ProcessPath;
            // For a bootstrap copy, BootstrapSource is the original launcher, so the installation
            // is still found from its folder and not from the temporary one. Within is false for
            // the folder itself, so the launcher has to lie inside it.
            var owner = installations.FirstOrDefault(record => launcher is not null && SafePaths.Within(record.Directory, launcher));
            if (owner is not null)
            {
                return owner;
            }
        }

        return arguments.ScopeSpecified
            ? installations.FirstOrDefault(record => record.Scope == arguments.Scope)
            : installations.FirstOrDefault();
    }

    public static bool IsAdministrator()
    {
        return InstallationEnvironment.IsAdministrator();
    }

    /// <summary>Tells the user how to recover an interrupted installation before anything else is done to it.</summary>
    public static string RecoveryGuidance(InstallationRecord installation)
    {
        // Machine compares equal to AllUsers, so both scopes map to /all-users.
        var scope = installation.Scope == InstallScope.AllUsers ? "/all-users" : "/per-user";
        return $"A previous TORLARIA operation at {installation.Directory} was interrupted. Recover it first: run TORLARIASetup.exe /repair {scope} /dir=\"{installation.Directory}\", then try again.";
    }

    /// <summary>
    /// Runs the same program elevated through UAC with the chosen arguments (the view model sets /resume)
    /// and returns its exit code; 2 when the prompt is declined.
    /// </summary>
    public static async Task<int> ElevateAsync(SetupArguments arguments, bool uninstall, SetupLog log)
    {
        // The "runas" verb needs UseShellExecute, which takes arguments as one string; each
        // argument is therefore quoted for the Windows command-line parser.
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The setup program path is unknown."))
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = string.Join(" ", arguments.ToCommandLine(uninstall).Select(QuoteArgument))
        };
        int exitCode;
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Windows did not start the administrator setup process.");
            await process.WaitForExitAsync();
            exitCode = process.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            log.Write("Warning", "The Windows administrator permission prompt was declined.");
            return 2;
        }

        log.Write("Info", $"The administrator setup process ended with exit code {exitCode}.");
        if (exitCode == 0 && (uninstall || arguments.Action == SetupAction.Remove))
        {
            // The elevated removal leaves this user's PowerShell profiles to this unelevated process.
            IReadOnlyList<string> diagnostics = [];
            try
            {
                diagnostics = new InstallationService().PowerShellIntegration
                    .Disable(Path.Combine(arguments.Directory!, ModuleRelativePath), false).Diagnostics;
            }
            catch (Exception exception)
            {
                // A failure here leaves exit code 0 but records a warning on the arguments and in
                // the log.
                arguments.OperationWarning = "Your PowerShell profile loaders could not be removed: " + exception.Message
                    + " They skip the missing module; remove the TORLARIA block from your PowerShell profiles manually.";
                log.TryWrite("Warning", arguments.OperationWarning);
            }

            foreach (var diagnostic in diagnostics)
            {
                log.TryWrite("Warning", diagnostic);
            }
        }

        return exitCode;
    }

    /// <summary>The exit code of a failed run: 2 when it was canceled, 1 otherwise.</summary>
    public static int ErrorExitCode(Exception exception)
    {
        return exception is OperationCanceledException ? 2 : 1;
    }

    private static void RunSilently(SetupViewModel viewModel)
    {
        // A silent run skips the welcome and maintenance pages and starts from the options page.
        if (viewModel.Page is SetupPage.Welcome or SetupPage.Maintenance)
        {
            viewModel.Page = SetupPage.WelcomeOptions;
        }

        // Progress reports come back to this thread one at a time, as they would to a window.
        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
        // The frame pumps this thread's dispatcher until the continuation sets Continue to false.
        // The continuation runs on the thread pool because this thread is busy pumping.
        var frame = new DispatcherFrame();
        var operation = viewModel.BeginOperationAsync();
        operation.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        // GetResult rethrows the operation's exception, which Run turns into a log entry and an
        // error exit code.
        operation.GetAwaiter().GetResult();
    }

    private static int RenderPreview(SetupViewModel viewModel, Application app, string directory)
    {
        Directory.CreateDirectory(directory);
        var window = new SetupWindow(viewModel);
        app.MainWindow = window;
        window.Show();
        // One image is written per SetupPreviewState value, named after it, and two more show the
        // PowerShell options page in its two variants.
        foreach (var state in Enum.GetValues<SetupPreviewState>())
        {
            viewModel.PreviewState(state);
            SavePng(window, Path.Combine(directory, state + ".png"));
        }

        viewModel.PreviewState(SetupPreviewState.Options);
        viewModel.PreviewPowerShellOptions(true);
        SavePng(window, Path.Combine(directory, "PowerShellRepair.png"));
        viewModel.PreviewPowerShellOptions(false);
        SavePng(window, Path.Combine(directory, "PowerShellOptions.png"));
        window.Close();
        return 0;
    }

    private static void SavePng(Window window, string path)
    {
        window.UpdateLayout();
        // Waiting for a no-op at Background priority lets queued layout and render work finish
        // before the capture.
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        var content = (FrameworkElement)window.Content;
        // At 96 DPI one pixel equals one device-independent unit, so the bitmap matches the
        // content size, rounded up.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Started from inside its installation folder, the uninstaller cannot remove its own file:
    /// it starts a verified copy from a temporary folder and returns.
    /// </summary>
    private static bool RelaunchFromTemporaryCopy(InstallationService service, SetupArguments arguments, SetupLog log)
    {
        var launcher = Environment.ProcessPath;
        var installation = SelectInstallation(service.DetectInstallations(), arguments, true);
        // False means the uninstaller is not running from inside an installation and Run goes on
        // normally.
        if (launcher is null || installation is null || !SafePaths.Within(installation.Directory, launcher))
        {
            return false;
        }

        if (!arguments.ScopeSpecified)
        {
            // The command line always names a scope; keep the one of the installation found.
            arguments.Scope = installation.Scope;
        }

        // The copy runs in another working folder: give it full paths.
        arguments.LogPath = log.Path;
        // The copy receives the folder as /dir, so its SelectInstallation picks the same record by
        // the first rule.
        arguments.Directory = installation.Directory;
        // A new GUID folder keeps concurrent uninstall copies apart.
        var temporary = Path.Combine(Path.GetTempPath(), "TORLARIA-uninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        var copy = Path.Combine(temporary, Path.GetFileName(launcher));
        File.Copy(launcher, copy);
        var start = new ProcessStartInfo(copy)
        {
            UseShellExecute = false,
            // Not the installation folder: a working directory would keep it from being removed.
            WorkingDirectory = temporary
        };
        foreach (var argument in arguments.ToCommandLine(true))
        {
            start.ArgumentList.Add(argument);
        }

        // The launcher's hash lets the copy check its own file now and check the original again
        // before deleting it.
        start.ArgumentList.Add("/bootstrap-source=" + launcher);
        start.ArgumentList.Add("/bootstrap-directory=" + temporary);
        start.ArgumentList.Add("/bootstrap-parent=" + Environment.ProcessId);
        start.ArgumentList.Add("/bootstrap-sha=" + SafePaths.Hash(launcher));
        log.Write("Info", "Starting the uninstaller from a temporary copy: " + copy);
        // The copy is not waited for; this process returns and exits so the copy can delete its
        // launcher.
        using var process = Process.Start(start);
        return true;
    }

    /// <summary>The temporary folder of this copy, when this exe lies in it and has the launcher's hash.</summary>
    private static string? VerifiedBootstrapDirectory(SetupArguments arguments)
    {
        var self = Environment.ProcessPath;
        // Verification fails unless this exe lies directly in the named temporary folder and has
        // the hash of the launcher it was copied from.
        if (self is null || !SafePaths.Same(Path.GetDirectoryName(self)!, arguments.BootstrapDirectory!)
            || !SafePaths.HasHash(self, arguments.BootstrapSha!))
        {
            return null;
        }

        return Path.GetDirectoryName(self)!;
    }

    private static void FinishBootstrap(SetupArguments arguments, string bootstrapDirectory, int exitCode, SetupLog log)
    {
        if (exitCode == 0)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that ID; that is
                // caught below, like an already exited parent.
                using var parent = Process.GetProcessById(arguments.BootstrapParent!.Value);
                // A process started after this copy only reuses the launcher's ID.
                if (parent.StartTime <= Process.GetCurrentProcess().StartTime)
                {
                    parent.WaitForExit();
                }
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
            {
                // The original launcher has already exited.
            }

            var source = arguments.BootstrapSource!;
            try
            {
                // The original is deleted only if its hash is unchanged, and its folder only once
                // it is empty.
                if (SafePaths.HasHash(source, arguments.BootstrapSha!))
                {
                    File.Delete(source);
                }

                var installationDirectory = Path.GetDirectoryName(source);
                if (installationDirectory is not null && Directory.Exists(installationDirectory)
                    && !Directory.EnumerateFileSystemEntries(installationDirectory).Any())
                {
                    Directory.Delete(installationDirectory);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log.TryWrite("Warning", "TORLARIA was removed, but the original uninstaller could not be deleted: " + exception.Message);
            }
        }

        // The script waits for this process to exit and then removes the temporary folder; single
        // quotes in the path are doubled for the PowerShell literal.
        var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
            + $"Remove-Item -LiteralPath '{bootstrapDirectory.Replace("'", "''")}' -Recurse -Force";
        // The cleanup runs hidden, from the temporary root, so its working directory does not hold
        // the folder it deletes.
        var cleanup = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath()
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
        {
            cleanup.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(cleanup);
        }
        catch (Win32Exception exception)
        {
            log.TryWrite("Warning", "The temporary uninstaller folder could not be scheduled for removal: " + bootstrapDirectory + " (" + exception.Message + ")");
        }
    }

    /// <summary>Quotes one argument so that the Windows command-line parser reads it back unchanged.</summary>
    private static string QuoteArgument(string argument)
    {
        // Non-empty arguments with no space, tab, newline, vertical tab or quote are passed as
        // they are.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
        {
            return argument;
        }

        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes count only before a quote: there they are doubled and one more escapes
            // the quote. Elsewhere they stay as written, so a"b becomes "a\"b".
            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }

        // Backslashes at the end are doubled so the closing quote is not escaped: C:\My Dir\
        // becomes "C:\My Dir\\". An empty argument becomes "".
        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }

    private static string Usage(bool uninstall)
    {
        (string Option, string Description, bool? Uninstaller)[] options =
        [
            ("/help, /?", "Show this help and exit.", null),
            ("/silent", "Run without a window; a declined or failed run returns a non-zero exit code.", null),
            ("/dir=\"folder\"", uninstall ? "The installation to remove." : "Installation folder (default: Program Files\\TORLARIA, or %LOCALAPPDATA%\\Programs\\TORLARIA for /per-user).", null),
            ("/log=\"file\"", "Write the setup log (JSON lines) to this file.", null),
            ("/all-users", uninstall ? "The installation for everyone on this PC." : "Install for everyone on this PC (default; asks for administrator permission).", null),
            ("/per-user", uninstall ? "The installation for the current user." : "Install for the current user only.", null),
            ("/repair", "Repair / reinstall the existing installation.", false),
            ("/modify", "Change the options of the existing installation.", false),
            ("/remove", "Remove the existing installation.", false),
            ("/path, /no-path", "Add TORLARIA to PATH (default) or not.", false),
            ("/shortcut, /no-start-menu", "Create the Start Menu shortcut (default) or not.", false),
            ("/desktop, /no-desktop", "Create a Desktop shortcut or not (default).", false),
            ("/no-shortcut", "Create no shortcuts.", false),
            ("/migrate-inno", "Replace a legacy Inno Setup installation; runs its uninstaller first.", false),
            ("/powershell-integration, /no-powershell-integration", "Load TORLARIA in your PowerShell profiles or not.", false),
            ("/repair-powershell-integration", "Set up the PowerShell profile loaders again.", false),
            ("/remove-settings", uninstall ? "Also remove your TORLARIA settings." : "With /remove: also remove your TORLARIA settings.", null),
            ("/accept-license", "Accepted for existing scripts; has no effect.", false),
            ("/resume", "Start the operation at once (used after the administrator prompt).", null),
            ("/render-preview=\"folder\"", "Internal: write a PNG of each window state into the folder and exit.", null),
            ("/bootstrap-source, /bootstrap-directory, /bootstrap-parent, /bootstrap-sha", "Internal: the temporary uninstaller copy.", true)
        ];
        var text = new StringBuilder((uninstall ? "TORLARIAUninstall.exe" : "TORLARIASetup.exe") + " [options]" + Environment.NewLine
            + "Options may also be written --name, with values as /name=value." + Environment.NewLine + Environment.NewLine);
        foreach (var (option, description, uninstaller) in options)
        {
            // A null flag lists the option for both programs; true lists it only for the
            // uninstaller and false only for setup.
            if (uninstaller is null || uninstaller == uninstall)
            {
                text.AppendLine(option + "  —  " + description);
            }
        }

        return text.ToString();
    }
}
