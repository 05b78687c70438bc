/*
 * Tests SafePaths. Resolve must refuse any relative path that escapes the root, is rooted, or has
 * ambiguous segments. The comparison helpers work on normalized full paths, and a symbolic link
 * inside the root is refused.
 */
using Xunit;

namespace TORLARIA.Installation.Tests;

public sealed class SafePathsTests
{
    /// <summary>
    /// A static root is created and deleted only inside the one test that needs it on disk.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "torlaria-paths-" + Guid.NewGuid().ToString("N"));

    [Theory]
    [InlineData("../escape.exe")]
    [InlineData("lib/../../escape.exe")]
    [InlineData("/etc/passwd")]
    [InlineData("\\\\server\\share\\x")]
    [InlineData("C:\\Windows\\x.dll")]
    [InlineData("lib//x")]
    [InlineData("lib/./x")]
    [InlineData("trailing. ")]
    [InlineData("")]
    public void Resolve_refuses_escaping_rooted_and_ambiguous_paths(string relative)
    {
        Assert.Throws<InvalidDataException>(() => SafePaths.Resolve(Root, relative));
    }

    [Fact]
    public void Paths_are_compared_by_their_full_form_and_links_are_refused()
    {
        Assert.Equal(Path.Combine(Root, "lib", "x.dll"), SafePaths.Resolve(Root, "lib/x.dll"));
        Assert.True(SafePaths.Same(Root + Path.DirectorySeparatorChar, Root.ToUpperInvariant()));
        // Within is strict: the root itself, a sibling that shares the root's text as a prefix,
        // and an empty path all count as outside.
        Assert.False(SafePaths.Within(Root, Root));
        Assert.False(SafePaths.Within(Root, Root + "-other" + Path.DirectorySeparatorChar + "x"));
        Assert.False(SafePaths.Within(Root, ""));

        Directory.CreateDirectory(Root);
        try
        {
            Directory.CreateSymbolicLink(Path.Combine(Root, "link"), Path.GetTempPath());
            Assert.Throws<IOException>(() => SafePaths.Resolve(Root, "link/x.dll"));
            // A volume root is refused as an installation directory.
            Assert.Throws<ArgumentException>(() => SafePaths.InstallationDirectory(Path.GetPathRoot(Root)!));
        }
        finally { Directory.Delete(Root, true); }
    }
}
