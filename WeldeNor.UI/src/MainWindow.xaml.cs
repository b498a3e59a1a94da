/*
 * Drives the receipt form of the main window: it binds a ReceiptViewModel to the layout, mirrors
 * selected view-model properties into combo boxes, the date picker, info bars, the title and a PDF
 * preview, and writes user edits back. Every way of opening a PDF (file picker, window drop, drop
 * on the preview, reprocess, idle handoff) ends in OpenPdfAsync. A successful save may offer to
 * remember the card, then waits, and then either hides the window to the notification area until
 * the next receipt or closes it. The _dialogOpen and _settingsDialogOpen flags keep this window
 * from opening a second ContentDialog while one is open. The _isSyncing flags stop programmatic
 * control changes from echoing back into the view model. The _shown fields remember what is
 * already displayed, so info bars and the company menu change only when their content changes.
 */
using System.Security.Cryptography;

using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WeldeNor.Core;
using WeldeNor.Procountor;
using WeldeNor.UI.Main;
using WeldeNor.UI.Services;
using WinRT.Interop;

namespace WeldeNor.UI;

/// <summary>
/// Pääikkuna. Näyttää lomakkeen ja PDF-esikatselun.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Group name shared by every company radio item, so checking one company in the flyout
    /// unchecks the others.
    /// </summary>
    private const string CompanyMenuGroup = "WeldeNorYritys";

    /// <summary>
    /// Used both as the launch target in Help_Click and as text in the fallback status message, so
    /// the user can still find the help when launching fails.
    /// </summary>
    private const string HelpUrl = "https://docs.example/weldenor/ohje";

    /// <summary>UI-säikeen jono, jota staattinen <see cref="EnqueueAsync"/> käyttää.</summary>
    private static Microsoft.UI.Dispatching.DispatcherQueue? _dispatcherQueue;

    /// <summary>Viive onnistuneen tallennuksen jälkeen ennen ikkunan piilottamista tai sulkemista.</summary>
    private static readonly TimeSpan CloseAfterSaveDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>Kuinka kauan kuittinäkymä pysyy valmiina ikkunan piilottamisen jälkeen.</summary>
    public static readonly TimeSpan IdleLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Ilmaisinalueen kuvakkeen ohjevihje.</summary>
    private const string TrayTooltip = "WeldeNor odottaa seuraavaa kuittia";

    /// <summary>
    /// Yleisimmät ISO 4217 -valuutat alasvetovalikkoon. Koodi =&gt; näkyvä nimi.
    /// </summary>
    private static readonly (string Code, string Label)[] CommonCurrencies =
    [
        ("EUR", "EUR – euro"),
        ("USD", "USD – Yhdysvaltain dollari"),
        ("GBP", "GBP – Englannin punta"),
        ("SEK", "SEK – Ruotsin kruunu"),
        ("NOK", "NOK – Norjan kruunu"),
        ("DKK", "DKK – Tanskan kruunu"),
        ("CHF", "CHF – Sveitsin frangi"),
        ("JPY", "JPY – Japanin jeni"),
        ("CNY", "CNY – Kiinan juan"),
        ("PLN", "PLN – Puolan złoty"),
        ("CZK", "CZK – Tšekin koruna"),
        ("INR", "INR – Intian rupia"),
        ("BRL", "BRL – Brasilian real"),
        ("AUD", "AUD – Australian dollari"),
        ("CAD", "CAD – Kanadan dollari")
    ];

    /// <summary>
    /// Set once in the constructor; it is the DataContext of RootGrid and the source of every value
    /// this window displays.
    /// </summary>
    private readonly ReceiptViewModel _viewModel;
    /// <summary>
    /// Created lazily in UpdatePdfPreviewAsync. It is released and recreated when it reports
    /// IsBroken, released when the window hides to idle, and released again in MainWindow_Closed.
    /// </summary>
    private PdfPreviewHost? _previewHost;
    /// <summary>
    /// True while code is filling or selecting the payment method combo box, so that
    /// SelectionChanged neither writes back to the view model nor starts the card prompt.
    /// </summary>
    private bool _isSyncingPaymentMethod;
    private bool _isSyncingCurrency;
    private bool _isSyncingDate;
    /// <summary>
    /// Once true, AppWindow_Closing lets the close go through without the saving and dirty checks.
    /// TryCloseAsync, CloseForUpdate and ExitFromIdle set it just before calling Close.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// True while a confirmation, card or privacy dialog of this window is showing.
    /// IsContentDialogOpen and every dialog method check it first, so they never stack two dialogs.
    /// </summary>
    private bool _dialogOpen;

    /// <summary>True, kun asetusdialogi on auki.</summary>
    private bool _settingsDialogOpen;

    /// <summary>Viimeksi näytetty valittu yritys; null, kun valintaa ei ole vielä näytetty.</summary>
    private string? _shownCompany;

    /// <summary>Viimeksi näytetyt valikon kohdat; muutos rakentaa valikon uudelleen.</summary>
    private IReadOnlyList<CompanyMenuEntry>? _shownCompanyEntries;

    /// <summary>Palvelut, joiden tilamuutoksia yritysvalikko seuraa.</summary>
    private Services.AppServices? _companyServices;

    /// <summary>Odottaa piilotettuna seuraavan kuitin avauspyyntöä.</summary>
    private IdleHandoffListener? _idleListener;

    /// <summary>Ilmaisinalueen kuvake piilotuksen ajan.</summary>
    private TrayIcon? _trayIcon;

    /// <summary>Sulkee piilotetun ikkunan, kun <see cref="IdleLifetime"/> on kulunut.</summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _idleTimer;

    /// <summary>Viimeksi näytetty tilitoimiston logo-avain: tiedostopolku ja sen SHA-256 sisällöstä.</summary>
    private string? _shownSponsorLogo;

    /// <summary>Logo-kuvan piirtoskaalaus, jota <see cref="_shownSponsorLogo"/> vastaa.</summary>
    private double? _shownSponsorLogoScale;

    /// <summary>Viimeksi näytetty yläpalkin logon leveys geometriayksiköissä.</summary>
    private double _sponsorLogoWidth;

    /// <summary>
    /// Logo height in logical units. It is used together with SponsorLogoMaxWidth for the decode
    /// size and for the layout width.
    /// </summary>
    private const double SponsorLogoHeight = 40;

    /// <summary>Yläpalkin logon enimmäisleveys.</summary>
    private const double SponsorLogoMaxWidth = 240;

    /// <summary>
    /// Viimeksi näytetty käynnistysvaroitus, jotta InfoBaria ei avata uudelleen jokaisen välittömän UI-päivityksen yhteydessä.
    /// </summary>
    private string? _shownStartupWarning;

    /// <summary>Viimeksi näytetty asetusten lataamisen varoitus; samoin.</summary>
    private string? _shownSettingsWarning;

    /// <summary>Viimeksi näytetty tiliöintiohje; samoin.</summary>
    private string? _shownReviewNotes;

    /// <summary>Viimeksi näytetty pääkirjan tarkistus; samoin.</summary>
    private string? _shownLedgerMessage;

    /// <summary>Viimeksi näytetty tilikauden ilmoitus; samoin.</summary>
    private string? _shownPeriodNotice;

    /// <summary>
    /// The order matters here: the XAML elements must exist before any refresh touches them, the
    /// combo boxes must be filled before their selection is synced, and the event handlers are
    /// attached last so no change notification arrives while the controls are half set up.
    /// </summary>
    public MainWindow(ReceiptViewModel viewModel)
    {
        _viewModel = viewModel;
        // Creates the named XAML elements. The following check fails fast if any element the
        // update methods rely on was not created.
        InitializeComponent();
        if (RootGrid is null || PaymentMethodComboBox is null || CurrencyComboBox is null || PurchaseDatePicker is null ||
            ReceiptLinesList is null || PdfWebViewHost is null || PreviewPlaceholder is null || PreviewUnavailableText is null ||
            PreviewTransientInfoBar is null || StatusInfoBar is null)
        {
            throw new InvalidOperationException("MainWindow UI ei latautunut kokonaan.");
        }
        var rootGrid = RootGrid ?? throw new InvalidOperationException("RootGrid puuttuu MainWindowsta.");
        // Sets the DataContext for the XAML bindings. The code-behind still reads the view model
        // directly through _viewModel.
        rootGrid.DataContext = viewModel;
        SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt };
        // Stored in a static field, so EnqueueAsync, the tray callbacks and the idle handoff can
        // reach the UI thread without a window reference. The most recently constructed window's
        // queue is the one that is used.
        _dispatcherQueue = DispatcherQueue;
        AppIcon.Apply(AppWindow);

        TrySetInitialSize();

        // The combo boxes are filled before SyncPaymentMethodSelection and SyncCurrencySelection
        // run, because those methods look up existing items by their Tag.
        RefreshPaymentMethodComboBox();
        RefreshCurrencyComboBox();
        RefreshEnabledExpenseTypes();
        SyncPaymentMethodSelection();
        SyncCurrencySelection();
        SyncPurchaseDate();
        UpdatePreviewVisibility();
        UpdateStatusInfoBar();
        UpdateWarningInfoBars();
        UpdateReceiptInfoBars();
        UpdateExpenseClaimAvailability();
        // Subscribes to the services' StateChanged event and fills the company flyout;
        // DetachCompanyMenu undoes the subscription in MainWindow_Closed.
        AttachCompanyMenu();
        UpdateTitle();
        // First logo attempt, before layout. RootGrid_Loaded starts another attempt once the
        // XamlRoot and its rasterization scale are known.
        UpdateSponsorLogoAsync();

        // Lets the view model ask for confirmations through this window's dialog.
        // MainWindow_Closed clears it, so the closed window is no longer called.
        _viewModel.ConfirmAsync = ShowConfirmationAsync;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Closing can cancel an unconfirmed close. Closed performs the cleanup after the window
        // has gone.
        AppWindow.Closing += AppWindow_Closing;
        Closed += MainWindow_Closed;
        rootGrid.Loaded += RootGrid_Loaded;
    }

    /// <summary>Suorittaa tehtävän UI-säikeen jonossa.</summary>
    public static Task EnqueueAsync(Func<Task> action)
    {
        // Before any window has been constructed there is no queue, so the action runs directly on
        // the caller's thread and its task is returned as is.
        if (_dispatcherQueue is null)
        {
            return action();
        }

        // TryEnqueue takes a void callback, so a TaskCompletionSource turns the queued async work
        // into an awaitable task. An exception thrown by the action is forwarded to the returned
        // task instead of being lost inside the dispatcher callback.
        var tcs = new TaskCompletionSource<object?>();
        _dispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await action();
                tcs.TrySetResult(null);
            }
            catch (Exception exception)
            {
                tcs.TrySetException(exception);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Discarded task; OpenPdfBrowseAsync catches and reports its own errors.
    /// </summary>
    private void OpenPdf_Click(object sender, RoutedEventArgs e) => _ = OpenPdfBrowseAsync();

    /// <summary>Tunnistaa nykyisen kuitin uudelleen.</summary>
    private async void Reprocess_Click(object sender, RoutedEventArgs e)
    {
        if (IsContentDialogOpen())
        {
            return;
        }
        // Opens the same path again. If the form is dirty, OpenPdfAsync detects sameFile and asks
        // whether to re-recognise, not whether to open another receipt.
        var path = _viewModel.PdfPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            await OpenPdfAsync(path);
        }
    }

    /// <summary>Avaa ohjeen oletusselaimessa.</summary>
    private async void Help_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(HelpUrl));
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Ohjeen avaus epäonnistui: {exception.Message}");
            // The status text repeats the help address, so the user can open it by hand when
            // launching the browser fails.
            _viewModel.SetStatus($"Ohjetta ei voitu avata selaimeen. Ohje löytyy osoitteesta {HelpUrl}", StatusSeverity.Warning);
        }
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // An exception that escapes an async void handler is not observed by any caller, so every
        // settings failure is caught here, logged and shown on the status bar.
        try
        {
            await ShowSettingsDialogAsync();
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Asetusten avaus epäonnistui: {exception}");
            _viewModel.SetStatus("Asetuksia ei voitu avata: " + exception.Message, StatusSeverity.Error);
        }
    }

    /// <summary>Avaa asetukset; annettu PDF voidaan tunnistaa uudelleen asetusten tallennuksen jälkeen.</summary>
    public Task ShowSettingsAsync(string? openOnApiTabAndReloadPdfPath = null)
        => ShowSettingsDialogAsync(openOnApiTabAndReloadPdfPath);

    /// <summary>Avaa asetukset valitulle sivulle; käytetään valikon siirtymiin.</summary>
    internal Task ShowSettingsAtAsync(string pageKey) => ShowSettingsDialogAsync(pageKey: pageKey);

    /// <summary>Testitila, joka avaa asetukset viiveellä GUI-smoke-testeissä.</summary>
    public void StartSettingsSmokeOpen()
    {
        // The delay runs on the thread pool and the dialog is then queued to the UI thread; all
        // exceptions are swallowed so the test mode cannot take the program down.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1200).ConfigureAwait(false);
            DispatcherQueue?.TryEnqueue(async () =>
            {
                try
                {
                    await ShowSettingsDialogAsync();
                }
                catch (Exception)
                {
                    // Asetusikkunan smoke-testi ei saa muuttua pääohjelman poikkeukseksi.
                }
            });
        });
    }

    /// <summary>
    /// Opens the settings dialog and acts on its result: it checks the connection again when the
    /// accounting settings changed, and it offers to recognise a pending PDF when AI extraction has
    /// become usable.
    /// </summary>
    private async Task ShowSettingsDialogAsync(string? reloadPdfPath = null, string? pageKey = null)
    {
        if (_settingsDialogOpen)
        {
            // Kaksi samanaikaista ContentDialogia kaataa WinUI:n, joten läpipainallus jää huomiotta.
            return;
        }
        // Content.XamlRoot stays null until the window content is in the visual tree, and a
        // ContentDialog cannot be shown without it.
        if (Content?.XamlRoot is not { } xamlRoot)
        {
            throw new InvalidOperationException("Asetusikkunaa ei voi avata ennen kuin pääikkuna on näkyvissä.");
        }
        var services = AppServices.Current ?? throw new InvalidOperationException("Ohjelman palveluita ei ole alustettu.");
        // Uses the registered shell when there is one, otherwise a shell state built around this
        // window's view model.
        var shell = services.Shell ?? ShellState.For(_viewModel);
        // An explicit pageKey wins. Otherwise a reload path picks the page through
        // PageForFailedExtraction, and with neither the dialog opens on its default page. Example:
        // ShowSettingsAsync with a path while privacy is not accepted opens "tietoja".
        pageKey ??= reloadPdfPath != null ? PageForFailedExtraction() : null;
        // Set before the await and cleared in finally, so a dialog that throws does not leave
        // settings blocked for the rest of the session.
        _settingsDialogOpen = true;
        Settings.SettingsDialogResult result;
        try
        {
            result = await new Settings.SettingsDialog(services, shell, xamlRoot, DispatcherQueue)
                .ShowAsync(pageKey);
        }
        finally
        {
            _settingsDialogOpen = false;
        }

        if (result.ProcountorChanged)
        {
            // Runs in the background and is not awaited, so the re-recognition offer below can
            // appear while the connection is still being checked.
            CheckProcountorAfterSave(services);
        }
        // Jos kuitti avattiin ilman tunnistusta ja avain saatiin asetuksista, kysytään, halutaanko sama kuitti tunnistaa nyt.
        var pending = reloadPdfPath ?? (result.ExtractionBecameAvailable ? services.StartupPdfPath : null);
        // The offer needs three things: extraction available now, either newly enabled extraction
        // or a reload path whose settings were saved, and an existing file. Example: no reload
        // path, ExtractionBecameAvailable true and an existing StartupPdfPath: the startup path is
        // cleared and then offered.
        if (services.IsAiExtractionAvailable
            && (result.ExtractionBecameAvailable || reloadPdfPath != null && result.Saved)
            && !string.IsNullOrWhiteSpace(pending) && File.Exists(pending))
        {
            if (reloadPdfPath == null)
            {
                // Käynnistyksen kuitti tarjotaan vain kerran.
                services.StartupPdfPath = null;
            }
            // Awaited on the UI thread, so the settings method finishes only after the user has
            // answered the offer.
            await OfferReRecognitionAsync(xamlRoot, shell, pending);
        }
    }

    /// <summary>
    /// Valitsee asetussivun epäonnistuneen tunnistuksen jälkeen: tietosuojan hyväksyntä ensin, muuten tekoälyasetukset.
    /// </summary>
    private static string PageForFailedExtraction()
    {
        // The page keys are plain strings that the settings dialog interprets. Privacy acceptance
        // is checked first, because extraction cannot be used before it.
        if (!AppServices.IsPrivacyAccepted)
        {
            return "tietoja";
        }
        return "tekoaly";
    }

    /// <summary>
    /// Static, and loads through the shell rather than this window, so the new recognition goes
    /// through the shared shell state.
    /// </summary>
    private static async Task OfferReRecognitionAsync(XamlRoot xamlRoot, IShellState shell, string pdfPath)
    {
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = "Tunnistetaanko kuitti nyt?",
                Content = new TextBlock
                {
                    Text = $"Tekoälytunnistus on nyt käytössä. Tunnistetaanko kuitti \"{Path.GetFileName(pdfPath)}\"? " +
                        "Jos olet jo täyttänyt tietoja käsin, ne korvautuvat tunnistetuilla.",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Tunnista uudelleen",
                CloseButtonText = "Ei nyt",
                DefaultButton = ContentDialogButton.Primary
            };
            var result = await dialog.ShowAsync();
            // Any answer other than the primary button, including closing the dialog, leaves the
            // current form untouched.
            if (result != ContentDialogResult.Primary)
            {
                return;
            }
            // The load runs on the thread pool and is not awaited, so the dialog method returns at
            // once. Load failures are only logged, with no status message.
            _ = Task.Run(async () =>
            {
                try
                {
                    await shell.LoadAsync(pdfPath).ConfigureAwait(false);
                }
                catch (System.Exception exception)
                {
                    AppLog.Error($"[Settings] Uudelleentunnistus epäonnistui: {exception.GetType().Name}: {exception.Message}");
                }
            });
        }
        catch (System.Exception exception)
        {
            AppLog.Error($"[Settings] Uudelleentunnistuksen kysymys epäonnistui: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Tarkistaa asetusten tallennuksen jälkeen Procountor-yhteyden taustalla ja näyttää tuloksen tilarivillä.
    /// </summary>
    private static void CheckProcountorAfterSave(AppServices services)
    {
        // Without auth nothing is tested, and the problem text is shown only when there is one.
        // When there is none the status is left as it was.
        var auth = services.ProcountorAuth;
        if (auth is null)
        {
            var problem = services.ProcountorProblem;
            if (!string.IsNullOrEmpty(problem))
            {
                // Goes through services.OnUi with the shell, because this static method holds no
                // window or view model of its own.
                services.OnUi(shell => shell.SetStatusMessage("Asetukset tallennettu. " + problem));
            }
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // ApplyConnection records the result before branching, so a failed connection is
                // stored as well as a working one.
                var connection = await services.TestConnectionAsync(auth).ConfigureAwait(false);
                services.ApplyConnection(connection);
                if (!connection.Success)
                {
                    services.OnUi(shell => shell.SetStatusMessage("Asetukset tallennettu, mutta Procountor-yhteys ei toimi: "
                        + connection.Message));
                    return;
                }
                // Defaults are ensured only after a successful connection, and the success message
                // follows them. If ensuring them throws, only the log sees it.
                await services.EnsureProcountorDefaultsAsync(auth).ConfigureAwait(false);
                services.OnUi(shell => shell.SetStatusMessage("Asetukset tallennettu. " + connection.Message));
            }
            catch (System.Exception exception)
            {
                AppLog.Error($"[Settings] Procountor-tarkistus tallennuksen jälkeen: {exception.GetType().Name}: {exception.Message}");
            }
        });
    }

    /// <summary>Kytkee yritysvalikon palveluiden tilamuutoksiin ja näyttää nykyisen valinnan.</summary>
    private void AttachCompanyMenu()
    {
        // Keeps the instance that was subscribed to, so DetachCompanyMenu unsubscribes that same
        // object even if AppServices.Current later points elsewhere.
        _companyServices = AppServices.Current;
        if (_companyServices != null)
        {
            _companyServices.StateChanged += Services_StateChanged;
        }
        // The return value is ignored here; the constructor fills the payment methods itself right
        // after this call.
        UpdateCompanyMenu();
    }

    /// <summary>Vapauttaa yritysvalikon sidoksen, kun pääikkuna suljetaan.</summary>
    private void DetachCompanyMenu()
    {
        if (_companyServices != null)
        {
            _companyServices.StateChanged -= Services_StateChanged;
        }
        _companyServices = null;
    }

    /// <summary>Päivittää yritysvalikon, kun yrityslistaa tai nykyistä valintaa muutetaan muualla.</summary>
    private void Services_StateChanged(object? sender, EventArgs e)
    {
        RefreshCompanyName();
    }

    /// <summary>Päivittää yritysvalikon aina, kun yrityslista tai valittu yritys muuttuu.</summary>
    public void RefreshCompanyName()
    {
        try
        {
            // False means the selected company is unchanged, and then the payment list is left
            // alone. A change in list order or in tooltips alone only rebuilds the flyout.
            if (!UpdateCompanyMenu())
            {
                return;
            }
            // Maksutavat ja kululaskutyypit riippuvat valitusta yrityksestä.
            RefreshPaymentMethodComboBox();
            RefreshEnabledExpenseTypes();
            // Clearing the list dropped the selection. This call selects the view model's method
            // again when the new company offers it, and leaves the box empty otherwise.
            SyncPaymentMethodSelection();
        }
        catch (System.Exception exception)
        {
            AppLog.Error($"[MainWindow] Yritys-valikon päivitys epäonnistui: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Päivittää valikon ulkoasun ja palauttaa true, jos valittu yritys muuttui.
    /// </summary>
    private bool UpdateCompanyMenu()
    {
        // Falls back to AppServices.Current when AttachCompanyMenu has not run yet or after
        // DetachCompanyMenu; with no services at all, the menu shows an empty company list.
        var services = _companyServices ?? AppServices.Current;
        var companies = services?.Companies ?? Array.Empty<CompanyOption>();
        var selectedKey = services?.SelectedCompanyKey;
        var header = CompanyMenu.HeaderText(companies, selectedKey);
        CompanyMenuText.Text = header;
        // The automation name is set to the same header text, so screen readers announce what is
        // shown on the button.
        AutomationProperties.SetName(CompanyMenuButton, header);
        // The tooltip takes ProcountorProblem in preference to LastConnectionError, and gets null
        // when neither is set.
        ToolTipService.SetToolTip(CompanyMenuButton, CompanyMenu.ToolTipText(services?.ProcountorProblem ?? services?.LastConnectionError));

        // Valikko rakennetaan uudelleen vain, kun sen kohdat oikeasti muuttuvat.
        var entries = CompanyMenu.Entries(companies, selectedKey);
        // The first call always builds the flyout because the cache is null. Later calls rebuild
        // only when SequenceEqual finds an entry that differs, which avoids recreating items the
        // user may be hovering.
        if (_shownCompanyEntries is null || !_shownCompanyEntries.SequenceEqual(entries))
        {
            _shownCompanyEntries = entries;
            CompanyMenuFlyout.Items.Clear();
            foreach (var entry in entries)
            {
                CompanyMenuFlyout.Items.Add(CreateCompanyMenuItem(entry));
            }
        }
        var selected = CompanyMenu.Selected(companies, selectedKey);
        // Key and name are joined with a newline, so renaming the selected company also counts as
        // a change. Example: key "A" with name "Oy" gives "A\nOy"; no selection gives null.
        var shown = selected is null ? null : selected.Key + "\n" + selected.Name;
        // Ordinal comparison against the previous value. On the first call, with a company
        // selected, the result is true, since _shownCompany starts out null.
        var changed = !string.Equals(shown, _shownCompany, StringComparison.Ordinal);
        _shownCompany = shown;
        return changed;
    }

    /// <summary>Rakentaa valikon yhden kohdan asetusten avausta ja valintaa varten.</summary>
    private MenuFlyoutItemBase CreateCompanyMenuItem(CompanyMenuEntry entry)
    {
        MenuFlyoutItem item;
        switch (entry.Kind)
        {
            // Separators return at once, because they carry no text, tooltip or click handler.
            case CompanyMenuEntryKind.Separator:
                return new MenuFlyoutSeparator();
            case CompanyMenuEntryKind.Settings:
                item = new MenuFlyoutItem { Icon = new FontIcon { Glyph = "\uE713" } };
                item.Click += CompanyMenuSettings_Click;
                break;
            default:
                // Company items carry their key in Tag, and CompanyMenuCompany_Click reads it back
                // from there.
                item = new RadioMenuFlyoutItem
                {
                    GroupName = CompanyMenuGroup,
                    IsChecked = entry.IsChecked,
                    Tag = entry.CompanyKey
                };
                item.Click += CompanyMenuCompany_Click;
                break;
        }
        // Text, tooltip and help text are applied to both the settings item and the company items.
        // The help text repeats the tooltip for assistive technology.
        item.Text = entry.Text;
        ToolTipService.SetToolTip(item, entry.ToolTip);
        AutomationProperties.SetHelpText(item, entry.ToolTip);
        return item;
    }

    /// <summary>Valitsee valikosta tulolaskuille käytettävän yrityksen.</summary>
    private void CompanyMenuCompany_Click(object sender, RoutedEventArgs e)
    {
        // Only radio items with a string key act here; any other sender is ignored.
        if (sender is not RadioMenuFlyoutItem { Tag: string key })
        {
            return;
        }
        AppServices.Current?.SelectCompany(key);
        // Clearing the cache forces the flyout to be rebuilt on the next update, even if the new
        // entries would compare equal to the old ones.
        _shownCompanyEntries = null;
        RefreshCompanyName();
    }

    /// <summary>Avaa asetukset uuden tilin lisäystä varten.</summary>
    private async void CompanyMenuSettings_Click(object sender, RoutedEventArgs e)
    {
        if (IsContentDialogOpen())
        {
            return;
        }
        try
        {
            // Opens the settings on the "procountor" page, where accounts are added.
            await ShowSettingsAtAsync("procountor");
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Asetusten avaus epäonnistui: {exception}");
            _viewModel.SetStatus("Asetuksia ei voitu avata: " + exception.Message, StatusSeverity.Error);
        }
    }

    private void AddReceiptLine_Click(object sender, RoutedEventArgs e)
    {
        if (IsContentDialogOpen())
        {
            return;
        }
        // AddLine can return null; then nothing is focused.
        var line = _viewModel.AddLine();
        if (line != null)
        {
            FocusLine(line);
        }
    }

    /// <summary>
    /// Siirtää kohdistuksen lisätyn rivin tekstikenttään. Kohdistus tehdään matalammalla prioriteetilla odottamalla lomakkeen
    /// päivitys, sillä uutta riviä ei ole vielä luotu.
    /// </summary>
    private void FocusLine(ReceiptLineViewModel line)
    {
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            try
            {
                // Forces a layout pass so the new item's container exists. ContainerFromItem still
                // returns null when the list has not realised the item, and then the focus step is
                // skipped.
                ReceiptLinesList.UpdateLayout();
                var container = ReceiptLinesList.ContainerFromItem(line);
                if (container is null)
                {
                    return;
                }
                // Takes the first TextBox in depth-first order inside the row's container.
                var textBox = FindDescendant<TextBox>(container);
                if (textBox is null)
                {
                    return;
                }
                textBox.Focus(FocusState.Keyboard);
                textBox.StartBringIntoView();
            }
            catch (Exception exception)
            {
                AppLog.Error($"[MainWindow] Rivin kohdistus epäonnistui: {exception.Message}");
            }
        });
    }

    /// <summary>Etsii visuaalipuun ensimmäisen halutun tyyppisen solmun rekursiivisesti.</summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Pre-order depth-first search: each child is tested before its own children. The first
        // match wins, and the result is null when the subtree holds no T. The recursion depth
        // equals the depth of the tree.
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T wanted)
            {
                return wanted;
            }
            var found = FindDescendant<T>(child);
            if (found is not null)
            {
                return found;
            }
        }
        return default;
    }

    /// <summary>
    /// True, kun ikkunassa näkyy vahvistus- tai asetusdialogi; yhtäaikaista toista dialogia ei avata (WinUI kaataa ikkunan).
    /// </summary>
    private bool IsContentDialogOpen()
    {
        // The own flag is checked first. The popup scan also catches ContentDialogs this flag does
        // not track, such as the settings dialog.
        if (_dialogOpen)
        {
            return true;
        }
        try
        {
            var xamlRoot = RootGrid?.XamlRoot;
            return xamlRoot is not null
                && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot)
                    .Any(popup => popup.Child is ContentDialog);
        }
        catch (Exception)
        {
            // If the popup query fails, the window is treated as having no open dialog, so the
            // action goes ahead.
            return false;
        }
    }

    /// <summary>Tallentaa kuitin Procountoriin.</summary>
    private async void SaveToProcountor_Click(object sender, RoutedEventArgs e)
    {
        if (IsContentDialogOpen())
        {
            return;
        }
        try
        {
            // Latausversio luetaan ennen tallennusta, jotta tallennuksen aikana vaihtunutta kuittia ei suljeta.
            var savedLoadVersion = _viewModel.ReceiptLoadVersion;
            // SaveAsync returns false on failure, which leaves the window open. On success the
            // card question is awaited first, so the close step never starts while that dialog is
            // showing.
            if (await _viewModel.SaveAsync())
            {
                await OfferToRememberCardAsync();
                await CloseAfterSuccessfulSaveAsync(savedLoadVersion);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Tallennus: odottamaton virhe: {exception}");
            // The exception may come after the voucher was already created, so the message asks
            // the user to check before trying again.
            _viewModel.SetStatus(
                "Tallennus epäonnistui odottamattoman virheen vuoksi: " + exception.Message
                    + " Tarkista Procountorista, tallentuiko tosite, ennen kuin yrität uudelleen.",
                StatusSeverity.Error);
        }
    }

    /// <summary>Lähettää epäonnistuneen liitteen uudelleen ilman uuden tositteen luomista.</summary>
    private async void RetryAttachment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Retries only the attachment through the view model; the voucher itself is not saved
            // again.
            await _viewModel.RetryAttachmentAsync();
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Liitteen uudelleenlähetys: {exception}");
            _viewModel.SetStatus("Liitteen lähetys epäonnistui: " + exception.Message, StatusSeverity.Error);
        }
    }

    /// <summary>Sulkee ikkunan tallennuksen varoituksen jälkeen, kun uutta kuittia ei alettu käsitellä.</summary>
    private void CloseAfterSave_Click(object sender, RoutedEventArgs e) => _ = TryCloseAsync();

    /// <summary>
    /// Ehdottaa tallennuksen jälkeen kortin muistamista, kun näkymämalli tarjoaa korttiehdotuksen.
    /// </summary>
    private async Task OfferToRememberCardAsync()
    {
        var suggestion = _viewModel.TakeCardSuggestion();
        var xamlRoot = RootGrid?.XamlRoot;
        // Returns without asking when there is no suggestion, when the window has no visual root
        // yet, or when another dialog of this window is open.
        if (suggestion is null || xamlRoot is null || _dialogOpen)
        {
            return;
        }
        _dialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Muistetaanko kortti?",
                Content = new TextBlock
                {
                    Text = $"Kortilla, jonka numero päättyy {suggestion.Last4Digits}, on tallennettu viimeiset 5 kuittia "
                        + $"maksutavalla {_viewModel.PaymentMethodLabel(suggestion.PaymentMethod)}. Jos ohjelma muistaa kortin, "
                        + "maksutapa valitaan jatkossa automaattisesti. Voit muuttaa sitä kohdassa Asetukset → Maksutavat.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460
                },
                PrimaryButtonText = "Muista kortti",
                SecondaryButtonText = "Älä koskaan muista tätä korttia",
                CloseButtonText = "Ei nyt",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };
            var answer = await dialog.ShowAsync();
            // Primary maps to Remember and Secondary to Never; closing the dialog in any other way
            // maps to Dismissed.
            var choice = answer switch
            {
                ContentDialogResult.Primary => CardSuggestionChoice.Remember,
                ContentDialogResult.Secondary => CardSuggestionChoice.Never,
                _ => CardSuggestionChoice.Dismissed
            };
            // Runs the resolution on the thread pool and awaits it, so _dialogOpen stays set until
            // the choice has been stored.
            await Task.Run(() => _viewModel.ResolveCardSuggestion(suggestion, choice));
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Kortin muistamisen kysymys epäonnistui: {exception.Message}");
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private async Task CloseAfterSuccessfulSaveAsync(int savedLoadVersion)
    {
        // A failed attachment that can still be retried keeps the window open so the retry button
        // stays available.
        if (_viewModel.CanRetryAttachment)
        {
            return;
        }

        // 1.5 seconds. The checks below are repeated after the delay because the state may change
        // meanwhile.
        await Task.Delay(CloseAfterSaveDelay);
        // Stops if a retry became possible, a new save started, or the load version shows that
        // another receipt was opened during the delay.
        if (_viewModel.CanRetryAttachment || _viewModel.IsSaving || !_viewModel.IsSameReceiptAfterSave(savedLoadVersion))
        {
            return;
        }
        // Only a clean form is hidden to the notification area. A dirty form, or a hide that
        // fails, falls through to TryCloseAsync, which asks for confirmation when there are edits.
        if (!_viewModel.IsDirty && TryHideUntilNextReceipt())
        {
            return;
        }
        await TryCloseAsync();
    }

    /// <summary>
    /// Piilottaa ikkunan ilmaisinalueelle odottamaan seuraavaa kuittia ja palauttaa, onnistuiko piilotus.
    /// </summary>
    private bool TryHideUntilNextReceipt()
    {
        // False when a dialog is open or when the window is already idle. The caller then closes
        // the window instead.
        if (IsContentDialogOpen() || _idleListener is not null)
        {
            return false;
        }
        // Null means listening for handoff requests could not begin. Without it the hidden window
        // could not receive the next receipt, so it is closed instead.
        var listener = IdleHandoffListener.TryStart(OnHandoffRequestAsync);
        if (listener is null)
        {
            return false;
        }
        TrayIcon? tray = null;
        try
        {
            // A tray icon that fails to build is logged and treated as missing.
            tray = new TrayIcon(TrayTooltip);
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Ilmaisinalueen kuvaketta ei voitu luoda: {exception.Message}");
        }
        // Ilman näkyvää ilmaisinalueen kuvaketta piilotettua ikkunaa ei saisi takaisin, joten ikkuna suljetaan.
        if (tray is null || !tray.IsVisible)
        {
            // Both objects are disposed on this path, so a failed hide leaves no listener or icon
            // behind.
            listener.Dispose();
            tray?.Dispose();
            return false;
        }
        // The idle state is stored only after every check has passed. WakeFromIdle and
        // ExitFromIdle test _idleListener to tell whether the window is idle.
        _idleListener = listener;
        _trayIcon = tray;
        // Tray events are queued onto the UI dispatcher. Open wakes the window without loading a
        // PDF; Exit closes it.
        tray.OpenRequested += () => _dispatcherQueue?.TryEnqueue(() => WakeFromIdle(pdfPath: null));
        tray.ExitRequested += () => _dispatcherQueue?.TryEnqueue(ExitFromIdle);

        // The window is hidden first and the view emptied afterwards. A failure while emptying is
        // logged, and the hide still counts as successful.
        AppWindow.Hide();
        try
        {
            ReleasePreview();
            _viewModel.ClearReceipt("Tulosta kuitti tulostimelle WeldeNor PDF tai avaa PDF-tiedosto (Avaa PDF…).");
            _viewModel.DeletePendingInboxPdfs();
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Piilotus: näkymän tyhjennys epäonnistui: {exception.Message}");
        }
        // One-shot timer; after IdleLifetime (15 minutes) it calls ExitFromIdle. LeaveIdle stops
        // it and drops it when the window wakes.
        _idleTimer = DispatcherQueue.CreateTimer();
        _idleTimer.Interval = IdleLifetime;
        _idleTimer.IsRepeating = false;
        _idleTimer.Tick += (_, _) => ExitFromIdle();
        _idleTimer.Start();
        return true;
    }

    /// <summary>
    /// Savutesti: odottaa halutessa kuitin näkymään ja piilottaa sitten ikkunan kuten onnistuneen tallennuksen jälkeen.
    /// </summary>
    internal async Task StartIdleSmokeAsync(bool waitForReceipt)
    {
        if (waitForReceipt)
        {
            // Polls every 500 ms for up to 3 minutes until loading has finished and a PDF is
            // shown, then waits another 3 s before scheduling inbox deletion and hiding.
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (DateTime.UtcNow < deadline && (_viewModel.IsLoading || !_viewModel.HasPdf))
            {
                await Task.Delay(500);
            }
            await Task.Delay(TimeSpan.FromSeconds(3));
            _viewModel.ScheduleInboxDeletionForSmokeTest();
        }
        // The result is ignored; a failed hide simply leaves the window visible.
        TryHideUntilNextReceipt();
    }

    /// <summary>
    /// Vie toisen ohjelman pyynnön UI-säikeen käsiteltäväksi ja palauttaa vastaanottamisen tuloksen: false, jos ikkunaa ei
    /// voitu herättää.
    /// </summary>
    private Task<bool> OnHandoffRequestAsync(string pdfPath)
    {
        // With RunContinuationsAsynchronously, whoever awaits the reply does not continue inline
        // on the UI thread inside the queued callback.
        var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reply is false when there is no queue or the callback cannot be queued, so the
        // requester learns that the window was not woken.
        if (_dispatcherQueue is null || !_dispatcherQueue.TryEnqueue(() => reply.TrySetResult(WakeFromIdle(pdfPath))))
        {
            reply.TrySetResult(false);
        }
        return reply.Task;
    }

    private bool WakeFromIdle(string? pdfPath)
    {
        // False when the window is no longer idle, for example after the timer has already closed
        // it or an earlier request woke it. The requester then knows the path was not taken.
        if (_idleListener is null)
        {
            return false;
        }
        // Idle state is torn down before showing, so the timer cannot close a window that is now
        // in use.
        LeaveIdle();
        AppWindow.Show();
        App.BringToFront(this);
        if (pdfPath != null)
        {
            // The PDF opens without being awaited, so the handoff reply is true once the window is
            // shown, whatever the load result.
            _ = OpenPdfAsync(pdfPath);
        }
        return true;
    }

    private void ExitFromIdle()
    {
        // Guards against a second exit, such as a tray Exit after the timer has already fired.
        if (_idleListener is null)
        {
            return;
        }
        LeaveIdle();
        // Skips the Closing checks, since the form was emptied when the window was hidden.
        _closeConfirmed = true;
        Close();
    }

    /// <summary>
    /// Each member is stopped or disposed and then set to null, so a repeated call does nothing.
    /// MainWindow_Closed calls it unconditionally.
    /// </summary>
    private void LeaveIdle()
    {
        _idleTimer?.Stop();
        _idleTimer = null;
        _trayIcon?.Dispose();
        _trayIcon = null;
        _idleListener?.Dispose();
        _idleListener = null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _ = TryCloseAsync();

    /// <summary>Estää ikkunan sulkemisen, jos tallennus on kesken tai kuittia on muokattu.</summary>
    private async void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // A close that is confirmed, or a form that is neither saving nor dirty, closes at once.
        if (_closeConfirmed || (!_viewModel.IsSaving && !_viewModel.IsDirty))
        {
            return;
        }
        // Cancel is set before the first await, because the Closing event reads it when the
        // handler returns synchronously. TryCloseAsync then decides and calls Close again with
        // _closeConfirmed set.
        args.Cancel = true;
        await TryCloseAsync();
    }

    /// <summary>Sulkee ikkunan ohjelmapäivityksen aikana ilman vahvistuskyselyjä.</summary>
    public void CloseForUpdate()
    {
        // Skips both the saving check and the dirty-form confirmation.
        _closeConfirmed = true;
        Close();
    }

    /// <summary>Kysyy vahvistuksen sulkemiselle, jos kuittia on muokattu eikä sitä ole tallennettu.</summary>
    private async Task TryCloseAsync()
    {
        try
        {
            // While saving, closing is refused with a warning and no dialog is shown.
            if (_viewModel.IsSaving)
            {
                _viewModel.SetStatus("Tallennus on kesken. Odota, että se valmistuu, ennen kuin suljet ikkunan.",
                    StatusSeverity.Warning);
                return;
            }
            if (_viewModel.IsDirty)
            {
                // ShowConfirmationAsync also returns false when another dialog is already open, so
                // in that case the close is cancelled too.
                var confirmed = await ShowConfirmationAsync(new ConfirmationRequest(
                    "Suljetaanko tallentamatta?",
                    "Kuittia on muokattu, eikä sitä ole tallennettu Procountoriin. Kuitin PDF jää koneelle, ja sen voi avata " +
                        "myöhemmin Avaa PDF -napilla.",
                    "Sulje tallentamatta",
                    "Peruuta"));
                if (!confirmed)
                {
                    return;
                }
            }
            _closeConfirmed = true;
            Close();
        }
        catch (Exception exception)
        {
            AppLog.Error("[MainWindow] Sulkeminen epäonnistui: " + exception.Message);
        }
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        try
        {
            // Cleanup order: idle listener, tray and timer, then the company subscription, the
            // view-model handlers, the preview, and finally the pending inbox PDFs. A failure is
            // logged and stops the remaining steps.
            LeaveIdle();
            DetachCompanyMenu();
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModel.ConfirmAsync = null;
            _previewHost?.Release();
            _viewModel.DeletePendingInboxPdfs();
        }
        catch (Exception exception)
        {
            AppLog.Error("[MainWindow] Sulkeminen: " + exception.Message);
        }
    }

    /// <summary>Näyttää vahvistusdialogin. Kaksi dialogia ei saa olla yhtaikaa auki, joten samaan aikaan auki oleva palauttaa false.</summary>
    private async Task<bool> ShowConfirmationAsync(ConfirmationRequest request)
    {
        // Without a visual root, or while another dialog is open, nothing is shown and false is
        // returned, which callers treat as not confirmed.
        if (RootGrid?.XamlRoot is not { } xamlRoot || _dialogOpen)
        {
            return false;
        }
        _dialogOpen = true;
        try
        {
            // DefaultButton is Close, so pressing Enter cancels the destructive choice rather than
            // confirming it.
            var dialog = new ContentDialog
            {
                Title = request.Title,
                Content = new TextBlock
                {
                    Text = request.Message,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460
                },
                PrimaryButtonText = request.PrimaryButtonText,
                CloseButtonText = request.CloseButtonText,
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };
            var result = await dialog.ShowAsync();
            // Only the primary button confirms. Closing the dialog counts as a refusal, and so
            // does an exception in the catch below.
            return result == ContentDialogResult.Primary;
        }
        catch (Exception exception)
        {
            AppLog.Error("[MainWindow] Vahvistusdialogi epäonnistui: " + exception.Message);
            return false;
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private void RootGrid_DragOver(object sender, DragEventArgs e)
    {
        // Any storage items are accepted while dragging. The file type is checked only on drop,
        // because the items are read asynchronously there.
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Avaa PDF";
            e.DragUIOverride.IsCaptionVisible = true;
        }
        else
        {
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
        }
    }

    private async void RootGrid_Drop(object sender, DragEventArgs e)
    {
        // Avoimen dialogin aikana pudotettua PDF:ää ei avata.
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems) || IsContentDialogOpen())
        {
            return;
        }
        // The deferral keeps the drag data readable across the await. It is completed in finally
        // before the PDF is opened, so the drop operation does not wait for recognition.
        var deferral = e.GetDeferral();
        string? path = null;
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Picks the first file whose type is ".pdf", compared case-insensitively. Example:
            // dropping "a.txt" together with "B.PDF" opens B.PDF; folders are skipped.
            path = items.OfType<Windows.Storage.StorageFile>().FirstOrDefault(f => string.Equals(f.FileType, ".pdf", StringComparison.OrdinalIgnoreCase))?.Path;
        }
        catch (Exception exception)
        {
            AppLog.Error("[MainWindow] Pudotetun tiedoston luku epäonnistui: " + exception.Message);
        }
        finally
        {
            deferral.Complete();
        }

        // A null path also results when reading the items failed, so the user gets the same hint
        // either way.
        if (string.IsNullOrWhiteSpace(path))
        {
            _viewModel.SetStatus("Vain PDF-tiedostoja voi avata. Pudota kuitin PDF-tiedosto ikkunaan.", StatusSeverity.Warning);
            return;
        }
        await OpenPdfAsync(path);
    }

    private void PreviewHost_PdfFileDropped(string path)
    {
        // Esikatselun yli pudotettu PDF avataan UI-säikeessä.
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Errors are logged only, since this callback has no caller to report them to.
                await OpenPdfAsync(path);
            }
            catch (Exception exception)
            {
                AppLog.Error("[MainWindow] Esikatseluun pudotetun PDF:n avaus: " + exception.Message);
            }
        });
    }

    private void PurchaseDatePicker_DateChanged(Microsoft.UI.Xaml.Controls.CalendarDatePicker sender, Microsoft.UI.Xaml.Controls.CalendarDatePickerDateChangedEventArgs args)
    {
        // Ignores the DateChanged event that SyncPurchaseDate itself raises, so the value does not
        // echo back.
        if (_isSyncingDate)
        {
            return;
        }
        // A cleared picker sets PurchaseDate to null. Otherwise only the date part is kept and the
        // time of day is dropped.
        _viewModel.PurchaseDate = args.NewDate?.Date;
    }

    /// <summary>Synkronoi päivämääräkentän näkymämallin ostopäivään.</summary>
    private void SyncPurchaseDate()
    {
        if (PurchaseDatePicker is null)
        {
            return;
        }
        // The Unspecified kind makes the DateTimeOffset constructor treat the value as local time,
        // so the picker shows the same calendar date as the view model.
        DateTimeOffset? wanted = _viewModel.PurchaseDate is { } date
            ? new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified))
            : null;
        DateTime? current = PurchaseDatePicker.Date?.Date;
        DateTime? target = wanted?.Date;
        // Dates are compared without time or offset, and an equal date skips the assignment so the
        // picker raises no needless change.
        if (current == target)
        {
            return;
        }
        _isSyncingDate = true;
        try
        {
            PurchaseDatePicker.Date = wanted;
        }
        finally
        {
            _isSyncingDate = false;
        }
    }

    private void PaymentMethodComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (PaymentMethodComboBox is null || _isSyncingPaymentMethod)
        {
            return;
        }
        // Tag holds the payment method code, and Content holds the label shown to the user.
        if (PaymentMethodComboBox.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem comboItem
            && comboItem.Tag is string paymentMethod)
        {
            _viewModel.PaymentMethod = paymentMethod;
            // Not awaited; TryPromptSaveCardAsync catches and reports its own errors.
            _ = TryPromptSaveCardAsync(paymentMethod);
        }
    }

    /// <summary>Synkronoi pääikkunan maksutapavalinnan näkymämallin arvoon.</summary>
    private void SyncPaymentMethodSelection()
    {
        if (PaymentMethodComboBox is null)
        {
            return;
        }
        var value = _viewModel.PaymentMethod;
        _isSyncingPaymentMethod = true;
        try
        {
            Microsoft.UI.Xaml.Controls.ComboBoxItem? selected = null;
            // A blank value leaves the selection null, which clears the combo box.
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Matches the Tag case-insensitively. A method missing from the current company's
                // list also results in no selection.
                selected = PaymentMethodComboBox.Items
                    .OfType<Microsoft.UI.Xaml.Controls.ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase));
            }
            // The selection is assigned only when it differs, so no SelectionChanged is raised for
            // the same item.
            if (!ReferenceEquals(PaymentMethodComboBox.SelectedItem, selected))
            {
                PaymentMethodComboBox.SelectedItem = selected;
            }
        }
        finally
        {
            _isSyncingPaymentMethod = false;
        }
    }

    /// <summary>
    /// Täyttää maksutapaluettelon valitun yrityksen kirjaussääntöjen valittavista maksutavoista.
    /// </summary>
    private void RefreshPaymentMethodComboBox()
    {
        if (PaymentMethodComboBox is null)
        {
            return;
        }
        // Clearing and refilling the items changes the selection, and the flag keeps those changes
        // from reaching the view model.
        _isSyncingPaymentMethod = true;
        try
        {
            PaymentMethodComboBox.Items.Clear();
            // Loads the posting rules of the company named in the settings, so the list follows
            // the company selection.
            var config = PostingRules.Load(AppSettings.GetProcountorCompanyName());
            _viewModel.NotePostingRulesLoaded();
            foreach (var rule in config.SelectablePaymentMethods)
            {
                PaymentMethodComboBox.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem
                {
                    Content = string.IsNullOrWhiteSpace(rule.Label) ? rule.PaymentMethod : rule.Label,
                    Tag = rule.PaymentMethod
                });
            }
        }
        finally
        {
            _isSyncingPaymentMethod = false;
        }
    }

    /// <summary>Täyttää valuuttavalikon yleisimmillä valuutoilla.</summary>
    private void RefreshCurrencyComboBox()
    {
        if (CurrencyComboBox is null)
        {
            return;
        }
        _isSyncingCurrency = true;
        try
        {
            // Rebuilding drops any extra code that SyncCurrencySelection added earlier.
            CurrencyComboBox.Items.Clear();
            foreach (var (code, label) in CommonCurrencies)
            {
                CurrencyComboBox.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = label, Tag = code });
            }
        }
        finally
        {
            _isSyncingCurrency = false;
        }
    }

    private void CurrencyComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (CurrencyComboBox is null || _isSyncingCurrency)
        {
            return;
        }
        if (CurrencyComboBox.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem comboItem
            && comboItem.Tag is string code)
        {
            // Only items with a string Tag write back to the view model.
            _viewModel.Currency = code;
        }
    }

    /// <summary>Synkronoi pääikkunan valuuttavalinnan näkymämallin arvoon.</summary>
    private void SyncCurrencySelection()
    {
        if (CurrencyComboBox is null)
        {
            return;
        }
        var code = _viewModel.Currency;
        if (string.IsNullOrWhiteSpace(code))
        {
            // A blank currency is shown as EUR; the view model's value is not changed.
            code = "EUR";
        }
        _isSyncingCurrency = true;
        try
        {
            // Case-insensitive Tag match, so a lower-case code finds its list item.
            var selected = CurrencyComboBox.Items
                .OfType<Microsoft.UI.Xaml.Controls.ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), code, StringComparison.OrdinalIgnoreCase));
            if (selected is null)
            {
                // Tuntematon koodi lisätään valinnaksi, jotta se näkyy eikä valinta vaihdu toiseen valuuttaan.
                selected = new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = code, Tag = code };
                // The added item stays in the list, so a later sync for the same code finds it by
                // Tag instead of adding it again.
                CurrencyComboBox.Items.Add(selected);
            }
            if (!ReferenceEquals(CurrencyComboBox.SelectedItem, selected))
            {
                CurrencyComboBox.SelectedItem = selected;
            }
        }
        finally
        {
            _isSyncingCurrency = false;
        }
    }

    /// <summary>
    /// Ehdottaa kuitin kortin tallentamista valitulle maksutavalle, kun korttia ei vielä tunneta ja korttilistassa on tilaa.
    /// </summary>
    private async Task TryPromptSaveCardAsync(string paymentMethod)
    {
        try
        {
            // Nothing happens without a payment method, without card digits on the receipt, or
            // when the digits do not normalise to exactly four characters.
            if (string.IsNullOrWhiteSpace(paymentMethod))
            {
                return;
            }
            var receipt = _viewModel.Receipt;
            var last4 = receipt?.CardLast4Digits;
            if (string.IsNullOrWhiteSpace(last4))
            {
                return;
            }
            // Normalised first, so the length check and the lookup compare the same form that is
            // later stored.
            last4 = SavedCards.NormalizeLast4(last4);
            if (last4.Length != 4)
            {
                return;
            }
            var config = SavedCards.Load();
            _viewModel.NoteSavedCardsLoaded();
            // With a load error the prompt is skipped entirely, so Save is never reached with a
            // list that failed to load.
            if (SavedCards.LastLoadError != null)
            {
                return;
            }
            // Jo korttilistassa oleva kortti ratkaistaan tunnistuksen aikana.
            if (SavedCards.FindByLast4(config, last4) != null)
            {
                return;
            }
            // Korttilistaan mahtuu enintään neljä korttia.
            if ((config.Cards?.Count ?? 0) >= 4)
            {
                return;
            }
            var rules = PostingRules.Load(AppSettings.GetProcountorCompanyName());
            _viewModel.NotePostingRulesLoaded();
            // Looks for the label among all the rules' payment methods, case-insensitively.
            // Without a match, or without a label, the code itself is shown in the question.
            var paymentLabel = rules.PaymentMethods?.FirstOrDefault(p =>
                string.Equals(p.PaymentMethod, paymentMethod, StringComparison.OrdinalIgnoreCase))?.Label ?? paymentMethod;
            if (!await ShowConfirmationAsync(new ConfirmationRequest(
                "Muistetaanko kortti?",
                $"Tallennetaanko kortti ****{last4} oletusmaksutavaksi ”{paymentLabel}”? Seuraavalla kerralla tämän " +
                    "kortin kuiteille ehdotetaan tätä maksutapaa automaattisesti.",
                "Tallenna kortti",
                "Ei")))
            {
                return;
            }
            // Creates the list when the loaded configuration has none, so the first card can be
            // added.
            config.Cards ??= new List<SavedCardEntry>();
            config.Cards.Add(new SavedCardEntry { Last4Digits = last4, PaymentMethod = paymentMethod });
            SavedCards.Save(config);
        }
        catch (System.IO.IOException exception)
        {
            // IO errors are shown as a warning without logging; any other exception is also logged
            // with its full details.
            _viewModel.SetStatus($"Korttia ei voitu tallentaa: {exception.Message}", StatusSeverity.Warning);
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Kortin tallennus epäonnistui: {exception}");
            _viewModel.SetStatus($"Korttia ei voitu tallentaa: {exception.Message}", StatusSeverity.Warning);
        }
    }

    /// <summary>Päivittää asetusten sallimat kululaskutyypit.</summary>
    public void RefreshEnabledExpenseTypes() => _viewModel.RefreshEnabledExpenseTypes();

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The view model can raise PropertyChanged from a worker thread, so the property name is
        // copied into a local and the handling is queued to the UI thread.
        if (!DispatcherQueue.HasThreadAccess)
        {
            var name = e.PropertyName;
            DispatcherQueue.TryEnqueue(() => HandleViewModelChange(name));
            return;
        }
        HandleViewModelChange(e.PropertyName);
    }

    private void HandleViewModelChange(string? propertyName)
    {
        try
        {
            // Maps property names to the update methods. Properties not listed here change nothing
            // in the code-behind.
            switch (propertyName)
            {
                case nameof(ReceiptViewModel.PdfPreviewUri):
                case nameof(ReceiptViewModel.IsPdfPreviewAvailable):
                case nameof(ReceiptViewModel.HasPdf):
                    // Not awaited; RefreshPreviewAsync catches its own errors and falls back to
                    // disabling the preview.
                    _ = RefreshPreviewAsync();
                    break;
                case nameof(ReceiptViewModel.HasPdfPreviewTransientError):
                case nameof(ReceiptViewModel.PdfPreviewTransientErrorMessage):
                    UpdatePreviewVisibility();
                    break;
                case nameof(ReceiptViewModel.PaymentMethod):
                    SyncPaymentMethodSelection();
                    break;
                case nameof(ReceiptViewModel.Currency):
                    SyncCurrencySelection();
                    // The currency warning bar depends on the currency, so the receipt info bars
                    // are updated too.
                    UpdateReceiptInfoBars();
                    break;
                case nameof(ReceiptViewModel.PurchaseDate):
                    SyncPurchaseDate();
                    break;
                case nameof(ReceiptViewModel.Receipt):
                    // A new receipt can change the payment method, currency and date at once, so
                    // all three controls are synced again.
                    SyncPaymentMethodSelection();
                    SyncCurrencySelection();
                    SyncPurchaseDate();
                    UpdateReceiptInfoBars();
                    break;
                case nameof(ReceiptViewModel.StatusMessage):
                case nameof(ReceiptViewModel.HasPendingAttachments):
                case nameof(ReceiptViewModel.IsBusy):
                case nameof(ReceiptViewModel.StatusSeverity):
                case nameof(ReceiptViewModel.PendingAttachmentsMessage):
                case nameof(ReceiptViewModel.CanRetryAttachment):
                case nameof(ReceiptViewModel.ShowCloseAfterSave):
                    UpdateStatusInfoBar();
                    break;
                case nameof(ReceiptViewModel.StartupWarning):
                case nameof(ReceiptViewModel.SettingsLoadWarning):
                    UpdateWarningInfoBars();
                    break;
                case nameof(ReceiptViewModel.PeriodNotice):
                case nameof(ReceiptViewModel.LedgerCheckMessage):
                case nameof(ReceiptViewModel.ReviewNotes):
                case nameof(ReceiptViewModel.ValidationSummary):
                case nameof(ReceiptViewModel.IsForeignCurrency):
                case nameof(ReceiptViewModel.ShowExpenseClaimInfo):
                    UpdateReceiptInfoBars();
                    break;
                case nameof(ReceiptViewModel.IsExpenseClaimAllowed):
                    UpdateExpenseClaimAvailability();
                    break;
                case nameof(ReceiptViewModel.PdfFileName):
                    UpdateTitle();
                    break;
                case nameof(ReceiptViewModel.SponsorLogoPath):
                    UpdateSponsorLogoAsync();
                    break;
            }
        }
        catch (Exception exception)
        {
            // Failures are logged together with the property name, and the other updates keep
            // running.
            AppLog.Error($"[MainWindow] Näkymän päivitys ({propertyName}) epäonnistui: {exception.Message}");
        }
    }
 
    private void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes at once, so the setup below runs a single time.
        RootGrid.Loaded -= RootGrid_Loaded;
        // Ikkunan näytetarkkuus muuttuu siirrettäessä ikkuna toiselle näytölle: päivitetään logon piirtokoko.
        var xamlRoot = RootGrid.XamlRoot;
        if (xamlRoot != null)
        {
            xamlRoot.Changed += (changedRoot, args) =>
            {
                // XamlRoot.Changed fires for several reasons. The logo is decoded again only when
                // one is shown and the rasterization scale really differs.
                if (_shownSponsorLogo != null && changedRoot.RasterizationScale != _shownSponsorLogoScale)
                {
                    _ = UpdateSponsorLogoAsync();
                }
            };
        }
        // Logo sijoitetaan vasta asettelun valmistuttua sekä muutosten jälkeen.
        TopBar.SizeChanged += (_, _) => PlaceSponsorLogo();
        // Any change in the width of the bar or its sides moves the logo again, because PlaceLogo
        // depends on all three widths.
        TopBarLeft.SizeChanged += (_, _) => PlaceSponsorLogo();
        TopBarRight.SizeChanged += (_, _) => PlaceSponsorLogo();
        // Now the XamlRoot is known, the logo can be decoded at physical pixel size.
        _ = UpdateSponsorLogoAsync();
        // The privacy notice needs the XamlRoot and is shown only when the services ask for it at
        // startup.
        if (xamlRoot != null && AppServices.ShouldShowPrivacyNoticeAtStartup)
        {
            _ = ShowStartupPrivacyNoticeAsync(xamlRoot);
        }
    }

    /// <summary>Tietosuojailmoitus käynnistyksessä; vastaus tallennetaan, suljettu ikkuna kysytään uudelleen.</summary>
    private async Task ShowStartupPrivacyNoticeAsync(XamlRoot xamlRoot)
    {
        // Without services, or while another dialog is open, the notice is not shown this time.
        if (AppServices.Current is not { } services || _dialogOpen)
        {
            return;
        }
        _dialogOpen = true;
        try
        {
            // Only an answer that is not null is stored; a null result leaves privacy acceptance
            // unchanged.
            if (await Settings.PrivacyNotice.ShowDialogAsync(xamlRoot, services.LicenseStatus.Tier) is { } accepted)
            {
                services.SetPrivacyAccepted(accepted);
            }
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    /// <summary>Sijoittaa yläpalkin logon ja tiedostonimen niin, että logo ei leikkaa tiedostonimeä.</summary>
    private void PlaceSponsorLogo()
    {
        // Without a logo, the file name may use the full width.
        if (_shownSponsorLogo is null || SponsorLogoImage.Source is null)
        {
            PdfFileNameText.MaxWidth = double.PositiveInfinity;
            return;
        }
        // TopBarLayout computes the left margin, whether the logo fits and the widest file name
        // allowed, from the bar, logo and side widths.
        var placement = TopBarLayout.PlaceLogo(TopBar.ActualWidth, _sponsorLogoWidth, TopBarLeft.ActualWidth, TopBarRight.ActualWidth);
        SponsorLogoImage.Margin = new Thickness(placement.Left, 0, 0, 0);
        SponsorLogoImage.Visibility = placement.Visible ? Visibility.Visible : Visibility.Collapsed;
        PdfFileNameText.MaxWidth = placement.FileNameMaxWidth;
    }

    /// <summary>Näyttää tilitoimiston logon yläpalkissa, jos sellainen on asetettu.</summary>
    private async Task UpdateSponsorLogoAsync()
    {
        try
        {
            var logoPath = _viewModel.SponsorLogoPath;
            // A missing setting or a missing file clears the cache, the image and the visibility,
            // and gives the file name its width back.
            if (logoPath is null || !File.Exists(logoPath))
            {
                _shownSponsorLogo = null;
                SponsorLogoImage.Source = null;
                SponsorLogoImage.Visibility = Visibility.Collapsed;
                PlaceSponsorLogo();
                return;
            }
            var bytes = await File.ReadAllBytesAsync(logoPath);
            // Null before the image is in the visual tree; CreateLogoBitmapAsync then decodes in
            // logical units.
            var scale = SponsorLogoImage.XamlRoot?.RasterizationScale;
            // Avain sisältää sisällön tiivisteen, koska logon tiedostonimi voi pysyä samana sen vaihtuessa. Näytön
            // vaihto taas muuttaa vain piirtoskaalausta, jolloin kuva puretaan uuden skaalauksen mukaan.
            var key = logoPath + ":" + Convert.ToHexString(SHA256.HashData(bytes));
            // Skips the decode when the content, the scale and the image are all unchanged.
            // Example: the same file overwritten with a new picture changes the hash, so it is
            // decoded again.
            if (key == _shownSponsorLogo && scale == _shownSponsorLogoScale && SponsorLogoImage.Source != null)
            {
                return;
            }
            // Decoded before the cache fields are updated, so an exception leaves them for the
            // catch block to reset.
            var bitmap = await CreateLogoBitmapAsync(bytes, SponsorLogoMaxWidth, SponsorLogoHeight, scale);
            _shownSponsorLogo = key;
            _shownSponsorLogoScale = scale;
            // The layout width is computed from the image bytes in logical units, independent of
            // the decode scale.
            _sponsorLogoWidth = TopBarLayout.LogoWidth(bytes, SponsorLogoMaxWidth, SponsorLogoHeight);
            SponsorLogoImage.Source = bitmap;
            PlaceSponsorLogo();
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Tilitoimiston logoa ei voitu näyttää: {exception.GetType().Name}");
            // Clearing the key makes the next attempt decode again; the image is collapsed, and
            // the file name gets the width back through PlaceSponsorLogo.
            _shownSponsorLogo = null;
            SponsorLogoImage.Visibility = Visibility.Collapsed;
            PlaceSponsorLogo();
        }
    }

    /// <summary>
    /// Purkaa logon bittikartaksi enimmäiskokoon. Kun piirtoskaalaus tunnetaan, koko lasketaan fyysisinä pikseleinä.
    /// </summary>
    internal static async Task<BitmapImage> CreateLogoBitmapAsync(byte[] bytes, double maxWidth, double maxHeight, double? scale)
    {
        // With a known scale the decode size is in device pixels, so the logo stays sharp on
        // high-DPI screens.
        var bitmap = new BitmapImage
        {
            DecodePixelType = scale is null ? DecodePixelType.Logical : DecodePixelType.Physical
        };
        // LogoDecodeSize yields a positive width, or else a height. Only one dimension is set, so
        // the bitmap keeps its aspect ratio.
        var (width, height) = LicenseDisplay.LogoDecodeSize(bytes, maxWidth, maxHeight, scale ?? 1);
        if (width > 0)
        {
            bitmap.DecodePixelWidth = width;
        }
        else
        {
            bitmap.DecodePixelHeight = height;
        }
        // The memory stream is disposed only after SetSourceAsync has finished reading it.
        using var stream = new MemoryStream(bytes);
        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        return bitmap;
    }

    /// <summary>Näyttää tallennuksen tilaviestin ja edistymispalkin tilapalkissa.</summary>
    private void UpdateStatusInfoBar()
    {
        var message = _viewModel.StatusMessage;
        // The bar stays open when there is no message but attachments are still pending.
        StatusInfoBar.IsOpen = !string.IsNullOrWhiteSpace(message) || _viewModel.HasPendingAttachments;
        // The pending-attachment text goes on a new line after the status message; when the
        // message is null, only the newline and the pending text remain.
        StatusInfoBar.Message = _viewModel.HasPendingAttachments
            ? $"{message}\n{_viewModel.PendingAttachmentsMessage}"
            : message;
        StatusInfoBar.Severity = ToInfoBarSeverity(_viewModel.StatusSeverity);
        StatusProgressBar.Visibility = _viewModel.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        RetryAttachmentButton.Visibility = _viewModel.CanRetryAttachment ? Visibility.Visible : Visibility.Collapsed;
        // The retry button and the attachment choice are disabled while busy, so a retry cannot
        // start during another operation.
        RetryAttachmentButton.IsEnabled = !_viewModel.IsBusy;
        PendingAttachmentComboBox.IsEnabled = !_viewModel.IsBusy;
        CloseAfterSaveButton.Visibility = _viewModel.ShowCloseAfterSave && !_viewModel.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        // The extras row is shown only when at least one of its three parts is visible.
        StatusExtras.Visibility = StatusProgressBar.Visibility == Visibility.Visible
            || RetryAttachmentButton.Visibility == Visibility.Visible
            || CloseAfterSaveButton.Visibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Näyttää tai piilottaa käynnistyksen ja asetusten latauksen varoitukset. Varoitus avataan uudelleen vain sen muuttuessa.
    /// </summary>
    private void UpdateWarningInfoBars()
    {
        var startup = _viewModel.StartupWarning;
        // Ordinal comparison with the last text shown. A bar the user closed stays closed until
        // its text changes; a new text reopens it, and a blank text closes it.
        if (!string.Equals(startup, _shownStartupWarning, StringComparison.Ordinal))
        {
            _shownStartupWarning = startup;
            StartupWarningInfoBar.Message = startup ?? string.Empty;
            StartupWarningInfoBar.IsOpen = !string.IsNullOrWhiteSpace(startup);
        }
        var settings = _viewModel.SettingsLoadWarning;
        if (!string.Equals(settings, _shownSettingsWarning, StringComparison.Ordinal))
        {
            _shownSettingsWarning = settings;
            SettingsWarningInfoBar.Message = settings ?? string.Empty;
            SettingsWarningInfoBar.IsOpen = !string.IsNullOrWhiteSpace(settings);
        }
    }

    private void StartupWarningInfoBar_Closed(Microsoft.UI.Xaml.Controls.InfoBar sender, Microsoft.UI.Xaml.Controls.InfoBarClosedEventArgs args)
    {
        // Käyttäjän sulkema varoitus kuitataan, eikä se enää näy uudelleen.
        if (args.Reason == Microsoft.UI.Xaml.Controls.InfoBarCloseReason.CloseButton)
        {
            _viewModel.StartupWarning = null;
        }
    }

    /// <summary>
    /// Näyttää kuittia koskevat InfoBarit.
    /// </summary>
    private void UpdateReceiptInfoBars()
    {
        var notes = _viewModel.ReviewNotes;
        if (!string.Equals(notes, _shownReviewNotes, StringComparison.Ordinal))
        {
            _shownReviewNotes = notes;
            ReviewNotesInfoBar.Message = notes ?? string.Empty;
            ReviewNotesInfoBar.IsOpen = !string.IsNullOrWhiteSpace(notes);
        }
        // Validation and currency bars are not cached; they follow the view model on every update
        // and reopen when still relevant.
        ValidationInfoBar.Message = _viewModel.ValidationSummary;
        ValidationInfoBar.IsOpen = _viewModel.HasValidationErrors;
        CurrencyInfoBar.Message = _viewModel.CurrencyWarningText;
        CurrencyInfoBar.IsOpen = _viewModel.IsForeignCurrency;
        var ledger = _viewModel.LedgerCheckMessage;
        if (!string.Equals(ledger, _shownLedgerMessage, StringComparison.Ordinal))
        {
            _shownLedgerMessage = ledger;
            LedgerCheckInfoBar.Message = ledger ?? string.Empty;
            LedgerCheckInfoBar.IsOpen = !string.IsNullOrWhiteSpace(ledger);
        }
        var period = _viewModel.PeriodNotice;
        if (!string.Equals(period, _shownPeriodNotice, StringComparison.Ordinal))
        {
            _shownPeriodNotice = period;
            PeriodInfoBar.Message = period ?? string.Empty;
            PeriodInfoBar.IsOpen = !string.IsNullOrWhiteSpace(period);
        }
        // Also set on every update, straight from the view model.
        ExpenseClaimInfoBar.IsOpen = _viewModel.ShowExpenseClaimInfo;
    }

    private void UpdateExpenseClaimAvailability()
    {
        // A null tooltip removes the hint when expense claims are allowed.
        ToolTipService.SetToolTip(ExpenseClaimRadioWrapper,
            _viewModel.IsExpenseClaimAllowed ? null : "Kululaskut eivät sisälly tilaukseesi.");
    }

    private void UpdateTitle()
    {
        var fileName = _viewModel.PdfFileName;
        // Without a file name, the window shows the application's generic title.
        Title = string.IsNullOrWhiteSpace(fileName) ? "WeldeNor – kuitin tiliöinti" : fileName + " – WeldeNor";
    }

    /// <summary>
    /// Any other severity value maps to Informational.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.InfoBarSeverity ToInfoBarSeverity(StatusSeverity severity) => severity switch
    {
        StatusSeverity.Success => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
        StatusSeverity.Warning => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning,
        StatusSeverity.Error => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
        _ => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational
    };

    private async Task RefreshPreviewAsync()
    {
        try
        {
            // Visibility is updated after the navigation, so the host is shown only once the new
            // PDF is loading.
            await UpdatePdfPreviewAsync();
            UpdatePreviewVisibility();
        }
        catch (Exception exception)
        {
            AppLog.Error("[MainWindow] Esikatselu: " + exception.Message);
            try
            {
                // The fallback tells the user that preview is unavailable while bookkeeping still
                // works; its own failure is swallowed.
                _viewModel.DisablePdfPreview("Esikatselua ei voi näyttää. Asenna Microsoft Edge WebView2 (go.microsoft.com/fwlink/p/?LinkId=2124703). Tiliöinti toimii silti.");
            }
            catch
            {
                // Varakäsittely ei saa kaataa ohjelmaa.
            }
        }
    }

    /// <summary>
    /// Irrottaa ja vapauttaa PDF-esikatselun.
    /// </summary>
    private void ReleasePreview()
    {
        // The field is cleared and the drop handler removed before Release, so a late drop event
        // does not reach a released host.
        var host = _previewHost;
        if (host is null)
        {
            return;
        }
        _previewHost = null;
        host.PdfFileDropped -= PreviewHost_PdfFileDropped;
        host.Release();
    }

    private void UpdatePreviewVisibility()
    {
        if (PreviewPlaceholder is null || PreviewUnavailableText is null || PdfWebViewHost is null || PreviewTransientInfoBar is null)
        {
            return;
        }
        // Three states: without a PDF the placeholder shows; with a PDF but no preview the
        // unavailable text shows; with both the web view host shows. The transient error bar can
        // open only in the last state.
        var hasPdf = _viewModel.HasPdf;
        var hasPreview = _viewModel.IsPdfPreviewAvailable;
        PreviewPlaceholder.Visibility = hasPdf ? Visibility.Collapsed : Visibility.Visible;
        PreviewUnavailableText.Visibility = hasPdf && !hasPreview ? Visibility.Visible : Visibility.Collapsed;
        PdfWebViewHost.Visibility = hasPdf && hasPreview ? Visibility.Visible : Visibility.Collapsed;
        _previewHost?.SetVisibility(hasPdf && hasPreview ? Visibility.Visible : Visibility.Collapsed);
        PreviewTransientInfoBar.Message = _viewModel.PdfPreviewTransientErrorMessage;
        PreviewTransientInfoBar.IsOpen = hasPdf && hasPreview && _viewModel.HasPdfPreviewTransientError;
    }

    private async Task UpdatePdfPreviewAsync()
    {
        var uri = _viewModel.PdfPreviewUri;
        // With no preview available, or no URI, the existing host is only hidden and kept for the
        // next PDF.
        if (!_viewModel.IsPdfPreviewAvailable || uri is null)
        {
            _previewHost?.SetVisibility(Visibility.Collapsed);
            return;
        }
        // Rikkoutunut esikatselu vapautetaan ja luodaan uudelleen.
        if (_previewHost?.IsBroken == true)
        {
            // A broken host is released here, so the check below builds a new one.
            ReleasePreview();
        }
        if (_previewHost is null)
        {
            _previewHost = new PdfPreviewHost(PdfWebViewHost, _viewModel);
            _previewHost.PdfFileDropped += PreviewHost_PdfFileDropped;
        }
        // Navigation is awaited, and visibility is updated again once it has finished.
        await _previewHost.NavigateAsync(uri);
        UpdatePreviewVisibility();
    }

    private void TrySetInitialSize()
    {
        try
        {
            // Uses the work area of the display the window is on, falling back to the primary
            // display.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            // 92% of the work area, capped at 1440 by 940. Example: a 1920 by 1040 area gives 1440
            // by 940, placed at X+240 and Y+50.
            var targetWidth = Math.Min(1440, (int)(area.Width * 0.92));
            var targetHeight = Math.Min(940, (int)(area.Height * 0.92));
            // On screens smaller than 800 by 560 after scaling, the system's default size and
            // position are kept.
            if (targetWidth < 800 || targetHeight < 560)
            {
                return;
            }
            AppWindow.Resize(new SizeInt32(targetWidth, targetHeight));
            AppWindow.Move(new PointInt32(area.X + (area.Width - targetWidth) / 2, area.Y + (area.Height - targetHeight) / 2));
        }
        catch (Exception exception)
        {
            AppLog.Error("[MainWindow] Ikkunan koon asetus epäonnistui: " + exception.Message);
        }
    }

    /// <summary>
    /// Avaa tiedostonvalitsimen ja lataa valitun PDF:n lomakkeelle.
    /// </summary>
    private async Task OpenPdfBrowseAsync()
    {
        if (IsContentDialogOpen())
        {
            return;
        }
        try
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                ViewMode = PickerViewMode.List
            };
            picker.FileTypeFilter.Add(".pdf");
            // Desktop apps must tie the picker to the window handle before showing it.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            // Null when the user cancels the picker; nothing is changed.
            if (file is null)
            {
                return;
            }
            await OpenPdfAsync(file.Path);
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] Tiedostovalinta epäonnistui: {exception}");
            _viewModel.SetStatus("Tiedoston valinta epäonnistui: " + exception.Message, StatusSeverity.Error);
        }
    }

    /// <summary>
    /// Avaa PDF-kuitin lomakkeelle. Palauttaa false, jos avausta ei tehty.
    /// </summary>
    public async Task<bool> OpenPdfAsync(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            return false;
        }
        // A PDF is not opened during a save, so the save keeps the receipt it started with.
        if (_viewModel.IsSaving)
        {
            _viewModel.SetStatus("Tallennus on kesken. Avaa uusi PDF, kun tallennus on valmis.", StatusSeverity.Warning);
            return false;
        }
        // Paths are compared case-insensitively, so the same file with a different letter case
        // counts as a re-recognition.
        var sameFile = string.Equals(_viewModel.PdfPath, pdfPath, StringComparison.OrdinalIgnoreCase);
        if (_viewModel.IsDirty)
        {
            // Saman PDF:n avaaminen tunnistaa kuitin uudelleen ja korvaa lomakkeen muutokset.
            var confirmed = await ShowConfirmationAsync(new ConfirmationRequest(
                sameFile ? "Tunnista kuitti uudelleen?" : "Avataanko toinen kuitti?",
                sameFile
                    ? "Lomakkeelle tehdyt muutokset korvataan uudella tunnistuksella."
                    : "Nykyistä kuittia on muokattu, eikä sitä ole tallennettu. Muutokset menetetään, mutta kuitin PDF " +
                        "jää koneelle.",
                sameFile ? "Tunnista uudelleen" : "Avaa uusi kuitti",
                "Peruuta"));
            if (!confirmed)
            {
                return false;
            }
        }
        try
        {
            // Load errors are shown in the status bar. The method still returns true, because true
            // means that the load was attempted, not that it succeeded.
            await _viewModel.LoadAsync(pdfPath);
        }
        catch (Exception exception)
        {
            AppLog.Error($"[MainWindow] PDF:n avaus epäonnistui: {exception}");
            _viewModel.SetStatus("PDF:n avaaminen epäonnistui: " + exception.Message, StatusSeverity.Error);
        }
        return true;
    }
}
