using WeldeNor.Core.Updates;
using WeldeNor.Installer;

namespace WeldeNor.Tests.Installer;

public class InstallPathsTests
{
    [Fact]
    public void ProgramLivesUnderTheInstallFolderAndItsDataUnderTheDataFolder()
    {
        string install = InstallPaths.InstallDir;
        string data = InstallPaths.DataDir;

        Assert.Equal(InstallPaths.ProductName, Path.GetFileName(install));
        Assert.Equal(Path.Combine(install, InstallPaths.UiExeName), InstallPaths.InstalledUiExe);
        Assert.Equal(Path.Combine(install, InstallPaths.PrinterDirName), InstallPaths.InstalledPrinterDir);
        // The installer copy sits in its own subfolder, where the uninstaller is started from.
        Assert.Equal(Path.Combine(install, "Installer", InstallPaths.InstallerExeName), InstallPaths.InstalledInstallerExe);
        // The updater the update tasks start is the one installed with the program.
        Assert.Equal(Path.Combine(install, "Updater", "WeldeNor.Updater.exe"), AutoUpdate.UpdaterExe(install));

        // Removing the data folder takes the inbox and the install logs with it.
        Assert.Equal(InstallPaths.ProductName, Path.GetFileName(data));
        Assert.Equal(data, Path.GetDirectoryName(InstallPaths.InboxDir));
        Assert.Equal(data, Path.GetDirectoryName(InstallPaths.LogDir));
    }
}
