using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace WeldeNor.Installer;

/// <summary>
/// Unpackaged WinUI-ohjelman käynnistyspiste.
/// </summary>
public static class Program
{
    [System.Runtime.InteropServices.DllImport("Microsoft.ui.xaml.dll")]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
    private static extern void XamlCheckProcessRequirements();

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2403")]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.STAThread]
    static void Main(string[] args)
    {
        XamlCheckProcessRequirements();
        ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}
