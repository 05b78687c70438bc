/*
 * Tests WindowsIntegration's PATH helpers, the registry snapshot round trip for the app key, and
 * the bytes of generated shortcuts. The PATH test adds the install directory and removes it again,
 * expecting the original text back. The registry test restores a snapshot with several value
 * kinds, then an empty one that removes the key. The shortcut test writes the same link twice and
 * inspects its layout.
 */
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace TORLARIA.Installation.Tests;

public sealed class WindowsIntegrationTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "torlaria-wi-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void PathEntriesAreAddedAndRemovedExactly()
    {
        string directory = Path.Combine(root, "TORLARIA");
        // The cases are a list without a trailing separator, one with it, and a missing value. A
        // missing value becomes an ExpandString holding only the directory. An existing value
        // keeps its kind and ends up with exactly one separator before the directory.
        foreach (string? text in new[] { "A;B", "A;B;", null })
        {
            var added = WindowsIntegration.AddPath(text == null ? null : new() { Name = "Path", Text = text, Kind = RegistryValueKind.String }, directory);
            Assert.Equal(text == null ? directory : "A;B;" + directory, added.Text);
            Assert.Equal(text == null ? RegistryValueKind.ExpandString : RegistryValueKind.String, added.Kind);
            // The flag says whether the original ended with ';', so removal restores it exactly.
            // For the value created by AddPath, removal leaves no text.
            Assert.Equal(text, WindowsIntegration.RemovePath(added, directory, text?.EndsWith(';') == true)?.Text);
        }
        // The directory is upper-cased and given a trailing separator. ContainsPath still matches
        // it, but ContainsOwnedPath only matches the upper-cased form without the separator.
        string path = "A;" + directory.ToUpperInvariant() + Path.DirectorySeparatorChar;
        Assert.True(WindowsIntegration.ContainsPath(path, directory));
        Assert.False(WindowsIntegration.ContainsOwnedPath(path, directory));
        Assert.True(WindowsIntegration.ContainsOwnedPath("A;" + directory.ToUpperInvariant(), directory));
        // An unexpanded variable, an empty entry and a relative entry never match the directory.
        Assert.False(WindowsIntegration.ContainsPath("%X%;;relative", directory));
    }

    [Fact]
    public void AppEntryIsRestoredWithItsKindsOrDeleted()
    {
        var env = InstallationEnvironment.CreateIsolated(root);
        // One value per kind: a negative DWORD, a QWORD above the 32-bit range, a NUL-separated
        // multi-string and hex binary text. Restore and read must therefore convert each kind both
        // ways.
        var snapshot = new RegistrySnapshot { Values =
        [
            new() { Name = "S", Text = "text", Kind = RegistryValueKind.String },
            new() { Name = "E", Text = "%TEMP%\\x", Kind = RegistryValueKind.ExpandString },
            new() { Name = "D", Text = "-1", Kind = RegistryValueKind.DWord },
            new() { Name = "Q", Text = "5000000000", Kind = RegistryValueKind.QWord },
            new() { Name = "M", Text = "a\0b", Kind = RegistryValueKind.MultiString },
            new() { Name = "B", Text = "00FF", Kind = RegistryValueKind.Binary },
        ] };
        WindowsIntegration.RestoreApp(env, InstallScope.CurrentUser, snapshot);
        var read = WindowsIntegration.ReadApp(env, InstallScope.CurrentUser).Values.OrderBy(v => v.Name).Select(v => (v.Name, v.Text, v.Kind));
        Assert.Equal(snapshot.Values.OrderBy(v => v.Name).Select(v => (v.Name, v.Text, v.Kind)), read);

        // Restoring an empty snapshot deletes the values and the key itself.
        WindowsIntegration.RestoreApp(env, InstallScope.CurrentUser, new RegistrySnapshot());
        Assert.Empty(WindowsIntegration.ReadApp(env, InstallScope.CurrentUser).Values);
        using var hive = env.OpenHive(InstallScope.CurrentUser);
        Assert.Null(hive.OpenSubKey(env.RegistryKeyPath));
    }

    [Fact]
    public void ShortcutIsADeterministicShellLink()
    {
        string first = Path.Combine(root, "a", "TORLARIA.lnk"), second = Path.Combine(root, "b", "TORLARIA.lnk");
        string target = Path.Combine(root, "TORLARIA", "TORLARIA.exe");
        WindowsIntegration.Shortcut(first, target, "", "TORLARIA terminal", Path.GetDirectoryName(target)!);
        WindowsIntegration.Shortcut(second, target, "", "TORLARIA terminal", Path.GetDirectoryName(target)!);
        byte[] bytes = File.ReadAllBytes(first);
        // Identical inputs at two locations give identical bytes, so nothing location- or
        // time-dependent is written.
        Assert.Equal(bytes, File.ReadAllBytes(second));
        // The header starts with its own size, 0x4C (76 bytes), followed by the shell link class
        // identifier.
        Assert.Equal(0x4C, BitConverter.ToInt32(bytes, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(bytes.AsSpan(4, 16)));
        // The link flags must equal this exact set, so adding or dropping an optional section
        // changes the value.
        Assert.Equal(0x02 | 0x04 | 0x10 | 0x80, BitConverter.ToInt32(bytes, 20));
        // The target is stored as NUL-terminated ANSI text and the description as UTF-16, both
        // after the 76-byte header.
        Assert.True(bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes(target + "\0")) > 76);
        Assert.True(bytes.AsSpan().IndexOf(Encoding.Unicode.GetBytes("TORLARIA terminal")) > 76);
        Assert.Equal(0, BitConverter.ToInt32(bytes, bytes.Length - 4));
    }
}
