/*
 * Drives a WPF setup and uninstall wizard. It works out the starting page, scope, folder and
 * integration options from detected installation records and command-line arguments, then steps
 * the user through welcome, options, maintenance, progress and completion pages. Bound setters
 * raise change notifications for the properties derived from them, and RefreshNavigation,
 * RefreshInstallationDetails and Complete re-announce whole groups after state is written
 * directly. BeginOperationAsync copies the chosen options into the shared SetupArguments object,
 * then either relaunches elevated with them or runs the install, modify, repair or remove call on
 * a worker thread, streaming progress into Entries. ExitCode, CloseRequested and
 * VisibilityRequested tell the hosting window how things ended, and a preview mode keyed on
 * RenderDirectory disables real actions so sample states can be shown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TORLARIA.Installation;
using TORLARIA.Setup.UI.Services;
using Microsoft.Win32;
using System.IO;
using WindowsClipboard = System.Windows.Clipboard;

namespace TORLARIA.Setup.UI.ViewModels;

public sealed class SetupViewModel : Bindable
{
    /// <summary>
    /// Fixed for the object's lifetime; when true, Action is always Remove whatever
    /// arguments.Action holds.
    /// </summary>
    private readonly bool uninstall;
    private readonly EmbeddedPayload? payload;
    private readonly InstallationService service;
    private readonly SetupLog log;
    private readonly SetupArguments arguments;
    /// <summary>
    /// Snapshot of detected installations taken once in the constructor; AllUsers and
    /// MatchingExisting search this list, so it does not change as operations run.
    /// </summary>
    private readonly List<InstallationRecord> existing;
    private readonly string version;
    /// <summary>
    /// The record the current action targets. It is replaced by maintenance selection, by reading
    /// the folder in BeginOperationAsync, and by the record that install or modify returns.
    /// </summary>
    private InstallationRecord? installed;
    /// <summary>
    /// Created only for an in-process operation and cleared when it ends; it stays null while an
    /// elevated copy runs, so Cancel has no token to signal then.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private SetupPage page;
    private string directory;
    private bool allUsers;
    private bool addToPath;
    private bool startMenuShortcut;
    private bool desktopShortcut;
    private bool migrateInno;
    private bool powerShellIntegration;
    private bool repairPowerShellIntegration;
    private bool previewPowerShellRepair;
    private bool removeSettings;
    private string currentOperation = "";
    /// <summary>
    /// Full exception text kept by Fail so CopyLog can append it after the log contents.
    /// </summary>
    private string? failureDetails;
    private int percent;
    private bool successful;
    private bool canceled;
    private bool busy;
    private bool launchAfter = true;
    private bool openFolderAfter;
    private string validationMessage = "";
    private string completionMessage = "";
    /// <summary>
    /// Starts at 2, the value Fail and the elevation path treat as canceled, so closing before any
    /// operation completes reports that code.
    /// </summary>
    public int ExitCode { get; private set; } = 2;

    /// <summary>
    /// Progress lines shown on the progress page; the progress handler caps the list at 1500 by
    /// dropping the oldest entry.
    /// </summary>
    public ObservableCollection<LogEntry> Entries { get; } = [];
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised with false to hide the window while an elevated copy runs and with true to show it
    /// again.
    /// </summary>
    public event Action<bool>? VisibilityRequested;

    public SetupViewModel(bool uninstall, EmbeddedPayload? payload, InstallationService service, SetupLog log, SetupArguments arguments, string assemblyVersion, string? startupError = null)
    {
        this.uninstall = uninstall;
        this.payload = payload;
        this.service = service;
        this.log = log;
        this.arguments = arguments;
        existing = [.. service.DetectInstallations()];
        // May be null when no suitable record exists; most later decisions branch on whether it
        // is.
        installed = SetupLauncher.SelectInstallation(existing, arguments, uninstall);
        // Only records that are neither legacy Inno installs nor interrupted ones can be picked
        // from the maintenance page.
        MaintenanceInstallations = existing.Where(x => !x.IsLegacyInno && !x.RequiresRecovery).ToList();
        // When uninstalling a recorded installation the header shows that installation's version;
        // otherwise the payload manifest version, or the assembly version when no payload is
        // embedded.
        version = uninstall && installed is not null ? installed.Version : payload?.Manifest.Version ?? assemblyVersion;
        // An explicit scope argument wins; without one the record's scope is kept, and with no
        // record the argument's default scope is used.
        allUsers = installed is not null && !arguments.ScopeSpecified
            ? installed.Scope == InstallScope.AllUsers
            : arguments.Scope == InstallScope.AllUsers;
        // Folder precedence: the directory argument, then the record's folder, then the default
        // folder for the chosen scope.
        directory = arguments.Directory ?? installed?.Directory ?? DefaultDirectory(allUsers);
        // Saved options are reused only from a custom-installer record that is either not
        // interrupted or interrupted with its earlier options still known.
        var rawRecordReusable = installed is not null && !installed.IsLegacyInno && (!installed.RequiresRecovery || installed.RecoveryHasPreviousOptions);
        // For each option an explicit argument wins, then the reusable record's saved choice, then
        // the argument's default. installed! holds because rawRecordReusable is false whenever
        // installed is null.
        addToPath = arguments.PathSpecified || !rawRecordReusable ? arguments.AddToPath : installed!.Options.AddToPath;
        startMenuShortcut = arguments.StartMenuSpecified || !rawRecordReusable ? arguments.StartMenuShortcut : installed!.Options.StartMenuShortcut;
        desktopShortcut = arguments.DesktopSpecified || !rawRecordReusable ? arguments.DesktopShortcut : installed!.Options.DesktopShortcut;
        migrateInno = arguments.MigrateInno;
        powerShellIntegration = arguments.PowerShellIntegrationSpecified || !rawRecordReusable ? arguments.PowerShellIntegration : installed!.Options.PowerShellIntegration;
        // A saved enabled PowerShell choice is checked against the real profiles, but only in a
        // non-administrator process and only when the user neither set the option nor asked for
        // repair.
        if (rawRecordReusable && powerShellIntegration && !arguments.PowerShellIntegrationSpecified && !arguments.RepairPowerShellIntegration && !SetupLauncher.IsAdministrator())
        {
            try
            {
                var psStatus = service.PowerShellIntegration.Status(Path.Combine(installed!.Directory, "PowerShell", "TORLARIA.PowerShellIntegration.psm1"));
                // The status is used only when every edition reports a profile path; integration
                // then counts as on if any edition has it enabled, e.g. one of two editions
                // enabled gives true and none enabled gives false.
                if (psStatus.Editions.All(edition => edition.ProfilePath is not null))
                    powerShellIntegration = psStatus.Editions.Any(edition => edition.Enabled);
            }
            catch (Exception)
            {
                // Keep the current choice if a profile cannot be inspected.
            }
        }
        repairPowerShellIntegration = arguments.RepairPowerShellIntegration;
        // Repair implies integration, the same coupling the two property setters keep.
        if (repairPowerShellIntegration)
            powerShellIntegration = true;
        removeSettings = arguments.RemoveSettings;
        // Uninstall mode always opens the removal page and explicit remove, repair or modify
        // actions open their own pages. A plain run over a clean custom record with no explicit
        // action and no resume opens Maintenance, and everything else opens Welcome.
        page = uninstall ? SetupPage.Uninstall : Action switch
        {
            SetupAction.Remove => SetupPage.Uninstall,
            SetupAction.Repair => SetupPage.Repair,
            SetupAction.Modify => SetupPage.Modify,
            _ => installed is not null && !installed.IsLegacyInno && !installed.RequiresRecovery && !arguments.ActionSpecified && !arguments.Resume ? SetupPage.Maintenance : SetupPage.Welcome
        };
        // Resume is set by BeginOperationAsync before elevating, so the elevated copy starts its
        // operation straight away.
        AutoStart = arguments.Resume;
        // The commands must exist before the checks below: Fail calls Complete, whose page change
        // runs RefreshNavigation, and that refreshes each of these commands.
        NextCommand = new RelayCommand(
            async () => await NextAsync(),
            () => !busy);
        CancelCommand = new RelayCommand(Cancel);
        BrowseCommand = new RelayCommand(Browse);
        ViewLogCommand = new RelayCommand(ViewLog);
        CopyLogCommand = new RelayCommand(CopyLog);
        RepairCommand = new RelayCommand(() => ChooseMaintenanceAction(SetupAction.Repair), CanChooseMaintenanceAction);
        ModifyCommand = new RelayCommand(() => ChooseMaintenanceAction(SetupAction.Modify), CanChooseMaintenanceAction);
        RemoveCommand = new RelayCommand(() => ChooseMaintenanceAction(SetupAction.Remove), CanChooseMaintenanceAction);
        BackCommand = new RelayCommand(Back, () => !busy && ShowBack);
        // Each failed check ends on the Complete page with an exit code from
        // SetupLauncher.ErrorExitCode, and returns so a later check cannot overwrite the message.
        if (startupError is not null)
        {
            Fail(new InvalidOperationException(startupError));
            return;
        }
        if (installed is not null && arguments.ScopeSpecified && installed.Scope != arguments.Scope)
        {
            Fail(new InvalidOperationException("The selected installation has a different scope. Use its matching /per-user or /all-users option."));
            return;
        }
        if (uninstall && installed?.RequiresRecovery == true)
        {
            Fail(new InvalidOperationException(SetupLauncher.RecoveryGuidance(installed)));
            return;
        }
        // Uninstalling needs a record to act on, except in preview mode.
        if (uninstall && installed is null && arguments.RenderDirectory is null)
        {
            Fail(new InvalidOperationException("No custom TORLARIA installation was found. Run its TORLARIAUninstall.exe, or specify /dir=\"installation folder\"."));
            return;
        }
        // Outside preview, non-install actions need a recorded custom installation; an interrupted
        // one is accepted only for repair, which recovers it. This is the last check, so it needs
        // no return.
        if (!uninstall && arguments.Action != SetupAction.Install && arguments.RenderDirectory is null
            && (installed is null || installed.IsLegacyInno || (installed.RequiresRecovery && arguments.Action != SetupAction.Repair)))
        {
            Fail(new InvalidOperationException("This action requires a recorded custom TORLARIA installation. Modify and remove require recovery to finish first; run setup normally or use /repair to recover an interrupted installation."));
        }
    }

    public bool AutoStart { get; }
    public bool IsBusy => busy;
    public bool IsSuccessful => successful;
    public bool IsCanceled => canceled;
    /// <summary>
    /// True whenever a RenderDirectory argument is present; every user action below returns early
    /// in this mode.
    /// </summary>
    internal bool IsPreview => arguments.RenderDirectory is not null;
    public RelayCommand NextCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public RelayCommand ViewLogCommand { get; }
    public RelayCommand CopyLogCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand ModifyCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand BackCommand { get; }

    public IReadOnlyList<InstallationRecord> MaintenanceInstallations { get; private set; }
    /// <summary>
    /// The installation picker is shown only when there is more than one maintainable record.
    /// </summary>
    public bool CanSelectInstallation => MaintenanceInstallations.Count > 1;
    public InstallationRecord? SelectedInstallation
    {
        get => installed;
        set
        {
            // A selection is accepted only on the idle Maintenance page, only for a record from
            // MaintenanceInstallations, and only when it differs from the current one; anything
            // else is ignored.
            if (busy || Page != SetupPage.Maintenance || value is null || !MaintenanceInstallations.Contains(value)
                || ReferenceEquals(installed, value))
                return;
            installed = value;
            // Loading the new record's options replaces earlier edits and command-line values.
            LoadInstalledOptions(false);
            Changed(nameof(SelectedInstallation));
            RefreshInstallationDetails();
            RefreshNavigation();
        }
    }

    public SetupPage Page
    {
        get => page;
        set
        {
            // Navigation is refreshed only when Set returns true for a real page change.
            if (Set(ref page, value))
                RefreshNavigation();
        }
    }
    public string WindowTitle => uninstall ? "TORLARIA Uninstall" : "TORLARIA Setup";
    public string HeaderVersion => "Version " + version + " · Windows x64";
    /// <summary>
    /// Outside uninstall mode this follows arguments.Action, which ChooseMaintenanceAction and Back
    /// rewrite.
    /// </summary>
    private SetupAction Action => uninstall ? SetupAction.Remove : arguments.Action;
    /// <summary>
    /// Shows the installed record's version when acting on it (uninstall, a non-install action or
    /// the Maintenance page), otherwise the version this setup installs.
    /// </summary>
    public string VersionDescription => "TORLARIA " + (installed is not null && (uninstall || Action != SetupAction.Install || Page == SetupPage.Maintenance) ? installed.Version : version);
    public string MaintenanceDescription => VersionDescription + " · " + (AllUsers ? "Everyone on this PC" : "Current user");
    public string RepairDescription => "Restore TORLARIA's application files from this offline installer (version " + version + "). Your installation folder, shortcuts, PATH and PowerShell choices are kept. Close TORLARIA before continuing.";
    public string InstalledScopeDescription => AllUsers ? "Installed for everyone on this PC." : "Installed for your account.";

    public string Directory
    {
        get => directory;
        set
        {
            // Each of these derives from Directory through MatchingExisting or Summary, so they
            // are re-raised only on a real change.
            if (Set(ref directory, value))
            {
                Changed(nameof(Summary));
                Changed(nameof(ExistingDescription));
                Changed(nameof(HasExisting));
                Changed(nameof(HasLegacy));
                Changed(nameof(ShowPowerShellRepair));
            }
        }
    }

    public bool AllUsers
    {
        get => allUsers;
        set
        {
            if (allUsers == value)
                return;
            // The old scope's default folder must be captured before allUsers flips.
            var previous = DefaultDirectory(allUsers);
            Set(ref allUsers, value);
            var rememberedDirectory = existing.FirstOrDefault(x => x.Scope == (value ? InstallScope.AllUsers : InstallScope.CurrentUser))?.Directory;
            // The folder follows the scope only when it was the old default or points at a
            // detected installation; a folder the user chose elsewhere is kept. E.g. switching to
            // all users from the per-user default with no all-users record moves to Program
            // Files\TORLARIA.
            if (Directory == previous || existing.Any(x => string.Equals(x.Directory, Directory, StringComparison.OrdinalIgnoreCase)))
                Directory = rememberedDirectory ?? DefaultDirectory(value);
            Changed(nameof(ScopeDescription));
            Changed(nameof(PermissionDescription));
            Changed(nameof(Summary));
            Changed(nameof(NeedsElevation));
            Changed(nameof(HasExisting));
            Changed(nameof(HasLegacy));
            Changed(nameof(ExistingDescription));
            Changed(nameof(ShowPowerShellRepair));
        }
    }

    public bool AddToPath
    {
        get => addToPath;
        set
        {
            Set(ref addToPath, value);
            Changed(nameof(Summary));
        }
    }

    public bool StartMenuShortcut
    {
        get => startMenuShortcut;
        set
        {
            Set(ref startMenuShortcut, value);
            Changed(nameof(Summary));
        }
    }

    public bool DesktopShortcut
    {
        get => desktopShortcut;
        set
        {
            Set(ref desktopShortcut, value);
            Changed(nameof(Summary));
        }
    }

    public bool MigrateInno
    {
        get => migrateInno;
        set => Set(ref migrateInno, value);
    }

    public bool PowerShellIntegration
    {
        get => powerShellIntegration;
        set
        {
            if (!Set(ref powerShellIntegration, value))
                return;
            // Any real change here counts as the user's explicit choice and reaches
            // InstallOptions.PowerShellIntegrationSpecified when the operation starts;
            // LoadInstalledOptions clears the flag again unless it honors arguments.
            arguments.PowerShellIntegrationSpecified = true;
            // Turning integration off also turns repair off, since repair requires integration.
            if (!value)
                RepairPowerShellIntegration = false;
            Changed(nameof(Summary));
            Changed(nameof(ShowPowerShellRepair));
        }
    }

    public bool RepairPowerShellIntegration
    {
        get => repairPowerShellIntegration;
        set
        {
            // The two setters call each other only on a real change in the direction that needs
            // it, so the pair settles after one round: repair on forces integration on, and
            // integration off forces repair off.
            if (Set(ref repairPowerShellIntegration, value) && value)
                PowerShellIntegration = true;
        }
    }

    /// <summary>
    /// The repair option appears for an existing non-legacy match with integration on, or in
    /// preview when PreviewPowerShellOptions asked for it.
    /// </summary>
    public bool ShowPowerShellRepair => (HasExisting && !HasLegacy && PowerShellIntegration) || (IsPreview && previewPowerShellRepair);
    public string PowerShellIntegrationProfileDescription => "Updates your current-user Windows PowerShell and PowerShell 7 profiles. Administrator setup never edits another account's profiles. -NoProfile and execution policy restrictions can prevent loading.";

    public bool RemoveSettings
    {
        get => removeSettings;
        set => Set(ref removeSettings, value);
    }

    public bool LaunchAfter
    {
        get => launchAfter;
        set => Set(ref launchAfter, value);
    }

    public bool OpenFolderAfter
    {
        get => openFolderAfter;
        set => Set(ref openFolderAfter, value);
    }

    /// <summary>
    /// Elevation is flagged only for all-users scope in a non-administrator process, and only on
    /// the pages whose Next button starts work.
    /// </summary>
    public bool NeedsElevation => AllUsers && !SetupLauncher.IsAdministrator()
        && Page is SetupPage.WelcomeOptions or SetupPage.Uninstall or SetupPage.Repair or SetupPage.Modify;

    public string ScopeDescription => AllUsers
        ? (SetupLauncher.IsAdministrator()
            ? "Installs for everyone on this PC using administrator access."
            : "Installs for everyone on this PC. Windows will ask for administrator permission.")
        : "Installs for your account. Administrator permission is not required.";

    public string PermissionDescription => AllUsers
        ? (SetupLauncher.IsAdministrator()
            ? "Administrator access is already available for this operation."
            : "Administrator access is required. Windows UAC will confirm before changes begin.")
        : "This operation uses your account and does not request administrator access.";

    /// <summary>
    /// Without an embedded payload there is no manifest size to show.
    /// </summary>
    public string SpaceDescription => payload is not null
        ? "Application files: " + FormatBytes(payload.Manifest.TotalBytes) + " · Extra space is needed while staging and backing up an upgrade."
        : "Payload details are unavailable in this development build.";

    /// <summary>
    /// Preview never matches. Otherwise the folder is compared case-insensitively with its trailing
    /// backslash removed, so a typed "C:\Program Files\TORLARIA\" matches a record at "C:\Program
    /// Files\TORLARIA"; failing that, any record of the selected scope counts, so HasExisting can
    /// be true for a different folder.
    /// </summary>
    private InstallationRecord? MatchingExisting => IsPreview ? null
        : existing.FirstOrDefault(x => string.Equals(x.Directory, Directory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
          ?? existing.FirstOrDefault(x => x.Scope == (AllUsers ? InstallScope.AllUsers : InstallScope.CurrentUser));
    public bool HasExisting => MatchingExisting is not null;
    public bool HasLegacy => MatchingExisting?.IsLegacyInno == true;

    /// <summary>
    /// An interrupted installation takes priority, then no match gives an empty text, then the
    /// maintenance wording, then a description naming the installer type.
    /// </summary>
    public string ExistingDescription => MatchingExisting?.RequiresRecovery == true
        ? $"An interrupted TORLARIA {MatchingExisting.Version} installation was found at {MatchingExisting.Directory}. Setup will restore the previous files and integrations before proceeding." + (MatchingExisting.RecoveryHasPreviousOptions ? "" : " Earlier integration choices could not be restored; review the options below.")
        : MatchingExisting is null ? ""
        : Page == SetupPage.Maintenance
            ? $"TORLARIA is already installed. Version {MatchingExisting.Version} at {MatchingExisting.Directory}."
            : $"Found TORLARIA {MatchingExisting.Version} ({(MatchingExisting.IsLegacyInno ? "Inno Setup" : "custom installer")}) at {MatchingExisting.Directory}.";

    public string MigrationDescription => "Migration runs the previous Inno uninstaller before installing TORLARIA. Close TORLARIA first. User settings are kept, but the original program removal cannot be rolled back.";

    public string ProgressTitle => Action switch
    {
        SetupAction.Remove => "Removing TORLARIA",
        SetupAction.Modify => "Modifying TORLARIA",
        SetupAction.Repair => "Repairing / reinstalling TORLARIA",
        _ => HasExisting ? "Upgrading TORLARIA" : "Installing TORLARIA"
    };
    public string ReadyCaption =>
        string.IsNullOrEmpty(currentOperation) ? "Getting things ready…" : currentOperation;
    public string TerminalHeading => Action switch
    {
        SetupAction.Remove => "╭─▶ TORLARIA Uninstallation",
        SetupAction.Modify => "╭─▶ TORLARIA Modification",
        _ => "╭─▶ TORLARIA Installation"
    };
    /// <summary>
    /// The caption and announcement are re-raised only when the operation text changes.
    /// </summary>
    public string CurrentOperation { get => currentOperation; private set { if (Set(ref currentOperation, value)) { Changed(nameof(ReadyCaption)); Changed(nameof(StatusAnnouncement)); } } }
    /// <summary>
    /// Values are clamped to 0–100 before storing, e.g. 120 shows 100% and -5 shows 0%.
    /// </summary>
    public int Percent { get => percent; private set { Set(ref percent, Math.Clamp(value, 0, 100)); Changed(nameof(PercentLabel)); } }
    public string PercentLabel => $"{Percent}%";
    public string CancellationDescription => cancellation?.IsCancellationRequested == true
        ? "Cancellation requested. Waiting for the current safe boundary and rollback."
        : "You can cancel safely while application files are being prepared.";
    public string ValidationMessage { get => validationMessage; private set { Set(ref validationMessage, value); Changed(nameof(HasValidation)); Changed(nameof(StatusAnnouncement)); } }
    public bool HasValidation => !string.IsNullOrEmpty(ValidationMessage);

    /// <summary>
    /// The title pairs the outcome (success, canceled or failed) with the current Action.
    /// </summary>
    public string CompletionTitle => successful
        ? (Action switch { SetupAction.Remove => "TORLARIA has been removed", SetupAction.Modify => "TORLARIA options have been updated", _ => "TORLARIA is ready" })
        : canceled ? (Action switch { SetupAction.Remove => "Uninstallation canceled", SetupAction.Modify => "Modification canceled", _ => "Installation canceled" })
        : (Action switch { SetupAction.Remove => "Uninstallation failed", SetupAction.Modify => "Modification failed", _ => "Installation failed" });
    public string CompletionMessage => completionMessage;
    public string CompletionIcon => successful ? "✓" : canceled ? "↶" : "!";
    /// <summary>
    /// The brush is looked up in the main window's resources, so that window must be set and must
    /// define these keys.
    /// </summary>
    public Brush CompletionBrush => (Brush)Application.Current.MainWindow.FindResource(successful ? "SuccessBrush" : canceled ? "WarningBrush" : "ErrorBrush");
    /// <summary>
    /// Launch and open-folder choices are offered only after a successful install or repair.
    /// </summary>
    public bool ShowLaunchOptions => successful && Action is SetupAction.Install or SetupAction.Repair;

    /// <summary>
    /// A validation message replaces the page announcement until it is cleared.
    /// </summary>
    public string StatusAnnouncement => HasValidation ? ValidationMessage : Page switch
    {
        SetupPage.Welcome => "Welcome to TORLARIA. Continue to choose your installation folder and options.",
        SetupPage.Uninstall => "Review the removal options before uninstalling TORLARIA.",
        SetupPage.Maintenance => "TORLARIA is already installed. Choose repair / reinstall, remove or modify.",
        SetupPage.Repair => "Review the installed version and folder before repairing / reinstalling TORLARIA.",
        SetupPage.Modify => "Choose which TORLARIA shortcuts and integrations to enable.",
        SetupPage.Progress => ProgressTitle + ". " + (cancellation?.IsCancellationRequested == true ? CancellationDescription : ReadyCaption),
        SetupPage.Complete => CompletionTitle + ". " + CompletionMessage,
        _ => "Choose your installation folder and options."
    };

    public string LogLocation => "Detailed log: " + log.Path;
    public string Summary => $"Components: TORLARIA, music analysis, Black MIDI\nInstall scope: {(AllUsers ? "Everyone on this PC" : "Current user")}\nPATH integration: {(AddToPath ? "Enabled (new terminals)" : "Disabled")}\nStart Menu shortcuts: {(StartMenuShortcut ? "Create" : "Do not create")}\nDesktop shortcut: {(DesktopShortcut ? "Create" : "Do not create")}\nPowerShell integration: {(PowerShellIntegration ? "Enable (modifies profiles)" : "Disable")}";
    public bool ShowNext => Page is not (SetupPage.Progress or SetupPage.Maintenance);
    public bool ShowCancel => Page != SetupPage.Complete;
    /// <summary>
    /// Uninstall mode never goes back. The options page returns to Welcome, and action pages return
    /// to Maintenance only for a custom record that is not interrupted.
    /// </summary>
    public bool ShowBack => !uninstall
        && (Page == SetupPage.WelcomeOptions
            || (installed is { IsLegacyInno: false, RequiresRecovery: false }
                && Page is SetupPage.Uninstall or SetupPage.Repair or SetupPage.Modify));
    public string CancelLabel => cancellation?.IsCancellationRequested == true ? "Canceling…" : "Cancel";
    public string NextLabel => Page switch
    {
        SetupPage.WelcomeOptions => "Install TORLARIA",
        SetupPage.Uninstall => "Remove TORLARIA",
        SetupPage.Repair => "Repair / Reinstall",
        SetupPage.Modify => "Apply changes",
        SetupPage.Complete => "Done",
        _ => "Next"
    };
    public string FooterNote => Action == SetupAction.Remove ? "GALMENIX · Settings kept by default" : "GALMENIX · Freeware · Offline setup";

    /// <summary>
    /// Maintenance buttons work only when idle, on the Maintenance page, with a custom record that
    /// is not interrupted.
    /// </summary>
    private bool CanChooseMaintenanceAction() => !busy && Page == SetupPage.Maintenance && installed is { IsLegacyInno: false, RequiresRecovery: false };

    private void ChooseMaintenanceAction(SetupAction action)
    {
        if (!CanChooseMaintenanceAction())
            return;
        // Writing arguments.Action changes Action, and with it the titles, labels and the branch
        // BeginOperationAsync takes.
        arguments.Action = action;
        // Options are reloaded from the record, discarding command-line values and earlier edits.
        LoadInstalledOptions(honorArguments: false);
        ValidationMessage = "";
        Page = action switch
        {
            SetupAction.Modify => SetupPage.Modify,
            SetupAction.Repair => SetupPage.Repair,
            _ => SetupPage.Uninstall
        };
    }

    private void Back()
    {
        if (busy || !ShowBack)
            return;
        if (Page is SetupPage.Uninstall or SetupPage.Repair or SetupPage.Modify)
        {
            // Resetting to Install makes titles and the operation branch stop referring to the
            // abandoned action.
            arguments.Action = SetupAction.Install;
            LoadInstalledOptions(honorArguments: false);
            ValidationMessage = "";
            Page = SetupPage.Maintenance;
            return;
        }
        Page = SetupPage.Welcome;
    }

    /// <summary>
    /// Writes backing fields directly so the setters' side effects do not run: no scope-driven
    /// folder switch, no marking PowerShell as user-chosen, no repair coupling. Notifications are
    /// raised afterwards in one batch. With no selected record nothing changes.
    /// </summary>
    private void LoadInstalledOptions(bool honorArguments)
    {
        if (installed is null)
            return;
        directory = installed.Directory;
        allUsers = installed.Scope == InstallScope.AllUsers;
        // With honorArguments each explicit argument beats the record; without it the record's
        // saved options are used.
        addToPath = honorArguments && arguments.PathSpecified ? arguments.AddToPath : installed.Options.AddToPath;
        startMenuShortcut = honorArguments && arguments.StartMenuSpecified ? arguments.StartMenuShortcut : installed.Options.StartMenuShortcut;
        desktopShortcut = honorArguments && arguments.DesktopSpecified ? arguments.DesktopShortcut : installed.Options.DesktopShortcut;
        powerShellIntegration = honorArguments && arguments.PowerShellIntegrationSpecified ? arguments.PowerShellIntegration : installed.Options.PowerShellIntegration;
        repairPowerShellIntegration = honorArguments && arguments.RepairPowerShellIntegration;
        // Clears the explicit-choice flag unless arguments are honored, so a toggle made for one
        // record does not carry over to another.
        arguments.PowerShellIntegrationSpecified = honorArguments && arguments.PowerShellIntegrationSpecified;
        // Same profile check as the constructor, run against the selected record's folder.
        if (powerShellIntegration && !arguments.PowerShellIntegrationSpecified && !repairPowerShellIntegration && !SetupLauncher.IsAdministrator())
        {
            try
            {
                var psStatus = service.PowerShellIntegration.Status(Path.Combine(directory, "PowerShell", "TORLARIA.PowerShellIntegration.psm1"));
                if (psStatus.Editions.All(edition => edition.ProfilePath is not null))
                    powerShellIntegration = psStatus.Editions.Any(edition => edition.Enabled);
            }
            catch (Exception)
            {
                // Keep the current choice if a profile cannot be inspected.
            }
        }
        if (repairPowerShellIntegration)
            powerShellIntegration = true;
        foreach (var name in new[] { nameof(Directory), nameof(AllUsers), nameof(AddToPath), nameof(StartMenuShortcut), nameof(DesktopShortcut), nameof(PowerShellIntegration), nameof(RepairPowerShellIntegration) })
            Changed(name);
        RefreshInstallationDetails();
    }

    private void RefreshInstallationDetails()
    {
        foreach (var name in new[] { nameof(VersionDescription), nameof(MaintenanceDescription), nameof(InstalledScopeDescription), nameof(Summary), nameof(HasExisting), nameof(HasLegacy), nameof(ExistingDescription), nameof(ShowPowerShellRepair), nameof(ScopeDescription), nameof(PermissionDescription) })
            Changed(name);
    }

    private void RefreshNavigation()
    {
        foreach (var name in new[] { nameof(ShowNext), nameof(ShowCancel), nameof(ShowBack), nameof(NextLabel), nameof(FooterNote), nameof(NeedsElevation), nameof(StatusAnnouncement), nameof(VersionDescription), nameof(MaintenanceDescription), nameof(ProgressTitle) })
            Changed(name);
        // Each command is refreshed because its enable check reads busy, Page or installed.
        NextCommand.Refresh();
        BackCommand.Refresh();
        RepairCommand.Refresh();
        ModifyCommand.Refresh();
        RemoveCommand.Refresh();
    }

    private async Task NextAsync()
    {
        if (IsPreview)
            return;
        // Clearing first means a message only reflects the current click.
        ValidationMessage = "";
        switch (Page)
        {
            case SetupPage.Welcome: Page = SetupPage.WelcomeOptions; break;
            case SetupPage.WelcomeOptions:
                try
                {
                    // Normalizes the typed folder to a full path; an invalid path throws and is
                    // shown as a validation message like the checks below.
                    Directory = Path.GetFullPath(Directory.Trim());
                    var root = Path.GetPathRoot(Directory);
                    // Rejects a drive root: "D:\" has root "D:\", both trim to "D:" and match;
                    // "D:\Apps\TORLARIA" trims to itself and differs, so it passes.
                    if (string.Equals(Directory.TrimEnd('\\'), root?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("Choose a dedicated TORLARIA folder, rather than a drive root.");
                    // A detected Inno installation at the match must be migrated before installing
                    // over it.
                    if (HasLegacy && !MigrateInno)
                        throw new ArgumentException("Select migration to replace the detected Inno Setup installation.");
                    await BeginOperationAsync();
                }
                catch (Exception ex) { ValidationMessage = ex.Message; }
                break;
            case SetupPage.Uninstall:
            case SetupPage.Repair:
            case SetupPage.Modify:
                await BeginOperationAsync();
                break;
            case SetupPage.Complete:
                // Launch choices apply only after a successful install or repair; other outcomes
                // close directly.
                if (ShowLaunchOptions)
                {
                    try
                    {
                        if (LaunchAfter)
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Directory, "TORLARIA.exe")) { UseShellExecute = true, WorkingDirectory = Directory });
                        if (OpenFolderAfter)
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { Directory } });
                    }
                    catch (Exception ex)
                    {
                        // On failure the window stays open with the message and both choices are
                        // cleared, so the next Done only closes.
                        ValidationMessage = "TORLARIA installed successfully, but opening it failed: " + ex.Message;
                        LaunchAfter = false;
                        OpenFolderAfter = false;
                        break;
                    }
                }
                CloseRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private void Cancel()
    {
        if (IsPreview)
            return;
        // While busy this signals the running operation's token; when idle it asks the window to
        // close.
        if (busy)
        {
            cancellation?.Cancel();
            Changed(nameof(CancellationDescription));
            Changed(nameof(CancelLabel));
            Changed(nameof(StatusAnnouncement));
        }
        else CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Browse()
    {
        if (IsPreview)
            return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the TORLARIA installation folder",
            Multiselect = false
        };
        // The dialog starts in the current folder only when that folder exists.
        if (System.IO.Directory.Exists(Directory))
            dialog.InitialDirectory = Directory;
        if (dialog.ShowDialog().GetValueOrDefault())
            Directory = dialog.FolderName;
    }

    private void ViewLog()
    {
        if (IsPreview)
            return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe") { UseShellExecute = true, ArgumentList = { log.Path } }); }
        catch (Exception ex) { ValidationMessage = "Could not open the log: " + ex.Message; }
    }

    private void CopyLog()
    {
        if (IsPreview)
            return;
        try
        {
            string text;
            try
            {
                // FileShare.ReadWrite lets the file be opened while another handle may still be
                // writing to it.
                using (var reader = new StreamReader(new FileStream(log.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    text = reader.ReadToEnd();
            }
            catch (Exception) when (failureDetails is not null)
            {
                text = "The log could not be read: " + log.Path;
            }
            if (failureDetails is not null)
                text += Environment.NewLine + "Detailed failure:" + Environment.NewLine + failureDetails;
            WindowsClipboard.SetText(text);
        }
        catch (Exception ex) { ValidationMessage = "Could not copy the log: " + ex.Message; }
    }

    public async Task BeginOperationAsync()
    {
        // Ignored in preview, while an operation runs, and on the Complete or Maintenance pages.
        if (IsPreview || busy || Page is SetupPage.Complete or SetupPage.Maintenance)
            return;
        // busy is set before the page switch so Next, Back and the maintenance commands disable at
        // once.
        busy = true;
        Changed(nameof(IsBusy));
        RefreshNavigation();
        Page = SetupPage.Progress;
        try
        {
            if (Action != SetupAction.Install)
            {
                // Without a selected record, the folder's own record is read.
                installed ??= service.ReadInstallation(Directory);
                if (installed?.RequiresRecovery == true && Action != SetupAction.Repair)
                    throw new InvalidOperationException(SetupLauncher.RecoveryGuidance(installed));
                if (installed is null || installed.IsLegacyInno)
                    throw new InvalidOperationException("This action requires a recorded custom TORLARIA installation. Use the original Inno uninstaller for a legacy installation.");
                // The operation targets the record's folder and scope rather than edited values.
                Directory = installed.Directory;
                AllUsers = installed.Scope == InstallScope.AllUsers;
            }
            if (Action is SetupAction.Install or SetupAction.Repair && payload is null)
                throw new InvalidOperationException("The offline installation payload is missing. Build TORLARIASetup.exe with scripts/Build-Installer.ps1.");
            // Every choice is copied into the shared arguments so an elevated relaunch receives
            // the same options.
            arguments.Directory = Path.GetFullPath(Directory);
            arguments.Scope = AllUsers ? InstallScope.AllUsers : InstallScope.CurrentUser;
            arguments.AddToPath = AddToPath;
            arguments.StartMenuShortcut = StartMenuShortcut;
            arguments.DesktopShortcut = DesktopShortcut;
            arguments.MigrateInno = MigrateInno;
            arguments.PowerShellIntegration = PowerShellIntegration;
            arguments.RepairPowerShellIntegration = RepairPowerShellIntegration;
            arguments.RemoveSettings = RemoveSettings;
            arguments.LogPath = log.Path;
            if (AllUsers && !SetupLauncher.IsAdministrator())
            {
                // Resume makes the elevated copy start automatically and skip the Maintenance
                // page.
                arguments.Resume = true;
                arguments.Silent = false;
                log.Write("Info", "Requesting Windows administrator permission for all-users operation.");
                VisibilityRequested?.Invoke(false);
                try
                {
                    // Exit code 0 with no warning closes this window; 0 with a warning shows
                    // success with it; 2 shows canceled; any other code shows a failure pointing
                    // at the log.
                    ExitCode = await SetupLauncher.ElevateAsync(arguments, uninstall, log);
                    if (ExitCode == 0 && arguments.OperationWarning is null)
                    {
                        CloseRequested?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    if (ExitCode == 0)
                    {
                        VisibilityRequested?.Invoke(true);
                        successful = true;
                        completionMessage = "TORLARIA completed successfully. " + arguments.OperationWarning;
                        Complete();
                        return;
                    }
                    VisibilityRequested?.Invoke(true);
                    completionMessage = ExitCode == 2
                        ? "The administrator operation was canceled. Review the log for details."
                        : $"The elevated operation ended with exit code {ExitCode}. Review the detailed log for the actual error.";
                    canceled = ExitCode == 2;
                    Complete();
                    return;
                }
                catch { VisibilityRequested?.Invoke(true); throw; }
            }
            cancellation = new CancellationTokenSource();
            string? integrationWarning = null;
            // Progress<T> captures the UI synchronization context when created here, so this
            // handler runs on the UI thread where Entries and bound properties can change. Reports
            // without a percent leave the bar where it was.
            var presentationProgress = new Progress<InstallProgress>(value =>
            {
                if (value.Percent is { } operationPercent)
                    Percent = operationPercent;
                CurrentOperation = value.Message;
                Entries.Add(new LogEntry("├─ " + value.Message, value.Level.ToString()));
                if (Entries.Count > 1500)
                    Entries.RemoveAt(0);
            });
            // Reports go through RequiredLogProgress with the log, then
            // IntegrationWarningProgress, which keeps the latest PowerShell warning, then the UI
            // handler.
            var progress = new RequiredLogProgress(log, new IntegrationWarningProgress(presentationProgress, message => integrationWarning = message));
            // Repair runs through InstallAsync below with RepairExisting set.
            var options = new InstallOptions
            {
                Directory = Directory,
                Scope = AllUsers ? InstallScope.AllUsers : InstallScope.CurrentUser,
                AddToPath = AddToPath,
                StartMenuShortcut = StartMenuShortcut,
                DesktopShortcut = DesktopShortcut,
                MigrateInno = MigrateInno,
                PowerShellIntegration = PowerShellIntegration,
                PowerShellIntegrationSpecified = arguments.PowerShellIntegrationSpecified,
                RepairPowerShellIntegration = RepairPowerShellIntegration,
                RepairExisting = Action == SetupAction.Repair
            };
            // The service calls run on the thread pool to keep the window responsive; modify and
            // install replace installed with the record they return.
            if (Action == SetupAction.Remove)
                await Task.Run(() => service.UninstallAsync(installed!, RemoveSettings, progress, cancellation.Token));
            else if (Action == SetupAction.Modify)
                installed = await Task.Run(() => service.ModifyAsync(installed!, options, progress, cancellation.Token));
            else
            {
                installed = await Task.Run(() => service.InstallAsync(payload!, options, progress, cancellation.Token));
                Directory = installed.Directory;
            }
            successful = true;
            ExitCode = 0;
            completionMessage = Action switch
            {
                SetupAction.Remove => "TORLARIA's installed files and integrations have been removed. Unrelated files were kept.",
                SetupAction.Modify => "TORLARIA's shortcuts and integration choices have been updated. Application files and settings were kept. PATH changes apply in new terminals.",
                SetupAction.Repair => "TORLARIA " + installed.Version + " has been repaired / reinstalled. Your settings and integration choices were kept.",
                _ => AddToPath ? "TORLARIA has been installed successfully. Open a new PowerShell or Command Prompt window to use torlaria from PATH." : "TORLARIA has been installed successfully. Launch it from its shortcut or installation folder."
            };
            // A captured PowerShell warning is appended so success still mentions it.
            if (integrationWarning is not null)
                completionMessage += " " + integrationWarning;
            log.Write("Success", completionMessage, 100);
            Percent = 100;
            Complete();
        }
        catch (OperationCanceledException)
        {
            // Cancellation reports exit code 2, the same value the elevated path treats as
            // canceled.
            canceled = true;
            ExitCode = 2;
            completionMessage = "The operation was canceled. Staged changes were discarded or restored where possible. Review the log for details.";
            log.TryWrite("Warning", completionMessage);
            Complete();
        }
        catch (Exception ex) { Fail(ex); }
        finally
        {
            // Always returns to idle and drops the token source, so Cancel and its label stop
            // referring to a finished operation.
            busy = false;
            Changed(nameof(IsBusy));
            cancellation?.Dispose();
            cancellation = null;
            RefreshNavigation();
        }
    }

    private void Fail(Exception ex)
    {
        successful = false;
        // The exit code comes from ErrorExitCode; a result of 2 counts as canceled, which changes
        // the title, icon and brush.
        ExitCode = SetupLauncher.ErrorExitCode(ex);
        canceled = ExitCode == 2;
        completionMessage = ex.Message;
        // The full exception text is logged and kept for CopyLog.
        failureDetails = ex.ToString();
        log.TryWrite("Error", failureDetails);
        Complete();
    }

    private void Complete()
    {
        // Outcome properties are raised before switching pages so the Complete page binds to final
        // values; the page change then refreshes navigation.
        foreach (var name in new[] { nameof(CompletionTitle), nameof(CompletionMessage), nameof(CompletionIcon), nameof(CompletionBrush), nameof(ShowLaunchOptions), nameof(IsSuccessful), nameof(IsCanceled), nameof(StatusAnnouncement) })
            Changed(name);
        Page = SetupPage.Complete;
    }

    /// <summary>
    /// Machine scope uses Program Files\TORLARIA; per-user scope uses Programs\TORLARIA under local
    /// application data.
    /// </summary>
    private static string DefaultDirectory(bool machine) => Path.Combine(
        Environment.GetFolderPath(machine ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.LocalApplicationData),
        machine ? "TORLARIA" : @"Programs\TORLARIA");

    /// <summary>
    /// Every report is forwarded to the presentation; warnings whose text contains "PowerShell" in
    /// any case are also passed to report, and in BeginOperationAsync a later one replaces an
    /// earlier one.
    /// </summary>
    private sealed class IntegrationWarningProgress(IProgress<InstallProgress> presentation, Action<string> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value)
        {
            if (value.Level == ProgressLevel.Warning && value.Message.Contains("PowerShell", StringComparison.OrdinalIgnoreCase))
                report(value.Message);
            presentation.Report(value);
        }
    }
    /// <summary>
    /// Sizes below 1 GiB show in MB, e.g. 52,428,800 bytes gives "50.0 MB" and 1,610,612,736 bytes
    /// gives "1.5 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1024 * 1024 * 1024
        ? $"{bytes / 1024d / 1024d / 1024d:0.0} GB" : $"{bytes / 1024d / 1024d:0.0} MB";

    internal void PreviewState(SetupPreviewState state)
    {
        // Resets the model to a fixed sample state, mostly through setters so their notifications
        // fire.
        if (!IsPreview)
            throw new InvalidOperationException("Sample UI states are only available in the internal layout preview path.");
        previewPowerShellRepair = false;
        arguments.Action = state switch
        {
            SetupPreviewState.Modify => SetupAction.Modify,
            SetupPreviewState.Repair => SetupAction.Repair,
            SetupPreviewState.Remove => SetupAction.Remove,
            _ => SetupAction.Install
        };
        // The chained assignment clears repair first, then integration.
        PowerShellIntegration = RepairPowerShellIntegration = false;
        successful = state == SetupPreviewState.Success;
        canceled = state == SetupPreviewState.Canceled;
        busy = state == SetupPreviewState.Progress;
        failureDetails = null;
        ValidationMessage = "";
        // AllUsers is set before Directory so any scope-driven folder switch is overwritten by the
        // fixed sample folder.
        AllUsers = true;
        Directory = @"C:\Program Files\TORLARIA";
        AddToPath = StartMenuShortcut = LaunchAfter = true;
        DesktopShortcut = OpenFolderAfter = RemoveSettings = MigrateInno = false;
        var existingPreview = state is SetupPreviewState.Maintenance or SetupPreviewState.Modify or SetupPreviewState.Repair or SetupPreviewState.Remove;
        // Maintenance-type states get a sample all-users record, plus a second per-user record so
        // the installation picker appears.
        installed = existingPreview ? new InstallationRecord { Directory = Directory, Version = version, Scope = InstallScope.AllUsers, Options = new InstallOptions { Directory = Directory, Scope = InstallScope.AllUsers, AddToPath = true, StartMenuShortcut = true } } : null;
        MaintenanceInstallations = installed is null ? [] :
        [
            installed,
            new InstallationRecord { Directory = @"C:\Users\Example\AppData\Local\Programs\TORLARIA", Version = version, Scope = InstallScope.CurrentUser, Options = new InstallOptions { Directory = @"C:\Users\Example\AppData\Local\Programs\TORLARIA", Scope = InstallScope.CurrentUser, AddToPath = true, StartMenuShortcut = true } }
        ];
        Changed(nameof(MaintenanceInstallations));
        Changed(nameof(SelectedInstallation));
        Changed(nameof(CanSelectInstallation));
        Entries.Clear();
        // Success shows 100, the option and maintenance pages show 0, and every other state shows
        // 64.
        Percent = state == SetupPreviewState.Success ? 100 : state is SetupPreviewState.Options or SetupPreviewState.Maintenance or SetupPreviewState.Modify or SetupPreviewState.Repair or SetupPreviewState.Remove ? 0 : 64;
        CurrentOperation = uninstall ? "Removing application files" : "Extracting application files";
        // Sample log lines appear only for states outside the option and maintenance pages.
        if (state is not SetupPreviewState.Options and not SetupPreviewState.Maintenance and not SetupPreviewState.Modify and not SetupPreviewState.Repair and not SetupPreviewState.Remove)
        {
            Entries.Add(new LogEntry("├─ Checking installation requirements", "Info"));
            Entries.Add(new LogEntry("├─ Verifying the installation record", "Success"));
            Entries.Add(new LogEntry(uninstall ? "├─ Removing registered shortcuts and PATH integration" : "├─ Verified offline payload integrity", "Success"));
            Entries.Add(new LogEntry("├─ " + CurrentOperation, "Info"));
        }
        completionMessage = state switch
        {
            SetupPreviewState.Success => uninstall ? "TORLARIA's installed files and integrations have been removed. Your settings and unrelated files were kept." : "TORLARIA has been installed successfully. Open a new PowerShell or Command Prompt window to use torlaria from PATH.",
            SetupPreviewState.Failure => "The destination folder could not be written. Review the log, check the folder permissions, and try again.",
            SetupPreviewState.Canceled => "The operation was canceled. Staged changes were discarded or restored where possible. Review the log for details.",
            _ => ""
        };
        // The exit code mirrors the sample outcome: 0 for success, 2 for canceled, 1 otherwise.
        ExitCode = successful ? 0 : canceled ? 2 : 1;
        Changed(nameof(IsBusy));
        Changed(nameof(IsSuccessful));
        Changed(nameof(IsCanceled));
        // Outcome states go through Complete; the rest map to a page, and uninstall mode shows the
        // removal page for any non-progress state.
        if (state is SetupPreviewState.Success or SetupPreviewState.Failure or SetupPreviewState.Canceled)
            Complete();
        else
            Page = state == SetupPreviewState.Progress ? SetupPage.Progress
                : uninstall ? SetupPage.Uninstall
                : state switch
                {
                    SetupPreviewState.Welcome => SetupPage.Welcome,
                    SetupPreviewState.Remove => SetupPage.Uninstall,
                    SetupPreviewState.Repair => SetupPage.Repair,
                    SetupPreviewState.Modify => SetupPage.Modify,
                    SetupPreviewState.Maintenance => SetupPage.Maintenance,
                    _ => SetupPage.WelcomeOptions
                };
        RefreshInstallationDetails();
        RefreshNavigation();
    }

    internal void PreviewPowerShellOptions(bool repair)
    {
        if (!IsPreview)
            throw new InvalidOperationException("Sample options are only available in the internal layout preview path.");
        // MatchingExisting is always null in preview, so this flag is the only way
        // ShowPowerShellRepair turns on there; integration follows the requested repair choice.
        previewPowerShellRepair = repair;
        PowerShellIntegration = repair;
        Changed(nameof(ShowPowerShellRepair));
    }
}
