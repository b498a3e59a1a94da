/*
 * Checks how InstallerOptions.Parse reads installer command-line switches. A switch may start with
 * one or two slashes or dashes and may be in any letter case. Blank entries are left out of the
 * argument list kept for the relaunch. A log path can be given after a colon, after an equals sign
 * or as the next argument; when several are given the last one wins, and it is resolved to a full
 * path.
 */
using WeldeNor.Installer;

namespace WeldeNor.Tests.Installer;

public class InstallerOptionsTests
{
    [Fact]
    public void SilentUninstallWithDataRemovalIsReadAndItsArgumentsKeptForTheRelaunch()
    {
        // The empty and whitespace-only entries sit between real switches to show that they are
        // skipped without shifting the switches that follow them.
        var options = InstallerOptions.Parse(["/uninstall", "", "--silent", "-remove-data", "  ", "--relocated"]);

        Assert.True(options.Uninstall);
        Assert.True(options.Silent);
        Assert.True(options.RemoveData);
        Assert.True(options.Relocated);
        Assert.False(options.Elevated);
        Assert.Null(options.LogPath);
        // Blank arguments are dropped; the rest are passed on as they were written.
        Assert.Equal(["/uninstall", "--silent", "-remove-data", "--relocated"], options.Arguments);
    }

    [Fact]
    public void QuietInAnyCaseAndPrefixMeansSilent() =>
        Assert.True(InstallerOptions.Parse(["//Quiet"]).Silent);

    /// <summary>
    /// A switch name must match as a whole word, so a longer word that only shares the prefix
    /// leaves the flag unset.
    /// </summary>
    [Fact]
    public void ANameThatOnlyStartsLikeASwitchIsNotOne() =>
        Assert.False(InstallerOptions.Parse(["--silently"]).Silent);

    [Theory]
    [InlineData(new[] { "/LOG:\"with space.log\"" }, "with space.log")]
    [InlineData(new[] { "--log", "setup.log" }, "setup.log")]
    [InlineData(new[] { "--log=first.log", "/log", "last.log" }, "last.log")]
    public void LogPathIsTakenInEveryFormAndMadeFull(string[] args, string expected) =>
        Assert.Equal(Path.GetFullPath(expected), InstallerOptions.Parse(args).LogPath);

    /// <summary>
    /// A bare log switch with nothing after it, and an inline value that is only a pair of quotes,
    /// both leave LogPath null rather than resolving an empty path.
    /// </summary>
    [Theory]
    [InlineData("--log")]
    [InlineData("--log=\"\"")]
    public void LogSwitchWithoutAPathLeavesTheDefaultLog(string arg) =>
        Assert.Null(InstallerOptions.Parse([arg]).LogPath);
}
