using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WeldeNor.Core;
using WeldeNor.UI.Services;
using WinRT.Interop;

namespace WeldeNor.UI;

/// <summary>
/// Kuittiohjelman käynnistys: komentoriviltä annettu PDF avataan joko jo käynnissä olevassa,
/// piilotettuna odottavassa WeldeNorissa tai tämän käynnistyksen pääikkunassa.
/// </summary>
public partial class App : Application
{
    /// <summary>GUI-savutesti: avaa asetukset pääikkunan näyttämisen jälkeen.</summary>
    private const string SmokeSettingsSwitch = "--smoke-settings";

    /// <summary>GUI-savutesti: piilottaa ikkunan kuin onnistuneen tallennuksen jälkeen.</summary>
    private const string SmokeIdleSwitch = "--smoke-idle";

    private const int SwRestore = 9;

    private MainWindow? _window;

    public App()
    {
        // Unhandled UI exceptions are logged and marked handled, so the program does not
        // terminate on them.
        UnhandledException += (_, e) =>
        {
            AppLog.Error("[App] Käsittelemätön poikkeus: " + e.Exception);
            e.Handled = true;
        };
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            var arguments = Environment.GetCommandLineArgs().Skip(1).ToList();
            var pdfPath = arguments.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            // The waiting WeldeNor resolves a path in its own folder, so a relative one is made full here.
            pdfPath = string.IsNullOrEmpty(pdfPath) ? pdfPath : Path.GetFullPath(pdfPath);
            // A hidden WeldeNor waiting for the next receipt takes the PDF (or, without one, just
            // shows itself); this start then ends.
            if (await IdleHandoff.TryHandOffAsync(pdfPath))
            {
                Exit();
                return;
            }

            var services = AppServices.Initialize();
            services.StartupPdfPath = pdfPath;
            var viewModel = new ReceiptViewModel();
            _window = new MainWindow(viewModel);
            services.CloseForUpdate = _window.CloseForUpdate;
            services.AttachShell(ShellState.For(viewModel), _window.DispatcherQueue);
            _window.Activate();
            _ = services.RefreshLicenseAsync(true);
            _ = services.CheckForUpdatesAsync(false);
            // A Procountor connection still waiting for approval from an earlier run is polled again.
            _ = services.StartProcountorActivationWatchAsync(AppServices.ProcountorConnectTimeout);

            if (arguments.Contains(SmokeSettingsSwitch))
            {
                _window.StartSettingsSmokeOpen();
            }
            if (arguments.Contains(SmokeIdleSwitch))
            {
                _ = _window.StartIdleSmokeAsync(waitForReceipt: pdfPath != null);
            }
            if (pdfPath != null)
            {
                await _window.OpenPdfAsync(pdfPath);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[App] Käynnistys epäonnistui: " + exception);
            Exit();
        }
    }

    /// <summary>Palauttaa ikkunan pienennyksestä ja tuo sen muiden ikkunoiden eteen.</summary>
    public static void BringToFront(Window window)
    {
        var handle = WindowNative.GetWindowHandle(window);
        if (IsIconic(handle))
        {
            ShowWindow(handle, SwRestore);
        }
        window.Activate();
        // The handing-over process has allowed this one to take the foreground (IdleHandoff).
        SetForegroundWindow(handle);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
