using System.Runtime.InteropServices;

namespace WeldeNor.Installer;

/// <summary>Windows API calls of the installer: message boxes before any window exists, and deletion at restart.</summary>
internal static class NativeMethods
{
    public const uint MbIconError = 0x00000010;
    public const uint MbIconWarning = 0x00000030;
    public const uint MbIconInformation = 0x00000040;

    private const uint MbOk = 0x00000000;
    private const uint MbSetForeground = 0x00010000;

    /// <summary>MoveFileEx flag: the move (or, with no new name, the deletion) happens at the next restart.</summary>
    public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    /// <summary>Näyttää viestin ilman omistajaikkunaa; <paramref name="icon"/> on jokin Mb-kuvakkeista.</summary>
    public static void ShowMessage(string text, uint icon) =>
        MessageBox(IntPtr.Zero, text, InstallPaths.ProductName, MbOk | MbSetForeground | icon);
}
