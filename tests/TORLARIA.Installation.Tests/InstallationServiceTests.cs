/*
 * Runs each InstallationService operation end to end against an isolated environment under a fresh
 * temp root. Payloads are built here as zip files with manifests whose hashes match their text.
 * Each test gets its own root, environment, service and current-user target directory, and Dispose
 * deletes the whole root. Helpers read back what the service wrote: app registration values, the
 * PATH value, Start Menu shortcuts, and a snapshot of files and registration used to check that a
 * failed operation restores everything.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TORLARIA.Installation.Tests;

/// <summary>Each service operation, end to end, in an isolated environment with a payload built here.</summary>
public sealed class InstallationServiceTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "torlaria-tests-" + Guid.NewGuid().ToString("N"));
    private readonly InstallationEnvironment env;
    private readonly InstallationService service;
    private readonly string directory;

    public InstallationServiceTests()
    {
        env = InstallationEnvironment.CreateIsolated(root);
        service = new InstallationService(env);
        directory = Path.Combine(root, "Programs", "TORLARIA");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Builds a three-file payload whose contents embed the version. The manifest records the
    /// length and SHA-256 of the untampered text, so naming tamperedPath writes that entry
    /// uppercased and its hash disagrees. Example: Payload("1.0.0", "lib/data.txt") stores "DATA
    /// 1.0.0" while the manifest hashes "data 1.0.0". Length uses string length, which equals the
    /// UTF-8 byte count for this ASCII text.
    /// </summary>
    internal EmbeddedPayload Payload(string version, string tamperedPath = "")
    {
        var files = new Dictionary<string, string> { ["TORLARIA.exe"] = "app " + version, ["TORLARIAUninstall.exe"] = "uninstaller " + version, ["lib/data.txt"] = "data " + version };
        var zip = Path.Combine(root, Guid.NewGuid() + ".zip");
        Directory.CreateDirectory(root);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (path, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(path).Open()))
                    writer.Write(path == tamperedPath ? text.ToUpperInvariant() : text);
        var manifest = new PayloadManifest { Version = version, RuntimeIdentifier = "win-x64" };
        foreach (var (path, text) in files)
            manifest.Files.Add(new PayloadFile { Path = path, Length = text.Length, Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))) });
        manifest.TotalBytes = manifest.Files.Sum(f => f.Length);
        // The stream factory opens the zip afresh on each call.
        return new EmbeddedPayload(manifest, () => File.OpenRead(zip));
    }

    /// <summary>
    /// Every helper targets current-user scope in the same directory, so successive installs in one
    /// test act on one installation.
    /// </summary>
    private InstallOptions Options(bool repair = false) => new() { Directory = directory, Scope = InstallScope.CurrentUser, RepairExisting = repair };

    private Task<InstallationRecord> Install(string version, InstallOptions? options = null) => service.InstallAsync(Payload(version), options ?? Options(), null, CancellationToken.None);

    /// <summary>
    /// Yields an empty string when the named value is missing, so assertions compare text rather
    /// than null.
    /// </summary>
    private string App(string name) => WindowsIntegration.ReadApp(env, InstallScope.CurrentUser).Values.FirstOrDefault(v => v.Name == name)?.Text ?? "";

    private string? PathValue => WindowsIntegration.ReadPath(env, InstallScope.CurrentUser)?.Text;

    private string StartMenu(string name) => Path.Combine(env.StartMenu(InstallScope.CurrentUser), name);

    /// <summary>
    /// Snapshot of the state after install. It lists every file under root except the payload zips,
    /// sorted, each with its hash, then the PATH value (empty when absent), then each app value as
    /// name=text. Equal snapshots mean files, PATH and registration all match.
    /// </summary>
    private string[] State() => [.. Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".zip")).Order().Select(f => f + "=" + SafePaths.Hash(f)), PathValue ?? "", .. WindowsIntegration.ReadApp(env, InstallScope.CurrentUser).Values.Select(v => v.Name + "=" + v.Text)];

    [Fact]
    public async Task Install_places_verified_files_integration_and_one_detected_record()
    {
        var record = await Install("1.0.0");

        // Every recorded file must exist in the directory with its recorded hash, and the
        // registration must hold the hash of the install manifest.
        foreach (var file in record.Files)
            Assert.True(SafePaths.HasHash(Path.Combine(directory, file.Path), file.Sha256));
        Assert.Equal(SafePaths.Hash(Path.Combine(directory, ".torlaria-install.json")), App("TORLARIAManifestSha256"));
        Assert.Equal(directory, App("InstallLocation"));
        Assert.Equal("1.0.0", App("DisplayVersion"));
        Assert.Contains("TORLARIAUninstall.exe", App("UninstallString"));
        Assert.Equal(directory, PathValue);
        Assert.True(File.Exists(StartMenu("TORLARIA.lnk")) && File.Exists(StartMenu("Uninstall TORLARIA.lnk")));
        // Detection must find exactly one current-user installation that needs no recovery, with
        // both shortcuts recorded.
        var detected = Assert.Single(service.DetectInstallations());
        Assert.Equal(("1.0.0", InstallScope.CurrentUser, false), (detected.Version, detected.Scope, detected.RequiresRecovery));
        Assert.Equal(2, detected.Shortcuts.Count);
    }

    [Fact]
    public async Task Repair_restores_a_modified_file_that_an_upgrade_refuses_to_overwrite()
    {
        await Install("1.0.0");
        var modified = Path.Combine(directory, "lib", "data.txt");
        File.WriteAllText(modified, "changed by the user");

        // Upgrading over a user-modified owned file fails with IOException and keeps the edit;
        // only RepairExisting lets the 1.1.0 content replace it.
        await Assert.ThrowsAsync<IOException>(() => Install("1.1.0"));
        Assert.Equal("changed by the user", File.ReadAllText(modified));
        var record = await Install("1.1.0", Options(repair: true));

        Assert.Equal("data 1.1.0", File.ReadAllText(modified));
        Assert.Equal("1.1.0", Assert.Single(service.DetectInstallations()).Version);
        Assert.Equal("1.1.0", record.Version);
    }

    [Fact]
    public async Task Modify_changes_path_and_shortcuts_but_not_application_files()
    {
        var installed = await Install("1.0.0");
        // Hashes every installed file except the JSON manifest before modifying, so the test can
        // prove Modify rewrites no application file.
        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".json")).ToDictionary(f => f, SafePaths.Hash);
        var options = Options();
        options.AddToPath = false;
        options.DesktopShortcut = true;

        await service.ModifyAsync(installed, options, null, CancellationToken.None);

        // Turning AddToPath off removes the PATH value, and the detected record no longer claims
        // the entry.
        Assert.Null(PathValue);
        Assert.True(File.Exists(Path.Combine(env.Desktop(InstallScope.CurrentUser), "TORLARIA.lnk")));
        Assert.All(files, f => Assert.Equal(f.Value, SafePaths.Hash(f.Key)));
        var detected = Assert.Single(service.DetectInstallations());
        Assert.False(detected.Options.AddToPath || detected.OwnsPathEntry);
        Assert.True(detected.Options.DesktopShortcut);
    }

    [Fact]
    public async Task Uninstall_removes_owned_items_and_keeps_user_and_modified_files()
    {
        var installed = await Install("1.0.0");
        // A file the installer never wrote and an owned file changed after install must both
        // survive uninstall, so only these two names remain.
        File.WriteAllText(Path.Combine(directory, "notes.txt"), "mine");
        File.WriteAllText(Path.Combine(directory, "lib", "data.txt"), "changed");

        await service.UninstallAsync(installed, false, null, CancellationToken.None);

        Assert.Equal(["data.txt", "notes.txt"], Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(StartMenu("TORLARIA.lnk")) || File.Exists(StartMenu("Uninstall TORLARIA.lnk")));
        Assert.Null(PathValue);
        Assert.Empty(WindowsIntegration.ReadApp(env, InstallScope.CurrentUser).Values);
        Assert.Empty(service.DetectInstallations());
    }

    [Fact]
    public async Task A_failed_operation_rolls_back_and_an_unfinished_one_is_recovered_next_time()
    {
        await Install("1.0.0");
        var before = State();
        // The hook throws just before the RegisterApp step, so the 1.1.0 upgrade fails partway and
        // its rollback can be compared with the snapshot.
        env.BeforeOperation = operation => { if (operation == "RegisterApp") throw new IOException("injected"); };

        await Assert.ThrowsAsync<IOException>(() => Install("1.1.0"));
        Assert.Equal(before, State());

        env.BeforeOperation = null;
        var manifest = Path.Combine(directory, ".torlaria-install.json");
        // A FileTransaction that replaces the manifest with null and gets no further call
        // simulates an interrupted operation. Detection is expected to flag it for recovery with
        // the previous options available.
        new FileTransaction(directory, InstallScope.CurrentUser, env).Replace(manifest, null, SafePaths.Hash(manifest));
        var interrupted = Assert.Single(service.DetectInstallations());
        Assert.True(interrupted.RequiresRecovery && interrupted.RecoveryHasPreviousOptions);

        // A plain install afterwards recovers and completes, leaving one 1.1.0 record and the PATH
        // entry in place.
        await Install("1.1.0");
        Assert.Equal("1.1.0", Assert.Single(service.DetectInstallations()).Version);
        Assert.Equal(directory, PathValue);
    }

    [Fact]
    public async Task Install_refuses_a_tampered_payload_a_downgrade_and_an_unmigrated_inno_installation()
    {
        // The tampered entry's hash mismatch raises InvalidDataException, and afterwards no entry
        // is left in the directory and nothing is detected.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(Payload("1.0.0", "lib/data.txt"), Options(), null, CancellationToken.None));
        Assert.False(Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any());
        Assert.Empty(service.DetectInstallations());

        await Install("2.0.0");
        // Installing an older version over 2.0.0 is refused and leaves 2.0.0 detected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install("1.0.0"));
        Assert.Equal("2.0.0", Assert.Single(service.DetectInstallations()).Version);

        // A second isolated environment holds only a hand-written machine-scope uninstall key of
        // the _is1 form, whose directory has no files, which detection must report as a legacy
        // Inno installation.
        var legacyEnv = InstallationEnvironment.CreateIsolated(Path.Combine(root, "legacy"));
        var legacyService = new InstallationService(legacyEnv);
        var legacyDirectory = Path.Combine(root, "InnoTORLARIA");
        using (var hive = legacyEnv.OpenHive(InstallScope.Machine))
        using (var key = hive.CreateSubKey(legacyEnv.RegistryRoot + @"\{7249B764-C4EB-4B22-9AE8-4BD9AC11B7DD}_is1"))
        {
            key.SetValue("InstallLocation", legacyDirectory);
            key.SetValue("UninstallString", "\"" + Path.Combine(legacyDirectory, "unins000.exe") + "\"");
            key.SetValue("DisplayVersion", "0.9.0");
            key.SetValue("TORLARIAScope", nameof(InstallScope.Machine));
        }
        var legacy = Assert.Single(legacyService.DetectInstallations());
        Assert.True(legacy.IsLegacyInno);
        Assert.Equal((legacyDirectory, InstallScope.Machine), (legacy.Directory, legacy.Scope));
        var options = new InstallOptions { Directory = legacyDirectory, Scope = InstallScope.Machine };
        // Without MigrateInno the install is refused with a message naming Inno Setup. With it,
        // the install is still refused because the legacy installation could not be verified, and
        // the legacy record remains.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => legacyService.InstallAsync(Payload("2.0.0"), options, null, CancellationToken.None));
        Assert.Contains("Inno Setup", refused.Message);
        options.MigrateInno = true;
        refused = await Assert.ThrowsAsync<InvalidOperationException>(() => legacyService.InstallAsync(Payload("2.0.0"), options, null, CancellationToken.None));
        Assert.Contains("could not be verified", refused.Message);
        Assert.True(Assert.Single(legacyService.DetectInstallations()).IsLegacyInno);
    }
}
