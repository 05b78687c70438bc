/*
 * Holds the install transaction that stages file replacements, Windows app registration and PATH
 * edits so they can be undone, plus the environment that decides where each of those lives.
 * InstallationEnvironment resolves registry keys, Start menu, desktop and settings folders for
 * each scope; its isolated form moves every location under one root and a per-root test key in the
 * current-user hive. FileTransaction writes its journal before each change: a caller constructs
 * it, calls Replace, MarkAppChange and SetPath, then Commit or Rollback. Recover and the
 * pending-journal readers reopen a transaction folder left by an interrupted run.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using TORLARIA.Runtime;

namespace TORLARIA.Installation;

/// <summary>Test and operator seam for TORLARIA's deterministic installation transaction.</summary>
public sealed class InstallationEnvironment
{
    /// <summary>
    /// Shared non-isolated instance that resolves the real Windows locations.
    /// </summary>
    public static InstallationEnvironment Default { get; } = new();
    public string RegistryRoot { get; private init; } =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    public bool IsIsolated { get; private init; }
    public string? IsolatedRoot { get; private init; }
    public Action<string>? BeforeOperation { get; set; }
    public Func<IReadOnlyList<PowerShellEditionProfile>>? PowerShellProfileResolver { get; set; }
    public string? DeferredUninstallerPath { get; set; }

    /// <summary>
    /// The root is made absolute first, so a relative and an absolute spelling of the same folder
    /// get the same key. The key suffix is the first 20 hex characters of the SHA-256 of that full
    /// path, so each distinct root gets its own registry area.
    /// </summary>
    public static InstallationEnvironment CreateIsolated(string root)
    {
        root = Path.GetFullPath(root);
        return new InstallationEnvironment
        {
            IsIsolated = true,
            IsolatedRoot = root,
            RegistryRoot = @"SOFTWARE\TORLARIA\InstallerTests\" +
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root)))[..20],
        };
    }

    public string RegistryKeyPath => RegistryRoot + @"\CMDX.Custom";

    /// <summary>
    /// When isolated, Machine scope also opens the current-user hive, so isolated runs never need
    /// to write to the local-machine hive.
    /// </summary>
    internal RegistryKey OpenHive(
        InstallScope scope,
        RegistryView view = RegistryView.Registry64) =>
        RegistryKey.OpenBaseKey(
            IsIsolated || scope == InstallScope.CurrentUser
                ? RegistryHive.CurrentUser
                : RegistryHive.LocalMachine,
            view);

    /// <summary>
    /// Isolated runs get one subkey per scope, e.g. RegistryRoot\Environment\Machine. Otherwise
    /// Machine uses the system environment key and CurrentUser uses the user's Environment key.
    /// </summary>
    internal string PathKey(InstallScope scope) => IsIsolated
        ? RegistryRoot + @"\Environment\" + scope
        : scope != InstallScope.CurrentUser
            ? @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"
            : "Environment";

    internal string StartMenu(InstallScope scope) => IsIsolated
        ? Path.Combine(IsolatedRoot!, "StartMenu", scope.ToString(), "TORLARIA")
        : Path.Combine(Environment.GetFolderPath(scope == InstallScope.CurrentUser
            ? Environment.SpecialFolder.Programs
            : Environment.SpecialFolder.CommonPrograms), "TORLARIA");

    internal string Desktop(InstallScope scope) => IsIsolated
        ? Path.Combine(IsolatedRoot!, "Desktop", scope.ToString())
        : Environment.GetFolderPath(scope == InstallScope.CurrentUser
            ? Environment.SpecialFolder.DesktopDirectory
            : Environment.SpecialFolder.CommonDesktopDirectory);

    internal string SettingsRoot => IsIsolated
        ? Path.Combine(IsolatedRoot!, "Settings", "TORLARIA")
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORLARIA");

    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Only a real, non-isolated Machine-scope install is refused. Isolated runs and CurrentUser
    /// scope pass without an administrator check.
    /// </summary>
    internal void CheckScope(InstallScope scope)
    {
        if (!IsIsolated && scope == InstallScope.Machine && !IsAdministrator())
            throw new UnauthorizedAccessException(
                "An all-users installation requires administrator permission. Restart setup " +
                "with the Windows UAC prompt, or choose Only me.");
    }

    /// <summary>
    /// Runs the optional hook with a step name such as "CommitFile:&lt;path&gt;" or "Finalize"; a
    /// hook that throws stops the transaction at exactly that step.
    /// </summary>
    internal void Before(string operation) => BeforeOperation?.Invoke(operation);
}

internal sealed class FileTransaction
{
    public string Root { get; }
    public string Stage => Path.Combine(Root, "stage");
    public TransactionJournal Journal { get; }
    private readonly InstallationEnvironment env;
    private string JournalPath => Path.Combine(Root, "journal.json");

    /// <summary>
    /// The folder sits beside the install directory. Its name uses the SHA-256 of the upper-cased
    /// path, so C:\Apps\Torlaria and C:\APPS\TORLARIA share one transaction folder, named
    /// .TORLARIA-transaction- plus 20 hex characters.
    /// </summary>
    public static string TransactionPath(string directory) => Path.Combine(
        Path.GetDirectoryName(directory)!,
        ".TORLARIA-transaction-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            directory.ToUpperInvariant())))[..20]);

    public FileTransaction(
        string directory,
        InstallScope scope,
        InstallationEnvironment env)
    {
        this.env = env;
        Root = TransactionPath(directory);
        SafePaths.NoReparse(Root);
        // An existing folder means an earlier run stopped before Commit or Rollback finished;
        // Recover must handle it before a new transaction can start.
        if (Directory.Exists(Root))
            throw new IOException("A pending TORLARIA transaction must be recovered first.");
        if (scope == InstallScope.Machine && !env.IsIsolated)
        {
            // Protected staging prevents a standard-user parent directory from
            // being exchanged before DACLs and manifests are committed (TOCTOU).
            MachineSecurity.CreateProtectedDirectory(Root, false, true);
        }
        Directory.CreateDirectory(Stage);
        Journal = new TransactionJournal { Directory = directory, Scope = scope };
        // The journal is written before any change, so even an interrupted empty transaction
        // leaves a journal that Recover can read.
        Save();
    }

    /// <summary>
    /// Used by Recover to reopen an existing folder without creating it again or rewriting the
    /// journal.
    /// </summary>
    private FileTransaction(
        string root,
        TransactionJournal journal,
        InstallationEnvironment env)
    {
        Root = root;
        Journal = journal;
        this.env = env;
    }

    /// <summary>
    /// Each call rewrites the whole journal. For a real Machine install it also grants the
    /// application read access to it.
    /// </summary>
    public void Save()
    {
        SafePaths.AtomicJson(JournalPath, Journal);
        if (Journal.Scope == InstallScope.Machine && !env.IsIsolated)
            MachineSecurity.GiveApplicationReadAccess(JournalPath);
    }

    /// <summary>
    /// A null stagedFile deletes the destination and records no new hash. The change is saved to
    /// the journal before anything moves, so an interruption at any later point is still recorded.
    /// Backups are numbered by position, e.g. the third change backs up to backup\000002.
    /// </summary>
    public void Replace(
        string destination,
        string? stagedFile,
        string? expectedOriginalHash = null,
        bool allowUntrackedExisting = false)
    {
        ValidateDestination(destination);
        // An existing file must match the hash the caller verified unless untracked files are
        // allowed; a missing expectedOriginalHash therefore refuses any existing file.
        if (File.Exists(destination) && !allowUntrackedExisting &&
            (expectedOriginalHash is null || !SafePaths.HasHash(destination, expectedOriginalHash)))
        {
            throw new IOException(
                "A file changed after ownership verification. Setup preserved it: " +
                destination);
        }
        var change = new FileChange
        {
            Destination = destination,
            Backup = Path.Combine(Root, "backup", Journal.Changes.Count.ToString("D6")),
            HadOriginal = File.Exists(destination),
            NewHash = stagedFile is null ? null : SafePaths.Hash(stagedFile),
        };
        Journal.Changes.Add(change);
        Save();
        env.Before("CommitFile:" + destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // An exclusive open throws if another process holds the file, before the original has been
        // moved away.
        if (change.HadOriginal)
        {
            // Fail early if another process still holds the original file open.
            using (new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }
        if (change.HadOriginal)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(change.Backup)!);
            File.Move(destination, change.Backup);
        }
        // The staged file is moved, not copied, so the stage folder empties as changes are
        // applied.
        if (stagedFile is not null) File.Move(stagedFile, destination);
    }

    /// <summary>
    /// ??= keeps the first snapshot, so repeated calls still record the registration as it was
    /// before this transaction.
    /// </summary>
    public void MarkAppChange()
    {
        Journal.AppBefore ??= WindowsIntegration.ReadApp(env, Journal.Scope);
        Journal.AppChanged = true;
        Save();
    }

    /// <summary>
    /// Both snapshots are saved before the registry write, so Rollback can compare the live value
    /// against the value that was written.
    /// </summary>
    public void SetPath(RegistryValueSnapshot? before, RegistryValueSnapshot? after)
    {
        Journal.PathBefore = before;
        Journal.PathAfter = after;
        Journal.PathChanged = true;
        Save();
        env.Before("RegisterPath");
        WindowsIntegration.WritePath(env, Journal.Scope, after);
    }

    /// <summary>
    /// Committed is written straight to the journal. If that write fails, the flag is reset so the
    /// in-memory state matches the file on disk and Rollback can still run. After a successful
    /// write, Cleanup deletes the folder and its backups; a crash in between leaves a committed
    /// journal that Recover only cleans up.
    /// </summary>
    public void Commit()
    {
        env.Before("Finalize");
        Journal.Committed = true;
        try
        {
            env.Before("CommitJournal");
            SafePaths.AtomicJson(JournalPath, Journal);
        }
        catch
        {
            Journal.Committed = false;
            throw;
        }
        Cleanup();
    }

    /// <summary>
    /// Undoes the app registration, then PATH, then files. Each step runs through Try so one
    /// failure does not skip the rest; if any step fails, the folder and backups stay for another
    /// attempt.
    /// </summary>
    public void Rollback()
    {
        var failures = new List<Exception>();
        if (Journal.AppChanged)
            Try(() => WindowsIntegration.RestoreApp(env, Journal.Scope, Journal.AppBefore), failures);
        if (Journal.PathChanged)
            Try(() =>
            {
                // If PATH still equals what setup wrote, the earlier value is restored. If it
                // changed and setup had added the directory, only that entry is removed from the
                // current value. If the directory had been present before and is now gone, it is
                // added back.
                var current = WindowsIntegration.ReadPath(env, Journal.Scope);
                if (current?.Text == Journal.PathAfter?.Text &&
                    current?.Kind == Journal.PathAfter?.Kind)
                {
                    WindowsIntegration.WritePath(env, Journal.Scope, Journal.PathBefore);
                }
                else if (WindowsIntegration.ContainsOwnedPath(Journal.PathAfter?.Text, Journal.Directory) &&
                         !WindowsIntegration.ContainsOwnedPath(Journal.PathBefore?.Text, Journal.Directory))
                {
                    // A trailing-separated preinstall value may have been normalized by another
                    // process. Remove TORLARIA's entry without restoring either stale snapshot.
                    WindowsIntegration.WritePath(env, Journal.Scope,
                        WindowsIntegration.RemovePath(current, Journal.Directory,
                            Journal.PathBefore?.Text?.EndsWith(';') == true));
                }
                else if (WindowsIntegration.ContainsOwnedPath(Journal.PathBefore?.Text, Journal.Directory) &&
                         !WindowsIntegration.ContainsOwnedPath(current?.Text, Journal.Directory))
                {
                    WindowsIntegration.WritePath(env, Journal.Scope,
                        WindowsIntegration.AddPath(current, Journal.Directory));
                }
            }, failures);
        // Reverse order matters when one file was replaced twice. The second backup holds the
        // first new version, so undoing last-to-first ends with the original file back in place.
        foreach (var change in Journal.Changes.AsEnumerable().Reverse())
            Try(() =>
            {
                // Journal paths are rechecked here because a journal read by Recover comes from
                // disk.
                ValidateDestination(change.Destination);
                SafePaths.NoReparse(change.Backup);
                if (!SafePaths.Within(Path.Combine(Root, "backup"), change.Backup))
                    throw new InvalidDataException("Invalid rollback backup.");
                // A missing backup for a file that had an original means the interruption came
                // before the move, so the destination still holds the original.
                if (change.HadOriginal && !File.Exists(change.Backup)) return;
                if (File.Exists(change.Destination))
                {
                    // A destination that no longer matches the written hash, or that appeared
                    // where setup only deleted, belongs to someone else and is kept.
                    if (change.NewHash is null || !SafePaths.HasHash(change.Destination, change.NewHash))
                        throw new IOException("Rollback preserved a file changed outside setup: " +
                                              change.Destination);
                    File.Delete(change.Destination);
                }
                if (change.HadOriginal)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(change.Destination)!);
                    File.Move(change.Backup, change.Destination);
                }
            }, failures);
        if (failures.Count > 0)
            throw new AggregateException(
                "Rollback needs attention. Original files and journal remain in " + Root + ".",
                failures);
        Cleanup();
    }

    private static void Try(Action action, List<Exception> failures)
    {
        try { action(); } catch (Exception exception) { failures.Add(exception); }
    }

    /// <summary>
    /// A destination is allowed only inside the install directory or when it equals one of the
    /// listed shortcut or settings files.
    /// </summary>
    private void ValidateDestination(string destination)
    {
        SafePaths.NoReparse(destination);
        var owned = new[]
        {
            Path.Combine(env.StartMenu(Journal.Scope), "TORLARIA.lnk"),
            Path.Combine(env.StartMenu(Journal.Scope), "MidiX.lnk"),
            Path.Combine(env.StartMenu(Journal.Scope), "Uninstall TORLARIA.lnk"),
            Path.Combine(env.Desktop(Journal.Scope), "TORLARIA.lnk"),
        };
        var settings = new[]
        {
            Path.Combine(env.SettingsRoot, "MidiX", "audio-settings.json"),
            Path.Combine(env.SettingsRoot, "midix-gpu.json"),
        };
        if (!SafePaths.Within(Journal.Directory, destination) &&
            !owned.Concat(settings).Any(p => SafePaths.Same(p, destination)))
        {
            throw new InvalidDataException(
                "The transaction refers to a file outside TORLARIA-owned locations.");
        }
    }

    /// <summary>
    /// Every entry is checked for reparse points before the recursive delete.
    /// </summary>
    private void Cleanup()
    {
        SafePaths.NoReparse(Root);
        foreach (var entry in Directory.EnumerateFileSystemEntries(
                     Root, "*", SearchOption.AllDirectories))
            SafePaths.NoReparse(entry);
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// Returns false when no transaction folder exists. A folder without a journal throws instead
    /// of being guessed at. A committed journal is only cleaned up; an uncommitted one is rolled
    /// back.
    /// </summary>
    public static bool Recover(
        string directory,
        InstallationEnvironment env,
        InstallScope expectedScope)
    {
        var root = TransactionPath(directory);
        SafePaths.NoReparse(root);
        if (!Directory.Exists(root)) return false;
        if (!env.IsIsolated && expectedScope == InstallScope.Machine)
            MachineSecurity.ValidateProtectedDirectory(root);
        if (!File.Exists(Path.Combine(root, "journal.json")))
            throw new IOException(
                "An incomplete staging folder remains at " + root +
                "; inspect it before retrying.");
        var journal = JsonSerializer.Deserialize<TransactionJournal>(
            File.ReadAllText(Path.Combine(root, "journal.json")), JsonDefaults.Options) ??
            throw new InvalidDataException("The recovery journal is unreadable.");
        if (!SafePaths.Same(directory, journal.Directory))
            throw new InvalidDataException("The recovery journal does not match the destination.");
        if (journal.Scope != expectedScope)
            throw new InvalidDataException(
                "The recovery journal does not match the requested permission scope.");
        env.CheckScope(journal.Scope);
        var transaction = new FileTransaction(root, journal, env);
        if (journal.Committed) transaction.Cleanup(); else transaction.Rollback();
        return true;
    }

    /// <summary>
    /// Committed or mismatched journals count as not pending.
    /// </summary>
    public static bool HasPendingRecovery(
        string directory,
        InstallScope scope,
        InstallationEnvironment env) =>
        ReadPendingJournal(directory, scope, env) is not null;

    /// <summary>
    /// Read the original installation manifest preserved by an interrupted upgrade/repair
    /// transaction from its backup. Returning null means TORLARIA cannot prove that the preserved
    /// bytes are the manifest named by the live registration or by the journal's snapshot.
    /// </summary>
    public static InstallOptions? ReadPreviousRecoveryOptions(
        string directory,
        InstallScope scope,
        InstallationEnvironment env,
        string? registeredManifestHash)
    {
        var journal = ReadPendingJournal(directory, scope, env);
        if (journal is null)
            return null;
        // Chooses the latest journaled change that replaced an existing manifest; its backup holds
        // the manifest that was there before.
        var change = journal.Changes.LastOrDefault(c => c.HadOriginal &&
            SafePaths.Same(c.Destination, Path.Combine(directory, ".torlaria-install.json")));
        if (change is null)
            return null;
        byte[]? manifestBytes = null;
        try
        {
            if (!SafePaths.Within(Path.Combine(FileTransaction.TransactionPath(directory), "backup"),
                                  change.Backup))
                throw new InvalidDataException("The previous installation manifest backup is outside the recovery directory.");
            SafePaths.NoReparse(change.Backup);
            // A missing backup or one over 64 MiB gives null.
            if (!File.Exists(change.Backup) || new FileInfo(change.Backup).Length > 64L * 1024 * 1024)
                return null;
            manifestBytes = File.ReadAllBytes(change.Backup);
            var backupHash = Convert.ToHexString(SHA256.HashData(manifestBytes));
            var journalHash = journal.AppBefore?.Values
                .FirstOrDefault(v => v.Name == "TORLARIAManifestSha256")?.Text;
            // The backup is used only if its SHA-256 matches the live registration's hash or the
            // one in the journal's registration snapshot, compared without regard to hex case.
            if (!string.Equals(backupHash, registeredManifestHash, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(backupHash, journalHash, StringComparison.OrdinalIgnoreCase))
                return null;
            var record = JsonSerializer.Deserialize<InstallationRecord>(
                manifestBytes, JsonDefaults.Options);
            // The manifest must describe this directory and scope, both at top level and in its
            // options, and must not be a legacy record.
            if (record is null || !SafePaths.Same(directory, record.Directory) ||
                record.Scope != scope || !SafePaths.Same(directory, record.Options.Directory) ||
                record.Options.Scope != scope || record.IsLegacyInno)
                return null;
            return record.Options;
        }
        catch (UnauthorizedAccessException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Unlike Recover, a missing journal gives null here, not an error; only an oversized journal
    /// throws. The directory is first passed through SafePaths.InstallationDirectory before the
    /// transaction path is hashed.
    /// </summary>
    private static TransactionJournal? ReadPendingJournal(
        string directory,
        InstallScope scope,
        InstallationEnvironment env)
    {
        directory = SafePaths.InstallationDirectory(directory);
        var root = TransactionPath(directory);
        SafePaths.NoReparse(root);
        if (!Directory.Exists(root)) return null;
        if (!env.IsIsolated && scope == InstallScope.Machine)
            MachineSecurity.ValidateProtectedDirectory(root);
        var journalPath = Path.Combine(root, "journal.json");
        SafePaths.NoReparse(journalPath);
        if (!File.Exists(journalPath)) return null;
        if (new FileInfo(journalPath).Length > 64L * 1024 * 1024)
            throw new InvalidDataException("The recovery journal is unexpectedly large.");
        var journal = JsonSerializer.Deserialize<TransactionJournal>(
            File.ReadAllBytes(journalPath), JsonDefaults.Options);
        if (journal is null || journal.Committed || journal.Scope != scope ||
            !SafePaths.Same(directory, journal.Directory))
        {
            return null;
        }
        return journal;
    }
}
