using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;

namespace WeldeNor.UI;

/// <summary>
/// WebView2 host for the PDF preview. ReceiptViewModel is WinRT-free and exposes
/// navigation input as <see cref="System.Uri"/>; this class converts it to a WinRT
/// URI at the controller boundary.
///
/// The control is created lazily on the first preview request because WebView2
/// starts a Chromium process and keeps state on disk. It also needs an XamlRoot,
/// which is only guaranteed once the control is in the visual tree. If that process
/// fails (missing runtime, locked user data folder), the preview is disabled once and
/// Tiliöinti keeps working.
///
/// Hardening: scripting stays enabled for Chrome's internal PDF viewer, but messages,
/// host objects, DevTools, the status bar and autofill are disabled, and
/// navigations outside the exact PDF document are cancelled.
/// </summary>
internal sealed class PdfPreviewHost
{
    internal const string RuntimeMissingMessage =
        "Esikatselua ei voi näyttää. Asenna Microsoft Edge WebView2 (go.microsoft.com/fwlink/p/?LinkId=2124703). Tiliöinti toimii silti.";

    /// <summary>
    /// With three retries, a document is loaded at most four times per retry window.
    /// </summary>
    private const int MaxTransientRetries = 3;

    private readonly Grid _hostGrid;
    private readonly ReceiptViewModel _viewModel;

    private WebView2? _webView;
    private bool _initialized;
    private bool _handlersAttached;
    private bool _released;
    private Task<bool>? _initTask;
    private Uri? _expectedUri;
    private int _transientRetries;

    /// <summary>
    /// Only the latest accepted navigation is allowed to settle the pending state.
    /// The source is null while a navigation is pending and a
    /// failed navigation may leave it empty, so it cannot identify the document.
    /// </summary>
    private ulong? _activeNavigationId;
    /// <summary>
    /// Set before Navigate and cleared only by the completion of the active navigation or by a
    /// throwing Navigate.
    /// </summary>
    private bool _navigationPending;

    /// <summary>Guards the task-based lazy initialization against concurrent first calls.</summary>
    private readonly object _initLock = new();

    /// <summary>
    /// Navigation ids cancelled in OnNavigationStarting. CoreWebView2 still reports
    /// a NavigationCompleted for every id that got a NavigationStarting, including
    /// cancelled ones. Those completions are ignored: treating them as an error
    /// would replace the new, healthy preview.
    /// </summary>
    private readonly HashSet<ulong> _blockedNavigations = new();

    public PdfPreviewHost(Grid hostGrid, ReceiptViewModel viewModel)
    {
        _hostGrid = hostGrid;
        _viewModel = viewModel;
    }

    /// <summary>Raised when Chrome's internal PDF viewer attempts to navigate to a dropped local PDF.</summary>
    public event System.Action<string>? PdfFileDropped;

    public bool IsInitialized => _initialized;

    /// <summary>WebView2 process failure was recorded.</summary>
    public bool IsBroken { get; private set; }

    /// <summary>
    /// Navigates to a local PDF, or about:blank to clear the preview.
    /// Creates and initializes the control on first use.
    /// </summary>
    public async Task NavigateAsync(Uri? uri)
    {
        if (_released) return;

        if (uri is null)
        {
            _expectedUri = null;
            if (_webView is not null)
                _webView.Source = new Uri("about:blank");
            return;
        }

        // The retry count is reset before initialization, so the retry path, which passes the same
        // document, keeps its count.
        if (!(_expectedUri is not null && PdfPreviewHost.IsSameDocument(_expectedUri.AbsoluteUri, uri.AbsoluteUri)))
            _transientRetries = 0; // a different document starts with a fresh retry window

        // _released is checked again because Release can run while initialization is awaited.
        if (!await EnsureInitializedAsync() || _webView is null || _released) return;

        // Same document while our navigation is still pending: it is already in flight,
        // which the completion handler will reconcile. A second Navigate here would
        // cancel it and — in the completion handler — be mistaken for its own failure.
        if (_navigationPending && _expectedUri is not null
            && PdfPreviewHost.IsSameDocument(_expectedUri.AbsoluteUri, uri.AbsoluteUri))
            return;

        // Any earlier transient message is cleared before each new attempt, retries included.
        _viewModel.ClearPdfPreviewTransientError();
        _expectedUri = uri;
        _navigationPending = true;

        try
        {
            var core = _webView.CoreWebView2;
            // CoreWebView2 is null only when initialization did not attach a core; Source is the
            // fallback.
            if (core is not null)
                core.Navigate(uri.AbsoluteUri); // explicit per-attempt navigation identity
            else
                _webView.Source = uri;
        }
        catch (System.Exception ex)
        {
            // Clearing the pending flag lets a later request for the same document navigate again.
            _navigationPending = false;
            AppLog.Error("[PdfPreview] Siirtyminen epäonnistui: " + ex.Message);
            _viewModel.DisablePdfPreview("PDF-esikatselua ei voitu näyttää. Tiliöinti toimii silti.");
        }
    }

    public void SetVisibility(Visibility visibility)
    {
        if (_webView is not null) _webView.Visibility = visibility;
    }

    /// <summary>Stops the renderer process and releases the control (last window closed).</summary>
    public void Release()
    {
        if (_released) return;
        _released = true;
        _expectedUri = null;

        try
        {
            if (_webView is not null)
            {
                // Best effort: a failed blank navigation must not stop Close and removal from the
                // grid.
                try { _webView.CoreWebView2?.Navigate("about:blank"); } catch { }
                _webView.Close();
                _hostGrid.Children.Remove(_webView);
            }
        }
        catch (System.Exception ex)
        {
            AppLog.Error("[PdfPreview] Esikatselun vapautus epäonnistui: " + ex.Message);
        }
    }

    /// <summary>Creates the WebView2 control; false when the host cannot provide it.</summary>
    private bool TryCreateControl()
    {
        if (_webView is not null) return true;

        try
        {
            _webView = new WebView2();
            // The control is added to the host grid before initialization so that it has an
            // XamlRoot.
            _hostGrid.Children.Add(_webView);
            return true;
        }
        catch (System.InvalidCastException ex)
        {
            AppLog.Error("[PdfPreview] WebView2-liittymävirhe: " + ex.Message);
            _viewModel.DisablePdfPreview(RuntimeMissingMessage);
            return false;
        }
        catch (System.Exception ex)
        {
            AppLog.Error("[PdfPreview] WebView2:n luonti epäonnistui: " + ex.Message);
            _viewModel.DisablePdfPreview(RuntimeMissingMessage);
            return false;
        }
    }

    /// <summary>
    /// Lazy, concurrency-safe initialization. The first caller starts the WebView2
    /// work; callers racing it join the same <see cref="Task"/> instead of queueing
    /// a second <c>CreateAsync</c> on the same environment. The result is confirmed
    /// only on success, so a transient failure lets the next preview retry.
    /// </summary>
    private async Task<bool> EnsureInitializedAsync()
    {
        if (_initialized) return true;

        Task<bool> init;
        lock (_initLock)
        {
            if (_initialized) return true;
            // Racing callers share one task; _initTask is cleared after each attempt, so a failure
            // is retried on the next call.
            init = _initTask ??= InitializeCoreAsync();
        }

        var ok = await init;

        lock (_initLock)
        {
            if (ok) _initialized = true;
            _initTask = null;
        }

        return ok;
    }

    private async Task<bool> InitializeCoreAsync()
    {
        // A failed control creation has already disabled the preview.
        if (!TryCreateControl() || _webView is null) return false;

        try
        {
            var userDataFolder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "WeldeNor",
                "WebView2");
            System.IO.Directory.CreateDirectory(userDataFolder);

            // The WebView2 process is lazy: it starts only here, on the first preview.
            System.Environment.SetEnvironmentVariable(
                "WEBVIEW2_USER_DATA_FOLDER", userDataFolder, System.EnvironmentVariableTarget.Process);

            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync();
            await _webView.EnsureCoreWebView2Async(environment);

            var core = _webView.CoreWebView2;
            if (core is not null)
            {
                ApplyHardening(core);

                // The guard keeps handlers from being attached twice.
                if (!_handlersAttached)
                {
                    core.NavigationStarting += OnNavigationStarting;
                    core.NavigationCompleted += OnNavigationCompleted;
                    core.NewWindowRequested += OnNewWindowRequested;
                    core.ProcessFailed += OnProcessFailed;
                    _handlersAttached = true;
                }
            }

            return true;
        }
        catch (System.Exception ex)
        {
            AppLog.Error("[PdfPreview] WebView2:n alustus epäonnistui: "
                         + ex.GetType().Name + ": " + ex.Message);
            _viewModel.DisablePdfPreview(RuntimeMissingMessage);
            return false;
        }
    }

    private static void ApplyHardening(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        var settings = core.Settings;

        void TrySet(System.Action set)
        {
            // Each setting is applied on its own, so one failing setting does not leave the later
            // ones enabled.
            try { set(); }
            catch (System.Exception ex) { AppLog.Error("[PdfPreview] Asetusta ei voitu asettaa: " + ex.Message); }
        }

        TrySet(() => settings.AreDevToolsEnabled = false);
        TrySet(() => settings.IsStatusBarEnabled = false);
        TrySet(() => settings.AreHostObjectsAllowed = false);
        TrySet(() => settings.IsWebMessageEnabled = false);
        TrySet(() => settings.IsGeneralAutofillEnabled = false);
        TrySet(() => settings.IsPasswordAutosaveEnabled = false);
        // IsScriptEnabled is intentionally NOT disabled: Chrome's internal PDF viewer needs it.
    }

    private void OnNavigationStarting(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            var uri = e.Uri;

            // about:blank is only our own clear-preview navigation. The exact PDF
            // document is the other accepted navigation identity.
            if (string.Equals(uri, "about:blank", System.StringComparison.OrdinalIgnoreCase)
                || (_expectedUri is not null && PdfPreviewHost.IsSameDocument(_expectedUri.AbsoluteUri, uri)))
            {
                // Only an accepted navigation becomes the active id, so completions of older ids
                // are ignored afterwards.
                _activeNavigationId = e.NavigationId;
                return;
            }

            e.Cancel = true;
            // Recorded so that its NavigationCompleted, which still arrives, is swallowed.
            _blockedNavigations.Add(e.NavigationId);

            // A navigation to a LOCAL .pdf file (such as one dropped onto the preview)
            // is re-routed to the same file drop path the centre-panel drop uses.
            // Everything else stays blocked: PdfFileDropped is the only file route.
            if (TryGetLocalPdfPath(uri, out var localPath))
                PdfFileDropped?.Invoke(localPath);
        }
        catch (System.Exception ex)
        {
            e.Cancel = true;
            AppLog.Error("[PdfPreview] NavigationStarting: " + ex.Message);
        }
    }

    private void OnProcessFailed(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
    {
        IsBroken = true;
        AppLog.Error($"[PdfPreview] WebView2-prosessi kaatui: {e.ProcessFailedKind}");
    }

    private static void OnNewWindowRequested(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No new windows, even where Chromium permits some.
        e.Handled = true;
    }

    private async void OnNavigationCompleted(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            // The completion an OnNavigationStarting cancellation produces; it must
            // not turn the preview into an error page.
            if (_blockedNavigations.Remove(e.NavigationId))
                return;

            // Before any navigation is accepted, no id is active and every completion passes this
            // check.
            if (_activeNavigationId.HasValue && e.NavigationId != _activeNavigationId.Value)
                return; // stale completion from before a newer preview replaced it

            _navigationPending = false;

            if (e.IsSuccess)
            {
                _transientRetries = 0;
                _viewModel.ClearPdfPreviewTransientError();
                return;
            }

            // A failure is reported only for the expected document. When the current
            // source points at a different document, the failed navigation no longer
            // concerns the preview and no error message is shown.
            var actualUri = _webView?.CoreWebView2?.Source;
            // A null actual source still counts as the expected document, because a failed
            // navigation can leave the source empty.
            if (_expectedUri is null || (actualUri is not null && !PdfPreviewHost.IsSameDocument(_expectedUri.AbsoluteUri, actualUri)))
                return;

            var status = e.WebErrorStatus;
            AppLog.Error($"[PdfPreview] Esikatselun lataus epäonnistui: {status}");

            if (IsTransientError(status) && _transientRetries < MaxTransientRetries)
            {
                _transientRetries++;
                _viewModel.SetPdfPreviewTransientError("PDF-esikatselun lataus keskeytyi. Yritetään uudelleen…");
                // The handler is async void, so the delay and the re-navigation do not block the
                // UI callback, and all exceptions are caught here.
                await Task.Delay(1500);

                // Read after the delay: a newer request or a clear made in the meantime decides
                // which document is retried, or stops the retry.
                var last = _expectedUri;
                if (last is not null && !_released)
                    await NavigateAsync(last);
            }
            else
            {
                _viewModel.SetPdfPreviewTransientError(
                    "Tätä PDF-tiedostoa ei voitu näyttää esikatselussa. Tiliöinti toimii silti; kuitin voi avata myös PDF-lukijassa.");
            }
        }
        catch (System.Exception ex)
        {
            AppLog.Error("[PdfPreview] NavigationCompleted: " + ex.Message);
            try
            {
                _viewModel.SetPdfPreviewTransientError("PDF-esikatselua ei voitu näyttää. Tiliöinti toimii silti.");
            }
            catch
            {
                // ViewModel also unusable; nothing more to do on a UI callback.
            }
        }
    }

    /// <summary>
    /// Document identity for a pending/completed navigation. Local PDFs are compared
    /// as real paths (case-insensitive on Windows), because WebView2 normalizes the
    /// file URL differently from <see cref="Uri.LocalPath"/>.
    /// Everything else uses the query-free form: a PDF.js URL and its #page= fragment
    /// are the same document.
    /// </summary>
    internal static bool IsSameDocument(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        if (!Uri.TryCreate(a, UriKind.Absolute, out var left)
            || !Uri.TryCreate(b, UriKind.Absolute, out var right))
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

        // Two file URIs compare as full paths. For example, C:\a\b.pdf and c:\A\.\B.pdf are the
        // same document.
        if (left.IsFile && right.IsFile)
        {
            try
            {
                return string.Equals(
                    System.IO.Path.GetFullPath(left.LocalPath),
                    System.IO.Path.GetFullPath(right.LocalPath),
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                // GetFullPath can throw on invalid paths; the raw local paths are then compared.
                return string.Equals(left.LocalPath, right.LocalPath,
                    System.StringComparison.OrdinalIgnoreCase);
            }
        }

        // UnescapeDataString: the two sides of this comparison are escaped differently
        // (Uri.AbsoluteUri re-escapes what WebView2's source hands back raw — spaces,
        // non-ASCII), so both are decoded before comparing.
        return string.Equals(
            System.Uri.UnescapeDataString(left.GetLeftPart(UriPartial.Query)),
            System.Uri.UnescapeDataString(right.GetLeftPart(UriPartial.Query)),
            System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for a file: URI that points at a local .pdf actually on disk.</summary>
    private static bool TryGetLocalPdfPath(string uri, out string path)
    {
        path = string.Empty;

        // UNC paths are rejected, so only drive-local files are routed as drops.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            || !parsed.IsFile
            || parsed.IsUnc)
            return false;

        var local = parsed.LocalPath;
        if (!local.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase)
            || !System.IO.File.Exists(local))
            return false;

        path = local;
        return true;
    }

    private static bool IsTransientError(
        Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus status)
        => status is Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.ServerUnreachable
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.Timeout
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.ConnectionAborted
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.ConnectionReset
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.Disconnected
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.CannotConnect
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.HostNameNotResolved
            or Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled;
}
