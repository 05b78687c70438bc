/*
 * Tests the PowerShell profile loader through InstallationService against an isolated temporary
 * root. The profile resolver is replaced so both editions point at profile files under that root.
 * Each test builds a fresh service from the shared environment, then checks the profile bytes on
 * disk and the per-edition status. The tests cover enabling and disabling, undoing a begun
 * disable, replacing a loader for an older module path, reporting an edition whose profile cannot
 * be found, and byte-order marks. One test also covers removing the current user's settings with
 * commit or restore.
 */
using System.Text;
using TORLARIA.Installation;
using TORLARIA.Runtime;
using Xunit;

namespace TORLARIA.Installation.Tests;

public sealed class PowerShellIntegrationTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps runs from sharing a directory. Dispose deletes the whole
    /// tree afterwards.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "torlaria-ps-" + Guid.NewGuid().ToString("N"));
    private readonly InstallationEnvironment env;
    private readonly string module, windowsProfile, coreProfile;

    public PowerShellIntegrationTests()
    {
        env = InstallationEnvironment.CreateIsolated(root);
        // The apostrophe in the directory name is deliberate: the first test expects it doubled
        // inside a single-quoted PowerShell string.
        module = Path.Combine(root, "O'Brien", "PowerShell", "TORLARIA.PowerShellIntegration.psm1");
        windowsProfile = Path.Combine(root, "Documents", "WindowsPowerShell", "Microsoft.PowerShell_profile.ps1");
        coreProfile = Path.Combine(root, "Documents", "PowerShell", "Microsoft.PowerShell_profile.ps1");
        // Profile discovery is replaced so the tests never touch the real user's profiles. A later
        // test swaps in a null path for an edition whose profile cannot be found.
        env.PowerShellProfileResolver = () => [new("Windows PowerShell", windowsProfile), new("PowerShell 7", coreProfile)];
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void EnableStatusDisableAndRollBackADisable()
    {
        var service = new InstallationService(env).PowerShellIntegration;
        // The original starts with a UTF-8 BOM, uses LF line endings and holds a non-ASCII
        // character. The byte-for-byte comparison after Disable therefore proves none of these
        // were rewritten.
        byte[] original = [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes("using namespace System.Text\nSet-Alias ll Get-ChildItem # café")];
        Directory.CreateDirectory(Path.GetDirectoryName(windowsProfile)!);
        File.WriteAllBytes(windowsProfile, original);

        var enabled = service.Enable(module, false);
        Assert.True(enabled.Changed);
        Assert.Single(enabled.Diagnostics); // the module does not exist yet
        Assert.All(service.Status(module).Editions, edition => Assert.True(edition.Enabled));
        string text = File.ReadAllText(windowsProfile);
        Assert.StartsWith("using namespace System.Text\nSet-Alias", text);
        // Backslashes are turned into forward slashes so one expected string fits either
        // separator. The doubled apostrophe shows the path is escaped for a single-quoted literal.
        Assert.Contains("Test-Path -LiteralPath '" + root + "/O''Brien/", text.Replace('\\', '/'));
        // A second Enable with the same module path must report no change.
        Assert.False(service.Enable(module, false).Changed);

        var disabled = service.Disable(module, false);
        Assert.True(disabled.Changed);
        Assert.Equal(original, File.ReadAllBytes(windowsProfile));
        // The PowerShell 7 profile did not exist before Enable. After Disable it holds only the
        // UTF-8 preamble rather than being deleted.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(coreProfile));
        Assert.All(disabled.Status.Editions, edition => Assert.False(edition.Enabled));

        service.Enable(module, false);
        byte[] withLoader = File.ReadAllBytes(windowsProfile);
        // Disposing a begun disable without calling Commit puts back the bytes it replaced. So
        // after the block the loader and the enabled status return.
        using (var change = service.BeginDisable(module, false))
        {
            Assert.True(change.Result.Changed);
            Assert.Equal(original, File.ReadAllBytes(windowsProfile));
        }
        Assert.Equal(withLoader, File.ReadAllBytes(windowsProfile));
        Assert.All(service.Status(module).Editions, edition => Assert.True(edition.Enabled));
    }

    [Fact]
    public void AStaleLoaderIsReplacedAndAnUnlocatedProfileIsReported()
    {
        var service = new InstallationService(env).PowerShellIntegration;
        string stale = Path.Combine(root, "Old", "TORLARIA.PowerShellIntegration.psm1");
        service.Enable(stale, false);
        // After enabling with the old module path, the resolver is swapped so the PowerShell 7
        // profile cannot be located.
        env.PowerShellProfileResolver = () => [new("Windows PowerShell", windowsProfile), new("PowerShell 7", null)];

        var result = service.Enable(module, false);
        string text = File.ReadAllText(windowsProfile);
        // Splitting on the block marker yields two pieces only when the marker occurs exactly
        // once. So the stale loader was replaced, not joined by a second block.
        Assert.Equal(2, text.Split("TORLARIA PowerShell Integration >>>").Length);
        Assert.DoesNotContain("Old", text);
        Assert.Contains(result.Diagnostics, d => d.Contains("PowerShell 7"));
        // Only Windows PowerShell is enabled. The unlocated edition reports false and a null
        // profile path.
        Assert.Equal(new[] { true, false }, result.Status.Editions.Select(edition => edition.Enabled));
        Assert.Null(result.Status.Editions[1].ProfilePath);
    }

    [Fact]
    public void AnExistingProfileWithoutAByteOrderMarkGetsOneForANonAsciiModulePath()
    {
        var service = new InstallationService(env).PowerShellIntegration;
        string nonAsciiModule = Path.Combine(root, "Müller", "TORLARIA.PowerShellIntegration.psm1");
        Directory.CreateDirectory(Path.GetDirectoryName(windowsProfile)!);
        // An existing empty profile has no BOM. Enable must add one when it writes a path with a
        // non-ASCII character.
        File.WriteAllBytes(windowsProfile, []);

        service.Enable(nonAsciiModule, false);

        // Only the first three bytes are compared, the length of the UTF-8 preamble.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(windowsProfile)[..3]);
        Assert.Contains("Müller", File.ReadAllText(windowsProfile));
    }

    [Fact]
    public void RemoveCurrentUserSettingsCommitsOrRestores()
    {
        var service = new InstallationService(env);
        string[] files = [Path.Combine(env.SettingsRoot, "MidiX", "audio-settings.json"), Path.Combine(env.SettingsRoot, "midix-gpu.json")];
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "{}");
        }

        // Disposing without Commit restores both files with their contents. After Commit the whole
        // settings root is gone, not just the two files.
        using (service.BeginRemoveCurrentUserSettings())
        {
            Assert.All(files, file => Assert.False(File.Exists(file)));
        }
        Assert.All(files, file => Assert.Equal("{}", File.ReadAllText(file)));

        using (var removal = service.BeginRemoveCurrentUserSettings())
        {
            removal.Commit();
        }
        Assert.False(Directory.Exists(env.SettingsRoot));
    }
}
