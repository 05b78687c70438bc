/*
 * Installs, modifies, detects and removes the application on Windows by keeping three records in
 * step: the per-scope Installed Apps registry entry, a JSON ownership manifest inside the
 * installation folder, and a FileTransaction journal. Detection reads both the custom registration
 * and a legacy Inno Setup registration, and ReadInstallation trusts a manifest only when the
 * registry holds its exact SHA-256. Install, modify and uninstall each take a per-scope
 * integration lock and then a per-folder lock, and recover or reject any interrupted transaction.
 * They then stage every file, PATH, shortcut, manifest and registry change through one transaction
 * and commit it. Failures before commit roll back; after commit they are only reported, and
 * PowerShell profile changes are applied or finalised after the commit.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TORLARIA.Installation;

/// <summary>
/// Runs every public operation against the same environment, so tests can redirect hives, folders
/// and locks through InstallationEnvironment.
/// </summary>
public sealed class InstallationService
{
    /// <summary>
    /// Uninstall key of the legacy Inno Setup installation. In isolated environments the same key
    /// name is looked up under env.RegistryRoot instead.
    /// </summary>
    private const string LegacyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7249B764-C4EB-4B22-9AE8-4BD9AC11B7DD}_is1";
    private readonly InstallationEnvironment env;

    public PowerShellIntegrationService PowerShellIntegration { get; }

    /// <summary>
    /// A null environment falls back to InstallationEnvironment.Default, and the PowerShell
    /// integration service is built on that same environment.
    /// </summary>
    public InstallationService(InstallationEnvironment? environment = null)
    {
        env=environment??InstallationEnvironment.Default;
        PowerShellIntegration=new(env);
    }

    /// <summary>
    /// Starts a settings removal for the current user through CurrentUserSettingsRemoval, using
    /// this service's environment.
    /// </summary>
    public CurrentUserSettingsRemoval BeginRemoveCurrentUserSettings() => CurrentUserSettingsRemoval.Begin(env);

    /// <summary>
    /// Returns custom and legacy records for every scope; the list is empty when nothing is
    /// registered. A registered custom location whose manifest is unreadable throws, unless a
    /// pending transaction can explain it. Outside isolation, a record whose scope differs from the
    /// hive it was found in also throws.
    /// </summary>
    public IReadOnlyList<InstallationRecord> DetectInstallations()
    {
        var results=new List<InstallationRecord>();
        // Distinct stops a scope from being scanned twice if two enum names share one value.
        foreach(InstallScope scope in Enum.GetValues<InstallScope>().Distinct()) {
            using (RegistryKey hive=env.OpenHive(scope,RegistryView.Registry64)) {
                using (RegistryKey? primary=hive.OpenSubKey(env.RegistryKeyPath)) {
                    string? directory=primary?.GetValue("InstallLocation") as string;
                    // In isolated mode an entry counts for this scope only if its TORLARIAScope
                    // value parses to it; a missing or unparsable value falls back to
                    // default(InstallScope). Outside isolation the stored scope string is not
                    // consulted.
                    if(directory!=null && !(env.IsIsolated && (Enum.TryParse(primary?.GetValue("TORLARIAScope") as string, out InstallScope registeredScope) ? registeredScope : default)!=scope)) {
                    InstallationRecord? record;
                    // A missing, malformed or mismatched manifest is tolerated only when a
                    // transaction journal awaits recovery. A placeholder record marked
                    // RequiresRecovery is then built from the registry DisplayVersion and default
                    // options, so repair can still find the folder.
                    try {
                        record=ReadInstallation(directory);
                        if(record==null) throw new InvalidDataException("The registered TORLARIA ownership manifest is missing.");
                    } catch (Exception ex) when((ex is InvalidDataException || ex is IOException) && FileTransaction.HasPendingRecovery(directory,scope,env)){
                        record=new(){Directory=SafePaths.InstallationDirectory(directory),Scope=scope,Version=primary?.GetValue("DisplayVersion") as string??"unknown",RequiresRecovery=true,Options=new InstallOptions{Directory=directory,Scope=scope}};
                        // The journal's previous options are read against the registered manifest
                        // hash. When found, they replace the defaults so a repair keeps the user's
                        // former selections.
                        InstallOptions? previous=FileTransaction.ReadPreviousRecoveryOptions(directory,scope,env,primary?.GetValue("TORLARIAManifestSha256") as string);
                        if(previous!=null) {
                            record.Options=previous;
                            record.RecoveryHasPreviousOptions=true;
                        }
                    }
                        // A record whose manifest scope differs from the hive it was registered in
                        // is rejected outside isolation; in isolated mode such records are skipped
                        // silently.
                        if(record!=null&&record.Scope==scope) results.Add(record);
                        else if(!(env.IsIsolated&&record!=null))
                    throw new InvalidDataException($"TORLARIA's Installed Apps record is inconsistent at {directory}. Keep the installation folder and repair its ownership manifest before replacing files.");
                }
                }
                // The legacy key is checked in both the 64-bit and the 32-bit registry views,
                // because the legacy installer's registration may live in either.
                foreach(RegistryView view in new[]{RegistryView.Registry64,RegistryView.Registry32}) {
                    using RegistryKey legacyHive=env.OpenHive(scope,view);
                    using RegistryKey? legacy=legacyHive.OpenSubKey(env.IsIsolated?env.RegistryRoot+@"\{7249B764-C4EB-4B22-9AE8-4BD9AC11B7DD}_is1":LegacyKey);
                    if(legacy==null)continue;
                    if(env.IsIsolated&&(Enum.TryParse(legacy.GetValue("TORLARIAScope") as string,out InstallScope registeredScope) ? registeredScope : default)!=scope)continue;
                    string? location=legacy.GetValue("InstallLocation") as string;
                    string commandText=legacy.GetValue("UninstallString") as string??"";
                    if(string.IsNullOrWhiteSpace(location))location=Path.GetDirectoryName(ExecutableFromCommand(commandText));
                    if(string.IsNullOrWhiteSpace(location))continue;
                    // The path is normalised and trailing backslashes are trimmed, so the
                    // duplicate check below compares like with like.
                    string directory=Path.GetFullPath(location).TrimEnd('\\');
                    // The same legacy folder seen through both registry views is recorded only
                    // once per scope.
                    if(results.Any(r=>r.IsLegacyInno&&r.Scope==scope&&SafePaths.Same(r.Directory,directory)))continue;
                    // Legacy options are inferred: no PATH entry, a Start Menu shortcut assumed,
                    // and a desktop shortcut only if TORLARIA.lnk already exists on that scope's
                    // desktop.
                    results.Add(new InstallationRecord{Directory=directory,Version=legacy.GetValue("DisplayVersion") as string??"unknown",IsLegacyInno=true,LegacyUninstallCommand=commandText,Scope=scope,Options=new InstallOptions{Directory=directory,Scope=scope,AddToPath=false,StartMenuShortcut=true,
                        DesktopShortcut=File.Exists(Path.Combine(env.Desktop(scope),"TORLARIA.lnk"))}});
                }
                }
            }
        return results;
    }

    /// <summary>
    /// Returns null only when the manifest file is absent; every other mismatch throws
    /// InvalidDataException. The checks cover the folder, the non-legacy flag, a defined scope,
    /// options that agree with location and scope, well-formed file and shortcut lists, and a
    /// registry entry whose location and manifest hash match.
    /// </summary>
    public InstallationRecord? ReadInstallation(string directory)
    {
        directory=SafePaths.InstallationDirectory(directory);
        string manifest=SafePaths.Resolve(directory,".torlaria-install.json");
        if(!File.Exists(manifest))return null;
        // The bytes are read once, so the hash checked below covers exactly the content that was
        // deserialised.
        byte[] manifestBytes=File.ReadAllBytes(manifest);
        InstallationRecord record=JsonSerializer.Deserialize<InstallationRecord>(manifestBytes,JsonDefaults.Options)??throw new InvalidDataException("The installation ownership manifest is empty.");
        if(!SafePaths.Same(directory,record.Directory)||record.IsLegacyInno||!Enum.IsDefined(typeof(InstallScope),record.Scope))throw new InvalidDataException("The installation ownership manifest does not match its location or scope.");
        if(!SafePaths.Same(directory,record.Options.Directory)||record.Scope!=record.Options.Scope)throw new InvalidDataException("The installation options differ from the registered location or scope.");
        ValidateFiles(record.Files,false);
        ValidateShortcuts(record);
        using(RegistryKey hive=env.OpenHive(record.Scope,RegistryView.Registry64))using(RegistryKey? app=hive.OpenSubKey(env.RegistryKeyPath)){
            string? registered=app?.GetValue("InstallLocation") as string;
            // The hex comparison ignores case because Convert.ToHexString emits uppercase, while
            // the stored value may use either case.
            if(registered==null||!SafePaths.Same(registered,directory)||app?.GetValue("TORLARIAManifestSha256") is not string manifestHash||
                !string.Equals(Convert.ToHexString(SHA256.HashData(manifestBytes)),manifestHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("TORLARIA's ownership manifest differs from the registered installation. Setup will preserve its files rather than trust changed ownership information.");
        }
        return record;
    }

    /// <summary>
    /// Task.Run gets CancellationToken.None so the work always starts; cancellation is observed
    /// only inside InstallCoreAsync, where it can still be rolled back.
    /// </summary>
    public Task<InstallationRecord> InstallAsync(EmbeddedPayload payload,InstallOptions options,IProgress<InstallProgress>? progress,CancellationToken cancellationToken)
        => Task.Run(()=>InstallCoreAsync(payload,options,progress,cancellationToken),CancellationToken.None);

    /// <summary>
    /// The order is: platform and scope checks, locks, recovery, detection and conflict checks,
    /// staging, optional legacy migration, then one transaction covering files, PATH, shortcuts,
    /// manifest and registration, followed by verification and commit. Progress runs 0–2 for
    /// checks, 2–60 for extraction, 60–80 for files and 82–100 for integration.
    /// </summary>
    private async Task<InstallationRecord> InstallCoreAsync(EmbeddedPayload payload,InstallOptions options,IProgress<InstallProgress>? progress,CancellationToken token)
    {
        Report(progress,0,"Checking Windows and installation permissions...");
        CheckPlatform(payload.Manifest.RuntimeIdentifier);
        env.CheckScope(options.Scope);
        string directory=SafePaths.InstallationDirectory(options.Directory);
        options.Directory=directory;
        // An existing machine-scope folder must already carry protected permissions before
        // anything is staged into it.
        if(options.Scope==InstallScope.Machine&&!env.IsIsolated&&Directory.Exists(directory)) MachineSecurity.ValidateProtectedDirectory(directory);
        using IDisposable integrationLock=AcquireIntegrationLock(options.Scope);
        using IDisposable destinationLock=AcquireLock(directory);

        // First restore any interrupted setup or modify operation. Only then take the option
        // snapshot used for upgrades; it is therefore the last committed configuration, not a
        // transaction-local value that a recovery will overwrite.
        if(FileTransaction.Recover(directory,env,options.Scope))Report(progress,1,"Recovered an interrupted installation transaction.",ProgressLevel.Warning);
        token.ThrowIfCancellationRequested();
        // Detection runs after recovery, so the registry and manifests reflect the last committed
        // state.
        IReadOnlyList<InstallationRecord> detected=DetectInstallations();
        InstallationRecord? previous=detected.FirstOrDefault(r=>SafePaths.Same(r.Directory,directory)&&r.Scope==options.Scope);
        // Throws if any detected installation has a different folder or scope. The one exception
        // is an explicit repair of a custom installation at this folder and scope with no other
        // same-scope record; other-scope records are then tolerated. Example: a per-user install
        // at C:\A blocks a per-user install to C:\B.
        if(!(options.RepairExisting&&previous!=null&&!previous.IsLegacyInno&&!detected.Any(r=>!ReferenceEquals(r,previous)&&r.Scope==options.Scope))
            &&detected.Any(r=>!SafePaths.Same(r.Directory,directory)||r.Scope!=options.Scope)) throw new InvalidOperationException("TORLARIA is already installed in another location or scope. Upgrade its existing location with the same scope, or uninstall it before moving it.");
        if(previous?.IsLegacyInno==true&&!options.MigrateInno) throw new InvalidOperationException("This is an Inno Setup installation. Select explicit migration to run its original uninstaller before installing the custom version. Its original registration will be retained until that uninstaller succeeds.");
        // The downgrade check runs only when both versions parse. A recovery placeholder with
        // version "unknown" therefore skips it.
        if(previous!=null&&Version.TryParse(previous.Version,out Version? previousVersion)&&Version.TryParse(payload.Manifest.Version,out Version? incomingVersion)&&previousVersion>incomingVersion)throw new InvalidOperationException($"TORLARIA {previous.Version} is newer than this installer ({payload.Manifest.Version}). Downgrades require uninstalling first.");
        // When the caller left the PowerShell choice unspecified, the previous installation's
        // choice is kept.
        if(previous!=null&&!options.PowerShellIntegrationSpecified&&!options.RepairPowerShellIntegration)options.PowerShellIntegration=previous.Options.PowerShellIntegration;
        ValidatePayload(payload.Manifest);
        CheckDisk(directory,payload.Manifest.TotalBytes);
        // For a legacy installation, previous is passed as null and legacy as true, so existing
        // files are not treated as conflicts; the Inno uninstaller removes them first. After
        // migration the checks run again without that allowance.
        CheckFileConflicts(directory,payload.Manifest.Files,previous?.IsLegacyInno==true?null:previous,previous?.IsLegacyInno==true,options.RepairExisting);
        CheckShortcutConflicts(options,previous?.IsLegacyInno==true?null:previous,previous?.IsLegacyInno==true,false,options.RepairExisting);

        // The transaction provides the staging folder (Stage) and scratch root (Root) and journals
        // every Replace, SetPath and app change for Commit, Rollback or later Recover.
        var tx=new FileTransaction(directory,options.Scope,env);
        bool migrated=false;
        try{
            Report(progress,2,"Preparing verified offline application files...");
            env.Before("ExtractPayload");
            // Extraction fills only the stage, so a cancellation or corrupt payload here leaves
            // the destination untouched.
            await ExtractAsync(payload,tx.Stage,progress,token).ConfigureAwait(false);
            if(previous?.IsLegacyInno==true){
                token.ThrowIfCancellationRequested();
                Report(progress,60,"Running the original Inno uninstaller. Migration cannot restore the former installation after its removal.",ProgressLevel.Warning);
                // The callback sets migrated and swaps the captured token for
                // CancellationToken.None. Once the uninstaller is launched, every later
                // ThrowIfCancellationRequested is a no-op, and setup finishes or fails on its own.
                await MigrateLegacyAsync(previous,progress,()=>{migrated=true;token=CancellationToken.None;}).ConfigureAwait(false);
                // With the legacy installation gone, the rest of setup treats this as a fresh
                // install with no previous ownership.
                previous=null;
                CheckFileConflicts(directory,payload.Manifest.Files,null,false);
                CheckShortcutConflicts(options,null,false);
            }

            // Files are copied rather than shared, so the recorded manifest does not alias the
            // payload's list.
            InstallationRecord record=new()
        {
                Directory=directory,
                Version=payload.Manifest.Version,
                Scope=options.Scope,
                Options=CopyOptions(options),
                Files=payload.Manifest.Files.Select(f=>new PayloadFile{Path=f.Path,Length=f.Length,Sha256=f.Sha256}).ToList(),
                InstalledAt=DateTimeOffset.UtcNow
            };
            int copied=0;
            // Creates or repairs the protected machine folder before any file is moved into it.
            if(options.Scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.CreateProtectedDirectory(directory,repairExisting:true);
            foreach(PayloadFile file in record.Files){
                token.ThrowIfCancellationRequested();
                string source=SafePaths.Resolve(tx.Stage,file.Path);
                // Files become every user's executable launch surface; the record and shortcut
                // targets must never remain user-modifiable through an inheritable ACL.
                if(options.Scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.GiveApplicationReadAccess(source);
                // oldHash is the hash the previous manifest recorded for this path and is passed
                // to tx.Replace as the expected current content; it is null when the path was not
                // owned before.
                string? oldHash=previous?.Files.FirstOrDefault(old=>string.Equals(old.Path,file.Path,StringComparison.OrdinalIgnoreCase))?.Sha256;
                string destination=SafePaths.Resolve(directory,file.Path);
                // An explicit repair restores the packaged baseline even when a customized file was
                // modified and its manifest hash is now different. Ordinary setup still preserves them.
                if(options.RepairExisting&&oldHash!=null&&File.Exists(destination))oldHash=SafePaths.Hash(destination);
                tx.Replace(destination,source,oldHash);
                // File placement fills 60–80%. For example, with 50 files the 25th reports
                // 60+20*25/50 = 70; the long arithmetic keeps 20*copied from overflowing.
                Report(progress,60+(int)(20L*++copied/record.Files.Count),"Installing "+file.Path);
            }
            // Files that were owned before but are absent from the new payload are deleted only if
            // they still match their recorded hash; changed ones stay and produce a warning.
            if(previous!=null)foreach(PayloadFile old in previous.Files.Where(f=>!record.Files.Any(n=>string.Equals(n.Path,f.Path,StringComparison.OrdinalIgnoreCase)))){
                token.ThrowIfCancellationRequested(); string oldPath=SafePaths.Resolve(directory,old.Path);
                if(SafePaths.HasHash(oldPath,old.Sha256))tx.Replace(oldPath,null,old.Sha256);else if(File.Exists(oldPath))Report(progress,80,"Preserved modified former application file: "+old.Path,ProgressLevel.Warning);
            }
            token.ThrowIfCancellationRequested();
            Report(progress,82,options.AddToPath?"Registering TORLARIA in Windows PATH...":previous?.OwnsPathEntry==true?"Removing the previously owned TORLARIA PATH entry...":"PATH integration is disabled by selection.");
            RegistryValueSnapshot? path=WindowsIntegration.ReadPath(env,options.Scope);
            if(options.AddToPath){
                // Ownership is inherited only if previously owned and the entry is still present.
                // A PATH entry the user added is left unowned, so uninstall will not remove it.
                record.OwnsPathEntry=previous?.OwnsPathEntry==true&&WindowsIntegration.ContainsOwnedPath(path?.Text,directory);
                record.PathReusedTrailingSeparator=record.OwnsPathEntry&&previous?.PathReusedTrailingSeparator==true;
                // Adding the entry takes ownership and records whether the old PATH text already
                // ended in ';'. That flag is later passed to RemovePath.
                if(!WindowsIntegration.ContainsPath(path?.Text,directory)){record.PathReusedTrailingSeparator=path?.Text?.EndsWith(';')==true;tx.SetPath(path,WindowsIntegration.AddPath(path,directory));record.OwnsPathEntry=true;}
            }else if(previous?.OwnsPathEntry==true){if(WindowsIntegration.ContainsOwnedPath(path?.Text,directory))tx.SetPath(path,WindowsIntegration.RemovePath(path,directory,previous.PathReusedTrailingSeparator));}
            token.ThrowIfCancellationRequested();
            // Prints the removal message only when previous exists and still has shortcuts; a null
            // previous makes the comparison false.
            Report(progress,86,options.StartMenuShortcut||options.DesktopShortcut?"Applying selected TORLARIA shortcuts...":previous?.Shortcuts.Count>0?"Removing previously owned TORLARIA shortcuts...":"Shortcut creation is disabled by selection.");
            InstallShortcuts(tx,record,previous,token,false,options.RepairExisting);
            token.ThrowIfCancellationRequested();
            Report(progress,92,"Recording installed version and file ownership...");

            // The manifest is written in the stage and moved into place through the transaction.
            // The expected old content is the hash currently registered in the registry.
            string manifest=Path.Combine(tx.Stage,".torlaria-install.json");
            SafePaths.AtomicJson(manifest,record);
            if(options.Scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.GiveApplicationReadAccess(manifest);
            string? previousManifestHash=WindowsIntegration.ReadApp(env,options.Scope).Values.FirstOrDefault(v=>v.Name=="TORLARIAManifestSha256")?.Text;
            tx.Replace(SafePaths.Resolve(directory,".torlaria-install.json"),manifest,previousManifestHash);
            token.ThrowIfCancellationRequested();
            // The app change is marked in the journal before the registry is written, so rollback
            // or recovery knows the registration was touched.
            tx.MarkAppChange();
            env.Before("RegisterApp");
            // The registry stores the hash of the manifest as it now exists in the folder, which
            // is the value ReadInstallation later compares against.
            WindowsIntegration.WriteApp(env,record,payload.Manifest.TotalBytes,SafePaths.Hash(Path.Combine(directory,".torlaria-install.json")));

            Report(progress,96,"Verifying installed application integrity...");
            // Every installed file is re-hashed at its final location before commit; a mismatch
            // throws and the catch block rolls everything back.
            foreach(PayloadFile file in record.Files){token.ThrowIfCancellationRequested();if(!SafePaths.HasHash(SafePaths.Resolve(directory,file.Path),file.Sha256))throw new IOException("Installed file verification failed: "+file.Path);}
            token.ThrowIfCancellationRequested();
            // A cleanup failure after the journal is committed is only a warning, because the
            // installation itself is final.
            try{tx.Commit();}catch(Exception cleanup)when(tx.Journal.Committed){Report(progress,99,"Installation committed; temporary backup cleanup will be retried: "+cleanup.Message,ProgressLevel.Warning);}
            // PowerShell integration runs after commit; its failures become warnings and never
            // undo the installation.
            ApplyPowerShellSelection(record,previous,options,progress);
            Report(progress,100,"TORLARIA "+record.Version+" installed successfully.",ProgressLevel.Success);
            return record;
        }catch(Exception original){
            if(tx.Journal.Committed)
                throw new InvalidOperationException("TORLARIA was installed, but a final reporting operation failed. The committed installation cannot be rolled back.",original);
            try{Report(progress,null,"Restoring changes after "+(original is OperationCanceledException?"cancellation":"an installation error")+"...",ProgressLevel.Warning);}catch(Exception){}
            try{tx.Rollback();}catch(Exception rollback){throw new AggregateException("Installation failed and restoration needs attention. Do not delete the transaction backups.",original,rollback);}
            if(migrated)throw new InvalidOperationException("The original Inno uninstaller began removal, but migration failed. The former installation may have been partly or fully removed and cannot be restored automatically. User settings are preserved. Review Installed Apps, then retry setup.",original);
            if(original is IOException)
                throw new IOException("Installation could not access an application file. Close TORLARIA and try again; check permissions, available space, and security software. "+original.Message,original);
            throw;
        }
    }

    public Task<InstallationRecord> ModifyAsync(InstallationRecord supplied,InstallOptions options,IProgress<InstallProgress>? progress,CancellationToken cancellationToken)
        => Task.Run(()=>ModifyCore(supplied,options,progress,cancellationToken),CancellationToken.None);

    /// <summary>
    /// Changes only PATH, shortcuts, PowerShell and the recorded options. Files, version and
    /// InstalledAt are copied from the verified on-disk manifest, and only the manifest hash in the
    /// registry is rewritten.
    /// </summary>
    private InstallationRecord ModifyCore(InstallationRecord supplied,InstallOptions options,IProgress<InstallProgress>? progress,CancellationToken token)
    {
        Report(progress,0,"Checking the installed TORLARIA options...");
        // With no payload to inspect, the platform check uses the only supported runtime
        // identifier.
        CheckPlatform("win-x64");
        env.CheckScope(supplied.Scope);
        if(supplied.IsLegacyInno)throw new InvalidOperationException("Legacy Inno installations must be migrated or removed before modifying TORLARIA options.");
        if(supplied.RequiresRecovery)throw new InvalidOperationException("Repair/reinstall TORLARIA to recover the interrupted installation before modifying its options.");
        string directory=SafePaths.InstallationDirectory(supplied.Directory);
        // Modify owns only the manifest-registered option set at this location/scope. Moving the
        // application remains a deliberately separate uninstall/install transaction.
        if(!SafePaths.Same(directory,options.Directory)||options.Scope!=supplied.Scope)throw new InvalidOperationException("Modify keeps TORLARIA's existing installation folder and scope. Remove TORLARIA before moving it.");
        options.Directory=directory;
        if(supplied.Scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.ValidateProtectedDirectory(directory);
        using IDisposable integrationLock=AcquireIntegrationLock(supplied.Scope);
        using IDisposable destinationLock=AcquireLock(directory);
        token.ThrowIfCancellationRequested();
        // A prior cancellation or crash can otherwise cause Modify to write a new ownership
        // manifest over an interrupted transaction journal.
        if(FileTransaction.HasPendingRecovery(directory,supplied.Scope,env))
            throw new InvalidOperationException("Repair/reinstall TORLARIA to recover the interrupted installation before modifying its options.");
        // This runs only when no pending recovery remains, so at most it cleans up a completed
        // transaction.
        if(FileTransaction.Recover(directory,env,supplied.Scope))Report(progress,1,"Cleaned up a completed installation transaction.");
        // The manifest on disk is authoritative; the caller's record supplies only the folder and
        // scope.
        InstallationRecord previous=ReadInstallation(directory)??throw new InvalidOperationException("No registered custom TORLARIA installation was found to modify.");
        if(previous.Scope!=supplied.Scope)throw new InvalidDataException("Modify scope differs from its registered installation.");
        if(!options.PowerShellIntegrationSpecified&&!options.RepairPowerShellIntegration)options.PowerShellIntegration=previous.Options.PowerShellIntegration;
        // preserveExistingOwned keeps previously owned shortcuts that still exist, even if edited,
        // instead of rejecting them as modified.
        CheckShortcutConflicts(options,previous,false,preserveExistingOwned:true);

        // The new record carries new options but the same files, version and install time.
        InstallationRecord next=new(){Directory=previous.Directory,Version=previous.Version,Scope=previous.Scope,Options=CopyOptions(options),Files=previous.Files.Select(f=>new PayloadFile{Path=f.Path,Length=f.Length,Sha256=f.Sha256}).ToList(),InstalledAt=previous.InstalledAt};
        var tx=new FileTransaction(directory,next.Scope,env);
        try{
            token.ThrowIfCancellationRequested();
            Report(progress,25,options.AddToPath?"Applying TORLARIA PATH integration...":"Removing previously owned TORLARIA PATH integration...");
            RegistryValueSnapshot? path=WindowsIntegration.ReadPath(env,next.Scope);
            if(options.AddToPath){
                next.OwnsPathEntry=previous.OwnsPathEntry&&WindowsIntegration.ContainsOwnedPath(path?.Text,directory);
                next.PathReusedTrailingSeparator=next.OwnsPathEntry&&previous.PathReusedTrailingSeparator;
                if(!WindowsIntegration.ContainsPath(path?.Text,directory)){
                    next.PathReusedTrailingSeparator=path?.Text?.EndsWith(';')==true;
                    tx.SetPath(path,WindowsIntegration.AddPath(path,directory));next.OwnsPathEntry=true;
                }
            }else if(previous.OwnsPathEntry&&WindowsIntegration.ContainsOwnedPath(path?.Text,directory)){
                tx.SetPath(path,WindowsIntegration.RemovePath(path,directory,previous.PathReusedTrailingSeparator));
            }
            token.ThrowIfCancellationRequested();
            Report(progress,55,"Applying selected TORLARIA shortcuts...");
            InstallShortcuts(tx,next,previous,token,preserveExistingOwned:true);
            token.ThrowIfCancellationRequested();
            Report(progress,80,"Saving TORLARIA options while preserving the installed application files...");
            string manifest=Path.Combine(tx.Stage,".torlaria-install.json");
            SafePaths.AtomicJson(manifest,next);
            if(next.Scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.GiveApplicationReadAccess(manifest);
            string? previousManifestHash=WindowsIntegration.ReadApp(env,next.Scope).Values.FirstOrDefault(value=>value.Name=="TORLARIAManifestSha256")?.Text;
            string finalManifest=SafePaths.Resolve(directory,".torlaria-install.json");
            tx.Replace(finalManifest,manifest,previousManifestHash);
            token.ThrowIfCancellationRequested();
            tx.MarkAppChange();
            env.Before("RegisterApp");
            // The registration must still exist; if it has disappeared, the change is rolled back
            // rather than a new registration being written.
            using(RegistryKey hive=env.OpenHive(next.Scope,RegistryView.Registry64))using(RegistryKey app=hive.OpenSubKey(env.RegistryKeyPath,true)??throw new InvalidDataException("TORLARIA's Installed Apps registration disappeared while modifying options."))
            {app.SetValue("TORLARIAManifestSha256",SafePaths.Hash(finalManifest));app.Flush();}
            token.ThrowIfCancellationRequested();
            try{tx.Commit();}catch(Exception cleanup)when(tx.Journal.Committed){Report(progress,99,"Options committed; temporary backup cleanup will be retried: "+cleanup.Message,ProgressLevel.Warning);}
            ApplyPowerShellSelection(next,previous,options,progress,"options updated successfully");
            Report(progress,100,"TORLARIA "+next.Version+" options updated successfully.",ProgressLevel.Success);
            return next;
        }catch(Exception original){
            if(tx.Journal.Committed)
                throw new InvalidOperationException("TORLARIA options were updated, but a final reporting operation failed. The committed changes cannot be rolled back.",original);
            try{Report(progress,null,"Restoring options after "+(original is OperationCanceledException?"cancellation":"an error")+"...",ProgressLevel.Warning);}catch(Exception){}
            try{tx.Rollback();}catch(Exception rollback){throw new AggregateException("Modify failed and restoration needs attention. Do not delete the transaction backups.",original,rollback);}
            throw;
        }
    }

    /// <summary>
    /// Runs on the thread pool with CancellationToken.None for the same reason as InstallAsync.
    /// </summary>
    public Task UninstallAsync(InstallationRecord installation,bool removeSettings,IProgress<InstallProgress>? progress,CancellationToken cancellationToken)
        => Task.Run(()=>UninstallCore(installation,removeSettings,progress,cancellationToken),CancellationToken.None);

    /// <summary>
    /// After locking and recovery, it re-reads the manifest, removes only content whose hash still
    /// matches the manifest, unregisters the app and deletes the manifest inside one transaction,
    /// and only then finalises profile cleanup and empty-folder removal.
    /// </summary>
    private void UninstallCore(InstallationRecord supplied, bool removeSettings, IProgress<InstallProgress>? progress, CancellationToken token)
    {
        CheckPlatform("win-x64"); env.CheckScope(supplied.Scope);
        string directory=SafePaths.InstallationDirectory(supplied.Directory);
        using IDisposable integrationLock=AcquireIntegrationLock(supplied.Scope);
        using IDisposable destinationLock=AcquireLock(directory);
        if(FileTransaction.Recover(directory,env,supplied.Scope))Report(progress,0,"Recovered an interrupted operation.",ProgressLevel.Warning);
        // The supplied record is re-verified from disk. Legacy installations have no manifest, so
        // they end here.
        InstallationRecord installation=ReadInstallation(directory)??throw new InvalidOperationException("No registered custom TORLARIA installation was found. Use the original Inno uninstaller for legacy installations.");
        if(installation.Scope!=supplied.Scope)throw new InvalidDataException("Uninstall scope differs from its registered installation.");
        // Refuses to delete files from a process running inside the folder; the uninstaller must
        // run from a temporary copy.
        if(SafePaths.Within(directory,Environment.ProcessPath??""))throw new InvalidOperationException("Run the uninstaller from its temporary copy before removing application files.");
        token.ThrowIfCancellationRequested();
        var tx=new FileTransaction(directory,installation.Scope,env);
        PowerShellIntegrationChange? userProfileCleanup=null;
        try{
            // Profile loaders are edited only when isolated or not elevated. BeginDisable prepares
            // the change, Commit finalises it after the transaction commits, and Dispose in
            // finally runs in every case.
            if(env.IsIsolated||!InstallationEnvironment.IsAdministrator()){
                Report(progress,0,"Removing this user's TORLARIA PowerShell profile loaders...");
                userProfileCleanup=PowerShellIntegration.BeginDisable(Path.Combine(directory,"PowerShell/TORLARIA.PowerShellIntegration.psm1"),false);
                foreach(string diagnostic in userProfileCleanup.Result.Diagnostics)Report(progress,null,diagnostic,ProgressLevel.Warning);
            }else Report(progress,null,"Elevated removal leaves profiles to the original unelevated setup process. When started directly elevated, run 'torlaria integration powershell disable' as the intended user before uninstalling. Guarded loaders skip missing modules; other accounts' profiles are not edited.",ProgressLevel.Warning);
            Report(progress,0,"Checking installed file ownership...");
            // step drives 0–65% progress; Math.Max keeps the division valid for an empty file
            // list.
            int step=0;
            foreach(PayloadFile file in installation.Files){
                token.ThrowIfCancellationRequested(); string path=SafePaths.Resolve(directory,file.Path);
                string status="Already absent: "+file.Path;
                if(SafePaths.HasHash(path,file.Sha256)){
                    // Running Windows can pin this file until this parent process exits. App state is
                    // still unregistered atomically below, then the temporary child removes its own
                    // launcher instead of blocking or weakening the mandatory uninstall transaction.
                    if(env.DeferredUninstallerPath!=null&&string.Equals(file.Path,"TORLARIAUninstall.exe",StringComparison.OrdinalIgnoreCase)&&SafePaths.Same(path,env.DeferredUninstallerPath))
                        status="Deferred original uninstaller launcher removal until it exits: "+file.Path;
                    else{tx.Replace(path,null,file.Sha256);status="Removed owned file: "+file.Path;}
                }
                else if(File.Exists(path))
                {status="Preserved modified file: "+file.Path;Report(progress,null,status,ProgressLevel.Warning);}
                // For example, the 3rd of 12 files reports 65*3/12 = 16%.
                Report(progress,(int)(65L*++step/Math.Max(1,installation.Files.Count)),status);
            }
            // Shortcuts follow the same rule as files: removed only when unchanged, otherwise kept
            // with a warning.
            foreach(OwnedShortcut shortcut in installation.Shortcuts){
                token.ThrowIfCancellationRequested();
                if(SafePaths.HasHash(shortcut.Path,shortcut.Sha256))tx.Replace(shortcut.Path,null,shortcut.Sha256);else if(File.Exists(shortcut.Path))Report(progress,null,"Preserved modified shortcut: "+shortcut.Path,ProgressLevel.Warning);
            }
            Report(progress,72,"Removing TORLARIA-owned PATH integration...");
            // A successful same-scope upgrade after losing PATH ownership keeps ownership false.
            // Never derive integration identity solely from today's user-controlled option.
            if(installation.OwnsPathEntry){
                RegistryValueSnapshot? path=WindowsIntegration.ReadPath(env,installation.Scope);
                // The entry is removed only if it is still in PATH, and the recorded
                // trailing-separator flag is passed so RemovePath can reverse the original
                // addition.
                if(WindowsIntegration.ContainsOwnedPath(path?.Text,directory))tx.SetPath(path,WindowsIntegration.RemovePath(path,directory,installation.PathReusedTrailingSeparator));
            }
            token.ThrowIfCancellationRequested();
            if(removeSettings)Report(progress,80,"MidiX preferences are preserved; TORLARIA has no removable application settings.");
            Report(progress,88,"Removing Installed Apps registration...");
            // The registered manifest hash is read before unregistering, because it becomes the
            // expected content for deleting the manifest below.
            string? appHash=WindowsIntegration.ReadApp(env,installation.Scope).Values.FirstOrDefault(v=>v.Name=="TORLARIAManifestSha256")?.Text;
            tx.MarkAppChange();
            env.Before("UnregisterApp");
            // Restoring an empty snapshot replaces the registration, and MarkAppChange above lets
            // rollback bring it back.
            WindowsIntegration.RestoreApp(env,installation.Scope,new RegistrySnapshot());
            tx.Replace(SafePaths.Resolve(directory,".torlaria-install.json"),null,appHash);
            token.ThrowIfCancellationRequested();
            try{tx.Commit();}catch(Exception cleanup)when(tx.Journal.Committed){Report(progress,null,"Uninstall committed; temporary backup cleanup will be retried: "+cleanup.Message,ProgressLevel.Warning);}
            // The journal/registration are already durable. Disable only this limited-user leg of
            // the integration now that the application files and machine entry have committed.
            userProfileCleanup?.Commit();
            // Directory cleanup runs after commit; IO or permission failures become warnings
            // because nothing remains to roll back.
            try{
                env.Before("CleanupDirectories");
                RemoveEmptyDirectories(directory);
                // The scope's Start Menu folder is deleted only when it is empty, so other entries
                // placed there survive.
                foreach(string candidate in new[]{env.StartMenu(installation.Scope)})if(Directory.Exists(candidate)&&!Directory.EnumerateFileSystemEntries(candidate).Any())Directory.Delete(candidate);
            }catch(Exception cleanup)when(cleanup is IOException||cleanup is UnauthorizedAccessException){
                Report(progress,99,"The uninstall is committed; an empty directory could not be removed: "+cleanup.Message,ProgressLevel.Warning);
            }
            Report(progress,100,"TORLARIA uninstalled. User-created and modified files have been preserved.",ProgressLevel.Success);
        }catch(Exception original){
            if(tx.Journal.Committed)throw new InvalidOperationException("TORLARIA was removed, but a final reporting operation failed. The committed uninstall cannot be rolled back.",original);
            try{Report(progress,null,"Restoring installation after uninstall could not complete...",ProgressLevel.Warning);}catch(Exception){}
            try{tx.Rollback();}catch(Exception rollback){throw new AggregateException("Uninstall failed and restoration needs attention. Original files remain in transaction backups.",original,rollback);}
            throw;
        }finally{
            // Rollback restores the user's old verified profile path. A successful commit returned
            // before this, so it has already stopped managed data and removed the user loader.
            userProfileCleanup?.Dispose();
        }
    }

    /// <summary>
    /// Requires 64-bit Windows at build 17763 or later and the win-x64 runtime identifier. ARM64
    /// hosts are accepted because they can run x64 code under emulation.
    /// </summary>
    private static void CheckPlatform(string rid)
    {
        if(!OperatingSystem.IsWindowsVersionAtLeast(10,0,17763,0)||!Environment.Is64BitOperatingSystem)throw new PlatformNotSupportedException("TORLARIA setup requires 64-bit Windows 10 (1809+) or Windows 11.");
        if(rid!="win-x64")throw new PlatformNotSupportedException("This repository provides a Windows x64 TORLARIA payload only. Native ARM64 builds are not available.");
        Architecture current=RuntimeInformation.OSArchitecture;
        if(current!=Architecture.X64&&current!=Architecture.Arm64)throw new PlatformNotSupportedException("This TORLARIA payload requires x64 Windows or compatible Windows x64 emulation.");
    }

    /// <summary>
    /// A payload must have a parseable version, valid file metadata containing both executables,
    /// and a TotalBytes equal to the sum of its file lengths.
    /// </summary>
    private static void ValidatePayload(PayloadManifest manifest)
    {
        if(!Version.TryParse(manifest.Version,out _))throw new InvalidDataException("The installer version metadata is invalid.");
        ValidateFiles(manifest.Files,true);
        if(manifest.TotalBytes!=manifest.Files.Sum(f=>f.Length))throw new InvalidDataException("The payload size differs from its manifest.");
    }

    /// <summary>
    /// Rules: 1 to 100000 entries; relative paths that are unique when case is ignored; lengths
    /// from 0 to 64 GiB; exactly 64 hex digits of SHA-256; and no path starting with the reserved
    /// ".torlaria-" prefix, which the manifest uses.
    /// </summary>
    private static void ValidateFiles(List<PayloadFile> files, bool requireExecutables)
    {
        if(files.Count==0||files.Count>100000)throw new InvalidDataException("The file ownership manifest has an invalid file count.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(PayloadFile file in files){
            SafePaths.Relative(file.Path);
            EmbeddedPayload.ValidateEncoding(file);
            // seen.Add runs first, so a duplicate path fails even when its other fields are valid.
            if(!seen.Add(file.Path)||file.Length<0||file.Length>64L*1024*1024*1024||file.Sha256.Length!=64||!file.Sha256.All(Uri.IsHexDigit)||file.Path.StartsWith(".torlaria-",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The payload contains duplicate, reserved, or malformed file metadata.");
        }
        if(requireExecutables&&!(seen.Contains("TORLARIA.exe")&&seen.Contains("TORLARIAUninstall.exe")))throw new InvalidDataException("The payload must contain TORLARIA.exe and TORLARIAUninstall.exe.");
    }

    /// <summary>
    /// A recorded shortcut must lie in a location the recorded options would generate. When Start
    /// Menu shortcuts are selected, one extra Start Menu file name is also accepted, and every
    /// shortcut hash must be 64 hex digits.
    /// </summary>
    private void ValidateShortcuts(InstallationRecord record)
    {
        HashSet<string> allowed=ShortcutPlan(record.Options).Select(s=>s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(record.Options.StartMenuShortcut)allowed.Add(Path.Combine(env.StartMenu(record.Scope),"MidiX.lnk"));
        foreach(OwnedShortcut shortcut in record.Shortcuts)if(!allowed.Contains(shortcut.Path)||shortcut.Sha256.Length!=64||!shortcut.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("An owned shortcut is outside the selected TORLARIA shortcut locations.");
    }
    /// <summary>
    /// Needs twice the payload size plus 32 MiB, leaving room for staged and installed copies. For
    /// example, a 100 MiB payload requires 232 MiB. checked throws OverflowException instead of
    /// wrapping.
    /// </summary>
    private static void CheckDisk(string directory, long bytes)
    {
        string root=Path.GetPathRoot(directory)!;
        DriveInfo drive=new(root);long required=checked(bytes*2+32L*1024*1024);
        if(drive.AvailableFreeSpace < required)throw new IOException($"Insufficient disk space. Setup needs at least {required/1024/1024:N0} MB free on {root}.");
    }

    /// <summary>
    /// Refuses folders occupying a file path and existing files not recorded in the previous
    /// manifest. Outside repair, it also refuses recorded files whose content changed. With legacy
    /// set, existing files are allowed.
    /// </summary>
    private static void CheckFileConflicts(string directory, List<PayloadFile> files, InstallationRecord? previous, bool legacy, bool repairExisting = false)
    {
        foreach(PayloadFile file in files){
            string path=SafePaths.Resolve(directory,file.Path);
            if(Directory.Exists(path))throw new IOException("A folder conflicts with an application file: "+path);
            if(File.Exists(path)&&!legacy){
                PayloadFile? old=previous?.Files.FirstOrDefault(f=>string.Equals(f.Path,file.Path,StringComparison.OrdinalIgnoreCase));
                // Non-repair setup remains conservative. The explicit repair path intentionally
                // overwrites the verified application file with its chosen packaged baseline.
                if(old==null||(!repairExisting&&!SafePaths.HasHash(path,old.Sha256)))throw new IOException("Setup will not overwrite an unrelated or modified file: "+path);
            }
        }
        string ownership=SafePaths.Resolve(directory,".torlaria-install.json");
        // A manifest with no matching registration is never overwritten by a fresh install.
        if(File.Exists(ownership)&&previous==null&&!legacy)throw new IOException("An unregistered TORLARIA ownership manifest already exists. Setup will preserve it.");
    }

    /// <summary>
    /// The NoReparse check on each planned shortcut path applies even in legacy mode. Unrecorded
    /// shortcuts are always refused; modified recorded ones are allowed only for repair or
    /// preserveExistingOwned.
    /// </summary>
    private void CheckShortcutConflicts(InstallOptions options, InstallationRecord? previous, bool legacy, bool preserveExistingOwned = false, bool repairExisting = false)
    {
        foreach(var item in ShortcutPlan(options)){
            SafePaths.NoReparse(item.Path);
            if(File.Exists(item.Path)&&!legacy){
                OwnedShortcut? old=previous?.Shortcuts.FirstOrDefault(s=>SafePaths.Same(s.Path,item.Path));
                // `Uninstall TORLARIA.lnk` is intentionally always repaired to its own launcher. Every
                // other unrecorded or modified shortcut remains the user's/previous owner's object.
                bool alwaysRepaired=string.Equals(Path.GetFileName(item.Path),"Uninstall TORLARIA.lnk",StringComparison.OrdinalIgnoreCase);
                if(!alwaysRepaired&&(old==null||(!preserveExistingOwned&&!repairExisting&&!SafePaths.HasHash(item.Path,old.Sha256))))throw new IOException("Setup will not overwrite an unrelated or modified shortcut: "+item.Path);
            }
        }
    }

    /// <summary>
    /// Produces up to three shortcuts: TORLARIA and its uninstaller in the scope's Start Menu, and
    /// TORLARIA on the scope's desktop. Target paths derive from options.Directory.
    /// </summary>
    private IEnumerable<(string Path,string Target,string Arguments,string Description)> ShortcutPlan(InstallOptions options)
    {
        string app=Path.Combine(options.Directory,"TORLARIA.exe");
        if(options.StartMenuShortcut){
            yield return (Path.Combine(env.StartMenu(options.Scope),"TORLARIA.lnk"),app,"","TORLARIA terminal");
            yield return (Path.Combine(env.StartMenu(options.Scope),"Uninstall TORLARIA.lnk"),Path.Combine(options.Directory,"TORLARIAUninstall.exe"),"","Uninstall TORLARIA");
        }
        if(options.DesktopShortcut)
            yield return (Path.Combine(env.Desktop(options.Scope),"TORLARIA.lnk"),app,"","TORLARIA terminal");
    }

    /// <summary>
    /// Each shortcut is created in the transaction's scratch folder, hashed, and moved into place
    /// through tx.Replace. The resulting path and hash are recorded on the new record, which later
    /// supplies the ownership list for uninstall.
    /// </summary>
    private void InstallShortcuts(FileTransaction tx,InstallationRecord record,InstallationRecord? previous,CancellationToken token,bool preserveExistingOwned=false,bool repairExisting=false)
    {
        foreach(var item in ShortcutPlan(record.Options)){
            token.ThrowIfCancellationRequested();
            OwnedShortcut? old=previous?.Shortcuts.FirstOrDefault(s=>SafePaths.Same(s.Path,item.Path));
            // In modify mode an owned shortcut that still exists is kept as-is, with its old
            // recorded hash, instead of being regenerated.
            if(preserveExistingOwned&&old!=null&&File.Exists(item.Path)){SafePaths.NoReparse(item.Path);record.Shortcuts.Add(new(){Path=old.Path,Sha256=old.Sha256});continue;}
            env.Before("CreateShortcut:"+item.Path);
            // Temp names use the current shortcut count (0.lnk, 1.lnk, …), so names stay unique
            // within one run.
            string temp=Path.Combine(tx.Root,"shortcuts",record.Shortcuts.Count+".lnk");
            WindowsIntegration.Shortcut(temp,item.Target,item.Arguments,item.Description,record.Directory);
            if(record.Scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.GiveApplicationReadAccess(temp);
            string? oldHash=old?.Sha256;
            bool alwaysRepaired=string.Equals(Path.GetFileName(item.Path),"Uninstall TORLARIA.lnk",StringComparison.OrdinalIgnoreCase);
            // Repair/normalize a customized shortcut of the same generated logical kind.
            if((repairExisting||alwaysRepaired)&&File.Exists(item.Path))oldHash=SafePaths.Hash(item.Path);
            string tempHash=SafePaths.Hash(temp);
            tx.Replace(item.Path,temp,oldHash);
            record.Shortcuts.Add(new(){Path=item.Path,Sha256=tempHash});
        }
        // Previously owned shortcuts that are no longer planned are removed only when still
        // unchanged.
        if(previous!=null)foreach(OwnedShortcut old in previous.Shortcuts.Where(s=>!record.Shortcuts.Any(n=>SafePaths.Same(n.Path,s.Path))))
            if(SafePaths.HasHash(old.Path,old.Sha256))tx.Replace(old.Path,null,old.Sha256);
    }
    /// <summary>
    /// Two passes are made. The first validates every archive entry's name, rejects duplicates and
    /// symbolic links, and matches the entry count to the manifest. The second streams each
    /// manifest file into the stage while hashing it, bounded by its declared length.
    /// </summary>
    private static async Task ExtractAsync(EmbeddedPayload payload,string stage,IProgress<InstallProgress>? progress,CancellationToken token)
    {
        using ZipArchive archive=payload.OpenArchive();
        Dictionary<string,ZipArchiveEntry> entries=new(StringComparer.OrdinalIgnoreCase);
        foreach(ZipArchiveEntry entry in archive.Entries){
            if(entry.FullName.EndsWith('/')){SafePaths.Relative(entry.FullName.TrimEnd('/'));continue;}
            SafePaths.Relative(entry.FullName);
            if(!entries.TryAdd(entry.FullName,entry))throw new InvalidDataException("The payload has duplicate archive entries.");
            const int modeSymbolicLink=0xA000;
            // The upper 16 bits of ExternalAttributes hold a Unix file mode, and 0xA000 in its
            // type bits marks a symbolic link.
            if(((entry.ExternalAttributes>>16)&0xF000)==modeSymbolicLink)throw new InvalidDataException("The payload contains a symbolic link.");
        }
        // Matching counts, plus the per-file lookup below and the duplicate check above, make
        // archive entries and manifest files correspond one to one.
        if(entries.Count!=payload.Manifest.Files.Count)throw new InvalidDataException("The payload archive and manifest contain different file counts.");
        byte[] buffer=new byte[1024*1024];
        long extracted=0;var lastUpdate=Stopwatch.StartNew();
        foreach(PayloadFile file in payload.Manifest.Files){
            token.ThrowIfCancellationRequested();
            if(!entries.TryGetValue(file.Path,out ZipArchiveEntry? entry))throw new InvalidDataException("Payload file name mismatch: "+file.Path);
            string destination=SafePaths.Resolve(stage,file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // CreateNew fails if the staged file already exists, so nothing left over in the stage
            // is reused.
            using(Stream input=payload.OpenFile(entry,file))using(FileStream output=new(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,buffer.Length,FileOptions.Asynchronous))
            using(IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256)){
                long fileBytes=0;int read;
                while((read=await input.ReadAsync(buffer,token).ConfigureAwait(false))>0){
                    // Expansion is capped during streaming, so an entry larger than declared stops
                    // before filling the disk.
                    fileBytes+=read;if(fileBytes>file.Length)throw new InvalidDataException("Payload expansion exceeds its declared size.");
                    hash.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),token).ConfigureAwait(false);extracted+=read;
                    // Progress updates at most every 120 ms and maps extracted bytes onto 2–60%.
                    // For example, half the total bytes reports 2+58/2 = 31.
                    if(lastUpdate.ElapsedMilliseconds>=120){Report(progress,2+(int)(58L*extracted/Math.Max(1,payload.Manifest.TotalBytes)),"Extracting "+file.Path);lastUpdate.Restart();}
                }
                await output.FlushAsync(token).ConfigureAwait(false);
                if(fileBytes!=file.Length||!string.Equals(Convert.ToHexString(hash.GetHashAndReset()),file.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Payload integrity verification failed: "+file.Path);
            }
        }
        Report(progress,60,"Offline payload extracted and SHA-256 verified.",ProgressLevel.Success);
    }

    /// <summary>
    /// Verifies the uninstaller path first: it must exist, lie inside the legacy folder, start with
    /// "unins" and end with ".exe". It then saves the legacy record as a JSON log under
    /// LocalApplicationData, runs the uninstaller silently, and confirms both a zero exit code and
    /// that the legacy registration is gone.
    /// </summary>
    private async Task MigrateLegacyAsync(InstallationRecord legacy, IProgress<InstallProgress>? progress, Action irreversibleBoundary)
    {
        string uninstaller=ExecutableFromCommand(legacy.LegacyUninstallCommand);SafePaths.NoReparse(uninstaller);
        if(!File.Exists(uninstaller)||!SafePaths.Within(legacy.Directory,uninstaller)||!Path.GetFileName(uninstaller).StartsWith("unins",StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetExtension(uninstaller),".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The original Inno uninstaller could not be verified. Remove the legacy installation through Windows Installed Apps, then run TORLARIA setup again.");
        env.Before("MigrateInno");
        string log=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TORLARIA","InstallerLogs");Directory.CreateDirectory(log);
        // The log name embeds a UTC timestamp in yyyyMMdd-HHmmss form, so successive migrations
        // keep separate logs.
        SafePaths.AtomicJson(Path.Combine(log,"inno-migration-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+".json"),legacy);
        ProcessStartInfo psi=new(uninstaller){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(uninstaller)};
        psi.ArgumentList.Add("/VERYSILENT");psi.ArgumentList.Add("/SUPPRESSMSGBOXES");psi.ArgumentList.Add("/NORESTART");
        // From here until verified completion, its removal is not reversible by this setup.
        // Do not let cancellation close the UI and return control to a still-running process.
        irreversibleBoundary();
        using Process process=Process.Start(psi)??throw new IOException("Could not start the original Inno uninstaller.");
        // Waiting ignores cancellation, so control never returns while the uninstaller may still
        // be removing files.
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        if(process.ExitCode!=0||DetectInstallations().Any(r=>r.IsLegacyInno&&SafePaths.Same(r.Directory,legacy.Directory)))
            throw new IOException("The original Inno uninstaller did not finish cleanly. Its registration has not been replaced. Review Installed Apps before retrying.");
        Report(progress,60,"Original Inno uninstaller completed; installing custom TORLARIA replacement.",ProgressLevel.Success);
    }

    private static string ExecutableFromCommand(string command)
    {
        command=command.Trim();
        if(command.StartsWith('"')){int end=command.IndexOf('"',1);return end>1?command[1..end]:"";}
        int exe=command.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);return exe<0?"":command[..(exe+4)];
    }
    /// <summary>
    /// The stored copy never requests migration again, and it records PowerShell integration as on
    /// when it was either selected or being repaired.
    /// </summary>
    private static InstallOptions CopyOptions(InstallOptions options)=>new(){Directory=options.Directory,Scope=options.Scope,AddToPath=options.AddToPath,StartMenuShortcut=options.StartMenuShortcut,DesktopShortcut=options.DesktopShortcut,MigrateInno=false,PowerShellIntegration=options.PowerShellIntegration||options.RepairPowerShellIntegration};
    /// <summary>
    /// The lock file sits in the destination's parent folder and is named from the first 24 hex
    /// digits of the SHA-256 of the upper-cased path, so differently cased paths share one lock.
    /// FileShare.None makes a second opener fail with IOException, and DeleteOnClose removes the
    /// file when disposed.
    /// </summary>
    private static IDisposable AcquireLock(string directory)
    {
        string path=Path.Combine(Path.GetDirectoryName(directory)!,".TORLARIA-operation-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(directory.ToUpperInvariant()))).Substring(0,24));
        SafePaths.NoReparse(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose);}
        catch(IOException ex){throw new IOException("Another TORLARIA operation is already running, or setup cannot lock the destination folder.",ex);}
    }

    /// <summary>
    /// One lock per scope serialises changes to shared Windows integration even when two operations
    /// target different folders. It is always taken before the folder lock.
    /// </summary>
    private IDisposable AcquireIntegrationLock(InstallScope scope)
    {
        // The Installed Apps registration, machine PATH and shared shortcuts are one native Windows
        // registration across different destination folders. Machine-wide locks live in protected
        // ProgramData.
        string root=env.IsIsolated?Path.Combine(env.IsolatedRoot,"Locks"):Path.Combine(Environment.GetFolderPath(scope==InstallScope.Machine?Environment.SpecialFolder.CommonApplicationData:Environment.SpecialFolder.LocalApplicationData),"TORLARIA","InstallerLocks");
        SafePaths.NoReparse(root);
        if(scope==InstallScope.Machine&&!env.IsIsolated)MachineSecurity.CreateProtectedDirectory(root);
        else Directory.CreateDirectory(root);
        try{return new FileStream(Path.Combine(root,"integration-"+scope+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose);}
        catch(IOException ex){throw new IOException("Another TORLARIA setup operation is updating Windows integration for this installation scope.",ex);}
    }
    /// <summary>
    /// Deletes empty folders depth-first without entering reparse-point children, so links are not
    /// followed. Delete errors are ignored and the folder is left in place.
    /// </summary>
    private static void RemoveEmptyDirectories(string directory)
    {
        if(!Directory.Exists(directory))return;
        foreach(string child in Directory.EnumerateDirectories(directory))if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)RemoveEmptyDirectories(child);
        if(!Directory.EnumerateFileSystemEntries(directory).Any())try{Directory.Delete(directory);}catch{}
    }

    /// <summary>
    /// Does nothing unless integration is being repaired, was explicitly chosen, or is wanted while
    /// the previous installation did not have it. For example, a fresh install with integration on
    /// enables it, while an upgrade inheriting the same choice leaves profiles alone. Errors become
    /// warnings naming the completed operation.
    /// </summary>
    private void ApplyPowerShellSelection(InstallationRecord record,InstallationRecord? previous,InstallOptions options,IProgress<InstallProgress>? progress,string completion="installed successfully")
    {
        bool desired=options.PowerShellIntegration||options.RepairPowerShellIntegration;
        if(!options.RepairPowerShellIntegration&&!options.PowerShellIntegrationSpecified&&!(desired&&previous?.Options.PowerShellIntegration!=true))return;
        try{
            string shim=Path.Combine(record.Directory,"PowerShell/TORLARIA.PowerShellIntegration.psm1");
            var result=desired?PowerShellIntegration.Enable(shim,false):PowerShellIntegration.Disable(shim,false);
            foreach(string diagnostic in result.Diagnostics)Report(progress,null,diagnostic,ProgressLevel.Warning);
            Report(progress,99,desired?"TORLARIA PowerShell Integration enabled for this user. Profiles, execution policy and -NoProfile determine startup loading.":"TORLARIA PowerShell Integration disabled for this user.");
        }catch(Exception ex){Report(progress,99,"TORLARIA "+completion+"; optional PowerShell integration needs attention: "+ex.Message,ProgressLevel.Warning);}
    }

    /// <summary>
    /// A null progress sink is ignored, and a null percent reports a message without moving the
    /// progress value.
    /// </summary>
    private static void Report(IProgress<InstallProgress>? progress,int? percent,string message,ProgressLevel level=ProgressLevel.Info)=>progress?.Report(new(percent,message,level));
}
