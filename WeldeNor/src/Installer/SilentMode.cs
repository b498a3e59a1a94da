namespace WeldeNor.Installer;

/// <summary>
/// Hiljainen asennus ja poisto (--silent / --quiet): ei ikkunoita, eteneminen menee vain lokiin
/// ja tulos exit codena.
/// </summary>
internal static class SilentMode
{
    /// <summary>1603 is the Windows Installer code for a fatal error during installation.</summary>
    private const int InstallFailure = 1603;

    public static int Run(InstallerOptions options)
    {
        InstallerProgress progress = options.Uninstall
            ? InstallerProgress.ForUninstall(null, null, null, options.LogPath)
            : InstallerProgress.ForInstall(null, null, null, options.LogPath);
        try
        {
            if (!options.Uninstall)
            {
                // Install logs its warnings itself.
                InstallerLogic.Install(progress);
                return 0;
            }

            InstallerResult result = InstallerLogic.Uninstall(options.RemoveData, progress);
            foreach (string warning in result.Warnings)
                progress.Log("VAROITUS: " + warning);
            return 0;
        }
        catch (InstallerException e)
        {
            progress.Log($"Virhe ({e.State}): {e.Message}");
            return InstallFailure;
        }
        catch (Exception e)
        {
            progress.Log("Odottamaton virhe: " + e);
            return InstallFailure;
        }
    }
}
