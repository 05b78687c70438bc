/*
 * Tests SetupArguments.Parse, the command-line reader for both the installer and the uninstaller,
 * chosen by the boolean flag. It covers both option spellings with inline values, conflicting
 * options, options that belong only to the other program, and per-option value rules.
 * ToCommandLine is tested by parsing, writing back and parsing again, comparing every choice
 * through one joined string.
 */
using TORLARIA.Setup.UI.Services;
using Xunit;

namespace TORLARIA.Installation.Tests;

public sealed class SetupArgumentsTests
{
    [Fact]
    public void SlashAndDoubleHyphenOptionsWithInlineValuesAreTheSame()
    {
        // Slash and double-hyphen spellings are mixed, with quoted and unquoted inline values. The
        // quotes around the /DIR value are removed. The start menu shortcut stays on because no
        // option here turns it off.
        var parsed = SetupArguments.Parse(["--per-user", "/DIR=\"C:\\Apps\\TORLARIA\"", "--log=C:\\Logs\\setup.jsonl", "--no-path", "/desktop", "--silent"], false);

        Assert.Equal(InstallScope.CurrentUser, parsed.Scope);
        Assert.True(parsed.ScopeSpecified);
        Assert.Equal(@"C:\Apps\TORLARIA", parsed.Directory);
        Assert.Equal(@"C:\Logs\setup.jsonl", parsed.LogPath);
        Assert.False(parsed.AddToPath);
        Assert.True(parsed.DesktopShortcut);
        Assert.True(parsed.StartMenuShortcut);
        Assert.True(parsed.Silent);
        Assert.Equal(SetupAction.Install, parsed.Action);
    }

    [Theory]
    [InlineData(false, "/all-users /per-user")]
    [InlineData(true, "--per-user --all-users")]
    [InlineData(false, "/repair /modify")]
    [InlineData(false, "/modify /remove")]
    [InlineData(false, "/no-shortcut /desktop")]
    [InlineData(false, "/remove-settings")]
    [InlineData(false, "/migrate-inno /modify")]
    [InlineData(false, "/migrate-inno /remove")]
    [InlineData(false, "/repair-powershell-integration /no-powershell-integration")]
    [InlineData(false, "/render-preview=C:\\Preview /silent")]
    [InlineData(true, "/render-preview=C:\\Preview /resume")]
    [InlineData(true, "/bootstrap-source=C:\\T\\TORLARIAUninstall.exe /bootstrap-parent=12")]
    public void ConflictingOptionsAreRejected(bool uninstall, string commandLine)
    {
        Assert.Throws<ArgumentException>(() => SetupArguments.Parse(commandLine.Split(' '), uninstall));
    }

    [Theory]
    [InlineData(true, "/repair")]
    [InlineData(true, "/remove")]
    [InlineData(true, "/desktop")]
    [InlineData(true, "/migrate-inno")]
    [InlineData(true, "/powershell-integration")]
    [InlineData(true, "/accept-license")]
    [InlineData(false, "/bootstrap-source=C:\\T\\TORLARIAUninstall.exe")]
    [InlineData(false, "/bootstrap-parent=12")]
    [InlineData(false, "/unknown")]
    public void OptionsOfTheOtherProgramAreUnknown(bool uninstall, string option)
    {
        var error = Assert.Throws<ArgumentException>(() => SetupArguments.Parse([option], uninstall));
        Assert.Contains("Unknown argument", error.Message);
        Assert.Contains("/help", error.Message);
    }

    [Theory]
    [InlineData("/dir", "requires a nonempty value")]
    [InlineData("/dir=", "requires a nonempty value")]
    [InlineData("--log=\"  \"", "requires a nonempty value")]
    [InlineData("/render-preview", "requires a nonempty value")]
    [InlineData("/silent=yes", "does not accept a value")]
    [InlineData("--help=1", "does not accept a value")]
    [InlineData("/bootstrap-parent=abc", "Invalid bootstrap parent")]
    [InlineData("/bootstrap-parent=0", "Invalid bootstrap parent")]
    public void ValuesAreRequiredOrRefusedPerOption(string option, string message)
    {
        var error = Assert.Throws<ArgumentException>(() => SetupArguments.Parse([option], true));
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData(false, "/per-user /dir=C:\\My Apps\\TORLARIA /modify /no-path /no-start-menu /desktop /powershell-integration /repair-powershell-integration /log=C:\\l.jsonl")]
    [InlineData(false, "/silent /resume /repair /no-shortcut /no-powershell-integration")]
    [InlineData(false, "/migrate-inno /shortcut /path")]
    [InlineData(false, "/remove /remove-settings /all-users /dir=D:\\TORLARIA")]
    [InlineData(true, "/per-user /dir=C:\\T /remove-settings /silent")]
    [InlineData(true, "/resume /bootstrap-source=C:\\T\\TORLARIAUninstall.exe /bootstrap-directory=C:\\Temp\\u /bootstrap-parent=42 /bootstrap-sha=AB12")]
    public void ToCommandLineIsReadBackToTheSameChoices(bool uninstall, string commandLine)
    {
        // "/dir=C:\My Apps\..." is one process argument: rejoin it after splitting at spaces.
        var values = commandLine.Replace("My Apps", "My\u0001Apps").Split(' ').Select(value => value.Replace('\u0001', ' '));
        var original = SetupArguments.Parse(values, uninstall);

        // ToCommandLine must write arguments that parse back, with the same uninstall flag, to
        // identical choices.
        var reparsed = SetupArguments.Parse(original.ToCommandLine(uninstall), uninstall);

        Assert.Equal(Choices(original), Choices(reparsed));
    }

    [Fact]
    public void ModifyChosenAfterMigrateInnoIsReadBack()
    {
        var arguments = SetupArguments.Parse(["/migrate-inno"], false);
        arguments.Action = SetupAction.Modify; // chosen on the Maintenance page

        // /migrate-inno together with /modify is rejected by Parse. So ToCommandLine must write
        // only the action chosen after parsing.
        Assert.Equal(SetupAction.Modify, SetupArguments.Parse(arguments.ToCommandLine(false), false).Action);
    }

    /// <summary>
    /// Joins every parsed property, so one Equal compares all choices and shows any difference in
    /// its message.
    /// </summary>
    private static string Choices(SetupArguments a) => string.Join("|",
        a.Scope, a.Directory, a.LogPath, a.Action, a.Silent, a.Resume, a.AddToPath, a.StartMenuShortcut, a.DesktopShortcut,
        a.MigrateInno, a.PowerShellIntegration, a.PowerShellIntegrationSpecified, a.RepairPowerShellIntegration, a.RemoveSettings,
        a.BootstrapSource, a.BootstrapDirectory, a.BootstrapParent, a.BootstrapSha);
}
