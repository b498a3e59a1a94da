/*
 * Builds and runs a modal settings dialog: a navigation list on the left picks one page from a
 * fixed list, and that page's root is shown in a scroll area on the right, with an error bar above
 * both. ShowAsync subscribes to service and window events and shows the dialog. After the dialog
 * closes, it rebuilds the extractor, and the Procountor client when flagged, if any save ran, then
 * unsubscribes in a finally block. The primary button validates each page in order, then saves all
 * pages and merges rule edits into freshly loaded posting rules. SettingsContext is the state
 * every page shares, and Reload swaps it and the pages while the dialog stays open.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.UI.Services;
using Windows.Foundation;

namespace WeldeNor.UI.Settings;

internal sealed class SettingsDialog
{
    private readonly ListView _nav;
    private readonly ScrollArea _host;
    private readonly InfoBar _errorBar;
    private readonly Grid _layout;
    private SettingsContext _context;
    private List<SettingsPage> _pages;
    /// <summary>
    /// Set when any page reports Procountor changes before saving, or on Reload; ShowAsync uses it
    /// to decide whether to rebuild the Procountor client and to fill the result.
    /// </summary>
    private bool _procountorChanged;
    /// <summary>
    /// Becomes true once any page's Save starts, even if a later save throws, so closing with
    /// Cancel afterwards still triggers the rebuilds.
    /// </summary>
    private bool _anySaveRan;

    public SettingsDialog(AppServices services, IShellState shell, XamlRoot xamlRoot, DispatcherQueue dispatcher)
    {
        // The context must exist first because every page takes it in its constructor, and the nav
        // items are built from the pages.
        _context = CreateContext(services, shell, xamlRoot, dispatcher);
        _pages = CreatePages(_context);

        _nav = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Width = 190
        };

        foreach (var page in _pages)
        {
            // Pages are looked up by list index, not by this tag, so item order must match _pages
            // order.
            _nav.Items.Add(new ListViewItem { Content = page.Title, Tag = page.Key });
        }

        // Navigate relies on this handler to show the page when it changes SelectedIndex.
        _nav.SelectionChanged += (_, _) => ShowSelectedPage();

        _host = new ScrollArea(null);
        _host.Viewer.Padding = new Thickness(16, 0, 12, 8);

        _errorBar = SettingsUi.InfoBar();
        _errorBar.Severity = InfoBarSeverity.Error;

        _layout = new Grid { ColumnSpacing = 4 };
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Row 0 has auto height and holds the error bar across both columns; row 1 holds the nav
        // in column 0 and the page host in the star-sized column.
        Grid.SetColumnSpan(_errorBar, 2);
        Grid.SetRow(_nav, 1);
        Grid.SetRow(_host, 1);
        Grid.SetColumn(_host, 1);

        _layout.Children.Add(_errorBar);
        _layout.Children.Add(_nav);
        _layout.Children.Add(_host);
    }

    public async Task<SettingsDialogResult> ShowAsync(string? initialPageKey)
    {
        var services = _context.Services;
        // Captured before showing so the result can report whether AI extraction became available
        // during this session.
        var keyWasAvailable = services.IsAiExtractionAvailable;
        services.StateChanged += OnServicesStateChanged;
        services.PreparedConnectionApplied += OnPreparedConnectionApplied;
        _context.XamlRoot.Changed += OnXamlRootChanged;
        try
        {
            ApplySize();
            // With no key the first page opens; an unknown key also falls back to index 0 inside
            // Navigate.
            Navigate(initialPageKey ?? _pages[0].Key);

            var dialog = new ContentDialog
            {
                XamlRoot = _context.XamlRoot,
                Title = "Asetukset",
                Content = _layout,
                PrimaryButtonText = "Tallenna",
                CloseButtonText = "Peruuta",
                DefaultButton = ContentDialogButton.Primary
            };

            // Both the theme resources and the properties are raised so the dialog can grow to the
            // size ApplySize gives the layout.
            dialog.Resources["ContentDialogMaxWidth"] = 1200d;
            dialog.Resources["ContentDialogMaxHeight"] = 1200d;
            dialog.MaxWidth = 1200d;
            dialog.MaxHeight = 1200d;
            dialog.PrimaryButtonClick += OnPrimaryButtonClick;

            var result = await dialog.ShowAsync();
            var saved = result == ContentDialogResult.Primary;
            // A cancelled dialog still rebuilds if a save ran earlier, for example a save that
            // failed part-way or a Reload, because those settings may already be stored.
            if (saved || _anySaveRan)
            {
                services.RebuildExtractor();
                if (_procountorChanged)
                    services.RebuildProcountorClient();

                services.OnUi(shell =>
                {
                    shell.RefreshEnabledExpenseTypes();
                    shell.RefreshVatStatusOptions();
                });
            }

            // The second value is true only when AI extraction was unavailable at open and is
            // available now; the third repeats the condition that rebuilt the Procountor client.
            return new SettingsDialogResult(saved, !keyWasAvailable && services.IsAiExtractionAvailable,
                (saved || _anySaveRan) && _procountorChanged);
        }
        finally
        {
            // Signals the current context; if Reload replaced the context, the earlier one was
            // already signalled there.
            _context.RaiseWindowClosed();
            services.StateChanged -= OnServicesStateChanged;
            services.PreparedConnectionApplied -= OnPreparedConnectionApplied;
            _context.XamlRoot.Changed -= OnXamlRootChanged;
        }
    }

    /// <summary>
    /// Wires the dialog's Navigate and Reload into the context so pages can switch pages or rebuild
    /// everything.
    /// </summary>
    private SettingsContext CreateContext(AppServices services, IShellState shell, XamlRoot xamlRoot, DispatcherQueue dispatcher)
    {
        return new SettingsContext(services, shell, xamlRoot, dispatcher)
        {
            Navigate = Navigate,
            ReloadAll = Reload
        };
    }

    private static List<SettingsPage> CreatePages(SettingsContext context)
    {
        var pages = new List<SettingsPage>
        {
            new SubscriptionPage(context),
            new ProcountorPage(context, null, null, null),
            new AiPage(context),
            new ExpenseTypesPage(context),
            new PaymentMethodsPage(context),
            new ExpenseClaimsPage(context),
            new AdvancedPage(context),
            new MaintenancePage(context),
            new AboutPage(context)
        };

        // The closure captures this list, so each context only sees unsaved rule changes from its
        // own pages.
        context.HasUnsavedRuleChanges = () => pages.Any(p => p.HasRulesChanges);

        return pages;
    }

    /// <summary>
    /// Signals the old context, sets both flags so closing rebuilds the extractor and the
    /// Procountor client, then creates a new context carrying the notice, along with new pages. The
    /// nav items are kept, so CreatePages must return pages in the same order.
    /// </summary>
    private void Reload(SettingsNotice notice)
    {
        var previous = _context;
        previous.RaiseWindowClosed();
        _anySaveRan = true;
        _procountorChanged = true;

        _context = CreateContext(previous.Services, previous.Shell, previous.XamlRoot, previous.Dispatcher);
        _context.Notice = notice;
        _pages = CreatePages(_context);
        Navigate(notice.PageKey);
    }

    private void Navigate(string key)
    {
        // A key that differs only in letter case still matches.
        int index = _pages.FindIndex(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = 0;
        }

        // Assigning the current index raises no SelectionChanged, so the page is shown directly;
        // this also puts fresh page roots in the host after Reload.
        if (_nav.SelectedIndex == index)
        {
            ShowSelectedPage();
        }
        else
        {
            _nav.SelectedIndex = index;
        }

        var page = _pages[index];
        // Exceptions from OnRequested are logged and swallowed so navigation itself never fails.
        try
        {
            page.OnRequested();
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Settings] Osion {page.Key} avaus pyynnöstä: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void ShowSelectedPage()
    {
        int index = _nav.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected.
        if (index < 0 || index >= _pages.Count)
        {
            return;
        }

        var page = _pages[index];
        _host.Content = page.Root;
        _host.ScrollToTop();

        try
        {
            page.OnShown();
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Settings] Osion {page.Key} avaus: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        SettingsUi.Hide(_errorBar);

        // Pages validate in list order; the first error cancels the close, switches to that page
        // and shows the message both on the page and in the bar.
        foreach (var page in _pages)
        {
            var error = page.Validate();
            if (error is not null)
            {
                args.Cancel = true;
                Navigate(page.Key);
                page.ShowError(error);
                SettingsUi.Show(_errorBar, InfoBarSeverity.Error, error, "Tarkista kohta " + page.Title);
                return;
            }
        }

        try
        {
            // Read before any Save runs and OR-ed in so a flag already set by Reload is kept.
            _procountorChanged |= _pages.Any(p => p.ChangesProcountor);

            foreach (var page in _pages)
            {
                // Set inside the loop so a save that throws part-way still counts as having run.
                _anySaveRan = true;
                page.Save();
            }

            // Rules are loaded once for the current company key, each changed page writes its
            // edits onto that copy, and one save stores them all.
            if (_pages.Any(p => p.HasRulesChanges))
            {
                var rules = PostingRules.Load(_context.RulesCompanyKey);
                foreach (var page in _pages.Where(p => p.HasRulesChanges))
                {
                    page.ApplyToRules(rules);
                }

                PostingRules.Save(rules, _context.RulesCompanyKey);
            }
        }
        catch (Exception ex)
        {
            // The dialog stays open; pages saved before the failure remain saved.
            args.Cancel = true;
            AppLog.Error($"[Settings] Tallennus epäonnistui: {ex.GetType().Name}: {ex.Message}");
            SettingsUi.Show(_errorBar, InfoBarSeverity.Error,
                "Asetuksia ei voitu tallentaa: " + ex.Message +
                " Yritä uudelleen; jos tiedosto on toisen ohjelman käytössä, sulje se ensin.",
                "Tallennus epäonnistui");
        }
    }

    private void OnServicesStateChanged(object? sender, EventArgs e) => _context.RaiseServicesChanged();

    /// <summary>
    /// Adopts the connection's company as the rules key unless unsaved rule changes block the
    /// switch, then notifies pages.
    /// </summary>
    private void OnPreparedConnectionApplied(object? sender, EventArgs e)
    {
        _context.TrySetRulesCompany(_context.Services.CompanyName);
        _context.RaiseProcountorChanged();
    }

    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => ApplySize();

    /// <summary>
    /// Sijoittaa sisällön dialogin sisäleveyden ikkunan koon perusteella.
    /// </summary>
    private void ApplySize()
    {
        var windowSize = _context.XamlRoot.Size;
        // The size can be zero before the window is laid out; the previous layout size is kept
        // then.
        if (windowSize.Width <= 0 || windowSize.Height <= 0)
        {
            return;
        }

        // Example: a 700 x 600 window gives width clamp(580, 460, 900) = 580 and height clamp(350,
        // 220, 640) = 350, so the nav narrows to 150.
        double width = Math.Clamp(windowSize.Width - 120, 460, 900);
        double height = Math.Clamp(windowSize.Height - 250, 220, 640);

        _layout.Width = width;
        _layout.Height = height;
        _nav.Width = width < 640 ? 150 : 190;
    }
}

internal sealed record SettingsNotice(string PageKey, InfoBarSeverity Severity, string Title, string Message);

/// <summary>
/// A new instance is created for each dialog session and each Reload; pages read shared services
/// from it and subscribe to its events.
/// </summary>
internal sealed class SettingsContext
{
    public SettingsContext(AppServices services, IShellState shell, XamlRoot xamlRoot, DispatcherQueue dispatcher)
    {
        Services = services;
        Shell = shell;
        XamlRoot = xamlRoot;
        Dispatcher = dispatcher;
        // Starts from the saved company name and can later change only through TrySetRulesCompany.
        RulesCompanyKey = AppSettings.GetProcountorCompanyName();
    }

    public AppServices Services { get; }
    public IShellState Shell { get; }
    public XamlRoot XamlRoot { get; }
    public DispatcherQueue Dispatcher { get; }
    public string RulesCompanyKey
    {
        get;
        private set;
    }

    public Action<string>? Navigate { get; set; }
    public Action<SettingsNotice>? ReloadAll { get; set; }
    public SettingsNotice? Notice { get; set; }

    public string? PendingTransferCode { get; set; }

    public event EventHandler? ServicesChanged;
    public event EventHandler? ProcountorChanged;
    public event EventHandler? WindowClosed;

    /// <summary>Lukee viimeisimmät tallennetut säännöt ja palauttaa mahdollisen latausvirheen.</summary>
    public PostingRulesConfig LoadRules(out string? loadError)
    {
        var rules = PostingRules.Load(RulesCompanyKey);
        loadError = PostingRules.LastLoadError;
        return rules;
    }

    public Func<bool>? HasUnsavedRuleChanges { get; set; }

    /// <summary>
    /// Returns false only when switching to a different company is blocked by unsaved rule changes;
    /// a blank name or the current key succeeds without change.
    /// </summary>
    public bool TrySetRulesCompany(string? companyName)
    {
        if (string.IsNullOrWhiteSpace(companyName)
            || string.Equals(RulesCompanyKey, companyName, StringComparison.Ordinal))
        {
            return true;
        }

        if (RulesCompanyKey is not null && HasUnsavedRuleChanges?.Invoke() == true)
        {
            return false;
        }

        RulesCompanyKey = companyName;
        return true;
    }

    public void RaiseServicesChanged() => ServicesChanged?.Invoke(this, EventArgs.Empty);
    public void RaiseProcountorChanged() => ProcountorChanged?.Invoke(this, EventArgs.Empty);
    public void RaiseWindowClosed() => WindowClosed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs the action at once on the dispatcher thread; otherwise it is queued, and the call
    /// returns before the action runs.
    /// </summary>
    public void RunOnUi(Action action)
    {
        if (Dispatcher.HasThreadAccess)
        {
            action();
            return;
        }

        Dispatcher.TryEnqueue(() => action());
    }
}
