using Microsoft.UI.Windowing;
using WeldeNor.Core;

namespace WeldeNor.UI;

/// <summary>
/// Ohjelman kuvake (WeldeNor.ico ohjelman kansiossa, kuten asennusohjelma sen asentaa).
/// </summary>
internal static class AppIcon
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "WeldeNor.ico");

    /// <summary>Asettaa kuvakkeen ikkunan otsikkoriville ja tehtäväpalkkiin; puuttuva kuvake ei estä ikkunaa.</summary>
    public static void Apply(AppWindow window)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                window.SetIcon(FilePath);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppIcon] Kuvaketta ei voitu asettaa: " + exception.Message);
        }
    }
}
