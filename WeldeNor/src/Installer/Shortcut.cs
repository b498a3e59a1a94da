/*
 * Creates .lnk shortcuts through the WScript.Shell COM object and deletes them. Create fills in
 * the shortcut and saves it; nested finally blocks release the shortcut, then the shell, even when
 * a step throws.
 */
using System.Runtime.InteropServices;

namespace WeldeNor.Installer;

/// <summary>Käynnistä-valikon pikakuvake (.lnk) Windowsin WScript.Shell-olion kautta.</summary>
internal static class Shortcut
{
    public static void Create(string path, string target, string workingDirectory, string description, string iconPath)
    {
        // Throws when the ProgID is not registered on the machine.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
                         ?? throw new InvalidOperationException("WScript.Shell ei ole käytettävissä.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            // CreateShortcut only builds the object; nothing is written before Save.
            dynamic link = shell.CreateShortcut(path);
            try
            {
                link.TargetPath = target;
                link.WorkingDirectory = workingDirectory;
                link.Description = description;
                // Index 0 selects the first icon in the file.
                link.IconLocation = iconPath + ",0";
                link.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Deleting a shortcut that is not there does nothing.
    /// </summary>
    public static void Delete(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
