/*
 * Declares one P/Invoke binding into the Windows App Runtime native library.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the runtime look up this exact export name, without A/W suffixes.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
