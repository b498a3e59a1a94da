using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.Core.Onboarding;
using WeldeNor.Procountor;
using WeldeNor.UI.Main;
using WeldeNor.UI.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Procountor: ympäristö, yhdistäminen valtenor.ai:n kautta (pääkäyttäjänä tai pääkäyttäjän
/// hyväksynnällä), hyväksytyn yrityksen valinta, tilitoimiston valmistelema yhteys ja API-avain
/// käsin. Ympäristö ja käsin syötetty avain tallentuvat Tallenna-painikkeella; hyväksytty
/// yhteys otetaan käyttöön heti.
/// </summary>
internal sealed class ProcountorPage : SettingsPage
{
    public const string PageKey = "procountor";

    /// <summary>
    /// Passed unchanged to ProcountorActivation.WaitForCompletionAsync; the page never reads them
    /// itself.
    /// </summary>
    private readonly TimeSpan? _pollInterval;
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;
    private readonly Func<DateTimeOffset>? _utcNow;

    private readonly InfoBar _noticeBar = SettingsUi.InfoBar();
    private readonly TextBlock _statusText = SettingsUi.Body(string.Empty);

    // Tilitoimiston valmistelema yhteys.
    private readonly StackPanel _preparedPanel;
    private readonly TextBlock _preparedText = SettingsUi.Body(string.Empty);
    private readonly Button _fetchButton;
    private readonly ProgressRing _fetchProgress = SettingsUi.Progress();
    private readonly InfoBar _preparedInfo = SettingsUi.InfoBar();
    /// <summary>
    /// Result of this page's last fetch; null until the user fetches.
    /// </summary>
    private OnboardingRunResult? _lastRun;
    private bool _fetching;

    // Ympäristö.
    private readonly ComboBox _environmentCombo;
    /// <summary>
    /// Index of the environment row selected when the page was built.
    /// </summary>
    private readonly int _originalEnvironment;

    // Yhdistäminen.
    private readonly Button _adminButton;
    private readonly Button _requestButton;
    private readonly ProgressRing _startProgress = SettingsUi.Progress();
    private readonly StackPanel _waitingPanel;
    private readonly TextBlock _waitingText = SettingsUi.Body(string.Empty);
    private readonly TextBox _linkBox;
    private readonly ProgressRing _waitProgress = SettingsUi.Progress();
    private readonly StackPanel _approvalPanel;
    private readonly TextBlock _confirmText = SettingsUi.Body(string.Empty);
    private readonly ComboBox _companyCombo;
    private readonly Button _acceptButton;
    private readonly Button _rejectButton;
    private readonly ProgressRing _acceptProgress = SettingsUi.Progress();
    private readonly InfoBar _activationInfo = SettingsUi.InfoBar();
    /// <summary>
    /// The start whose wait loop this page is running, compared by reference.
    /// </summary>
    private ProcountorActivationStart? _shownStart;
    private CancellationTokenSource? _waitCts;
    /// <summary>
    /// Set once a waiting start has been shown, so an end message is reported only for an
    /// activation seen waiting on this page.
    /// </summary>
    private bool _wasWaiting;

    /// <summary>
    /// Yhdistäminen, jota palvelu ei sinetöinyt: sitä ei tallenneta, joten se elää vain tämän
    /// sivun ajan, ja sen hyväksytyt yritykset saadaan suoraan tilakyselystä.
    /// </summary>
    private ProcountorActivationStart? _unsealedStart;
    /// <summary>
    /// The approval path chosen for the unsealed start, reused whenever its waiting text is
    /// redrawn.
    /// </summary>
    private bool _unsealedRequestApproval;
    /// <summary>
    /// Null while the unsealed start is still waiting. It is set only to a non-empty list, once the
    /// start is approved.
    /// </summary>
    private IReadOnlyList<ProcountorActivatedCompany>? _unsealedCompanies;

    // API-avain käsin.
    private readonly TextBlock _keyStatus = SettingsUi.Body(string.Empty);
    private readonly PasswordBox _keyBox;
    private readonly Button _testButton;
    private readonly ProgressRing _testProgress = SettingsUi.Progress();
    private readonly InfoBar _testInfo = SettingsUi.InfoBar();

    private bool _connectionApplied;

    public ProcountorPage(SettingsContext context, TimeSpan? pollInterval, Func<TimeSpan, CancellationToken, Task>? delay,
        Func<DateTimeOffset>? utcNow) : base(context)
    {
        _pollInterval = pollInterval;
        _delay = delay;
        _utcNow = utcNow;

        Root.Children.Add(SettingsUi.PageTitle("Procountor"));
        // Not closable, so RefreshStatus alone decides when it shows and hides.
        _noticeBar.IsClosable = false;
        Root.Children.Add(_noticeBar);
        Root.Children.Add(_statusText);

        // --- Tilitoimiston valmistelema yhteys -------------------------------------------------
        _fetchButton = SettingsUi.WithToolTip(new Button { Content = "Hae yhteys nyt" },
            "Kysyy valtenor.ai:sta heti, onko tilitoimistosi valmistellut Procountor-yhteyden. Muuten ohjelma tarkistaa sen itse muutaman minuutin välein.");
        _preparedPanel = SettingsUi.Stack(8,
            SettingsUi.SectionHeader("Tilitoimiston valmistelema yhteys"),
            _preparedText,
            SettingsUi.Row(_fetchButton, _fetchProgress),
            _preparedInfo);
        Root.Children.Add(_preparedPanel);

        // --- Yhdistäminen ----------------------------------------------------------------------
        Root.Children.Add(SettingsUi.SectionHeader("Yhdistä Procountoriin"));
        Root.Children.Add(SettingsUi.Body(
            "Yhdistä ohjelma yrityksesi Procountoriin. Kun yhteys hyväksytään Procountorissa, Procountor antaa "
            + "ohjelmalle yrityksesi API-avaimen. Jos olet yrityksesi Procountor-pääkäyttäjä, hyväksy yhteys itse. "
            + "Muuten ohjelma antaa linkin, jonka lähetät pääkäyttäjälle."));

        Root.Children.Add(SettingsUi.Label("Ympäristö"));
        _environmentCombo = SettingsUi.WithToolTip(new ComboBox { Width = 340 },
            "Tuotanto on yrityksesi oikea kirjanpito. Testiympäristö (PTS) on Procountorin kokeiluympäristö. Tallentuu Tallenna-painikkeella.");
        _originalEnvironment = FillEnvironments();
        Root.Children.Add(_environmentCombo);

        _adminButton = SettingsUi.WithToolTip(new Button { Content = "Olen pääkäyttäjä", Style = SettingsUi.AccentButtonStyle },
            "Avaa Procountorin selaimeen. Kirjaudu, valitse yritys ja hyväksy yhteys.");
        _requestButton = SettingsUi.WithToolTip(new Button { Content = "En ole pääkäyttäjä" },
            "Antaa linkin, jonka lähetät yrityksesi Procountor-pääkäyttäjälle hyväksyttäväksi.");
        Root.Children.Add(SettingsUi.Row(_adminButton, _requestButton, _startProgress));

        _linkBox = new TextBox { IsReadOnly = true, Width = 460, HorizontalAlignment = HorizontalAlignment.Left, TextWrapping = TextWrapping.Wrap };
        SettingsUi.WithToolTip(_linkBox, "Yhdistämisen linkki. Se on voimassa vain tämän yhdistämisen ajan.");
        var openLink = SettingsUi.WithToolTip(new Button { Content = "Avaa linkki" }, "Avaa linkin selaimeen.");
        var copyLink = SettingsUi.WithToolTip(new Button { Content = "Kopioi linkki" }, "Kopioi linkin leikepöydälle.");
        var checkNow = SettingsUi.WithToolTip(new Button { Content = "Tarkista nyt" },
            "Kysyy valtenor.ai:sta heti, onko yhteys hyväksytty.");
        var cancel = SettingsUi.WithToolTip(new Button { Content = "Peru yhdistäminen" },
            "Peruu yhdistämisen. Linkki lakkaa toimimasta.");
        _waitingPanel = SettingsUi.Stack(6,
            _waitingText,
            _linkBox,
            SettingsUi.Row(openLink, copyLink, checkNow, cancel, _waitProgress));
        _waitingPanel.Visibility = Visibility.Collapsed;
        Root.Children.Add(_waitingPanel);

        _companyCombo = SettingsUi.WithToolTip(new ComboBox { Width = 340, PlaceholderText = "Valitse yritys" },
            "Yritys, jonka Procountoriin ohjelma yhdistetään.");
        _acceptButton = SettingsUi.WithToolTip(new Button { Content = "Ota käyttöön", Style = SettingsUi.AccentButtonStyle },
            "Testaa yhteyden ja ottaa sen käyttöön heti.");
        _rejectButton = SettingsUi.WithToolTip(new Button { Content = "Hylkää" },
            "Yhteyttä ei oteta käyttöön. API-avainta ei tallenneta.");
        _approvalPanel = SettingsUi.Stack(6,
            _confirmText,
            _companyCombo,
            SettingsUi.Row(_acceptButton, _rejectButton, _acceptProgress));
        _approvalPanel.Visibility = Visibility.Collapsed;
        Root.Children.Add(_approvalPanel);
        Root.Children.Add(_activationInfo);

        // --- API-avain käsin -------------------------------------------------------------------
        Root.Children.Add(SettingsUi.SectionHeader("API-avain käsin"));
        Root.Children.Add(SettingsUi.Hint(
            "Jos sinulla on jo yrityksesi Procountor API -avain, voit syöttää sen tähän yhdistämisen sijaan."));
        Root.Children.Add(_keyStatus);
        _keyBox = new PasswordBox { Width = 340, HorizontalAlignment = HorizontalAlignment.Left, PlaceholderText = "Procountor API -avain" };
        SettingsUi.WithToolTip(_keyBox, "Yrityksesi Procountor API -avain. Uusi avain korvaa tallennetun. Tallentuu Tallenna-painikkeella.");
        Root.Children.Add(_keyBox);
        _testButton = SettingsUi.WithToolTip(new Button { Content = "Testaa yhteys" },
            "Kirjautuu Procountoriin valitulla ympäristöllä ja avaimella ja hakee yrityksen nimen. Testi ei tallenna mitään.");
        Root.Children.Add(SettingsUi.Row(_testButton, _testProgress));
        Root.Children.Add(_testInfo);

        // --- Events ----------------------------------------------------------------------------
        _fetchButton.Click += async (_, _) => await FetchPreparedAsync();
        _adminButton.Click += async (_, _) => await StartActivationAsync(requestApproval: false);
        _requestButton.Click += async (_, _) => await StartActivationAsync(requestApproval: true);
        openLink.Click += async (_, _) => await OpenLinkAsync();
        copyLink.Click += (_, _) => CopyLink();
        checkNow.Click += async (_, _) => await CheckNowAsync();
        cancel.Click += async (_, _) => await CancelActivationAsync();
        _acceptButton.Click += async (_, _) => await AcceptAsync();
        _rejectButton.Click += (_, _) => Reject();
        _testButton.Click += async (_, _) => await TestAsync();

        // Kept in a variable so the same delegate can be removed when the window closes.
        EventHandler activationChanged = (_, _) => RefreshActivation();
        Services.ProcountorActivationChanged += activationChanged;
        context.ServicesChanged += (_, _) => RefreshStatus();
        context.ProcountorChanged += (_, _) => RefreshStatus();
        // The services outlive the dialog, so the page detaches from them and stops its own
        // polling when the window closes.
        context.WindowClosed += (_, _) =>
        {
            Services.ProcountorActivationChanged -= activationChanged;
            _waitCts?.Cancel();
        };

        RefreshStatus();
        RefreshActivation();
    }

    public override string Key => PageKey;

    public override string Title => "Procountor";

    /// <summary>
    /// True when the page changed anything Procountor uses: a connection taken into use, another
    /// environment row, or a non-blank typed key.
    /// </summary>
    public override bool ChangesProcountor => _connectionApplied || EnvironmentChanged || TypedKey.Length > 0;

    public override void Save()
    {
        // Production's StoredValue is null, so choosing production passes null to
        // SetProcountorBaseUrl.
        if (EnvironmentChanged && _environmentCombo.SelectedItem is ComboBoxItem { Tag: EnvironmentOption option })
        {
            AppSettings.SetProcountorBaseUrl(option.StoredValue);
        }
        if (TypedKey.Length > 0)
        {
            AppSettings.SetProcountorApiKey(TypedKey);
        }
    }

    /// <summary>
    /// Errors reported to this page appear in the manual key section.
    /// </summary>
    public override void ShowError(string message) => SettingsUi.Show(_testInfo, InfoBarSeverity.Error, message);

    public override void OnShown() => RefreshStatus();

    /// <summary>
    /// Trimmed, so a key of only spaces counts as empty. Save then writes nothing, and TestAsync
    /// falls back to the saved key.
    /// </summary>
    private string TypedKey => _keyBox.Password.Trim();

    /// <summary>
    /// Compared by row index against the row chosen at construction, so selecting the original row
    /// again counts as no change.
    /// </summary>
    private bool EnvironmentChanged => _environmentCombo.SelectedIndex != _originalEnvironment;

    /// <summary>
    /// With no row selected, the production address is used.
    /// </summary>
    private string SelectedBaseUrl =>
        (_environmentCombo.SelectedItem as ComboBoxItem)?.Tag is EnvironmentOption option
            ? option.BaseUrl
            : ProcountorEnvironment.DefaultBaseUrl;

    /// <summary>Ympäristön vaihtoehto: osoite ja asetukseen tallennettava arvo (tuotannolle null).</summary>
    private sealed record EnvironmentOption(string BaseUrl, string? StoredValue);

    /// <summary>
    /// Lisää tuotannon ja testiympäristön sekä tallennetun muun osoitteen, jos sellainen on, ja
    /// valitsee nykyisen. Palauttaa valitun rivin.
    /// </summary>
    private int FillEnvironments()
    {
        _environmentCombo.Items.Add(new ComboBoxItem
        {
            Content = "Tuotanto",
            Tag = new EnvironmentOption(ProcountorEnvironment.DefaultBaseUrl, null),
        });
        _environmentCombo.Items.Add(new ComboBoxItem
        {
            Content = "Testiympäristö (PTS)",
            Tag = new EnvironmentOption(OnboardingUi.TestBaseUrl, OnboardingUi.TestBaseUrl),
        });

        string? current;
        try
        {
            // A stored address that fails validation is logged by exception type only and shown as
            // production. EnvironmentChanged then stays false, so saving the page does not
            // overwrite it.
            current = ProcountorEnvironment.ValidateBaseUrl(AppSettings.GetProcountorBaseUrl());
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Procountorin osoite: " + ex.GetType().Name);
            current = null;
        }

        // Null means nothing valid is stored. It maps to row 0, which is production because of the
        // order in which the rows were added above.
        if (current is null || current == ProcountorEnvironment.DefaultBaseUrl)
        {
            _environmentCombo.SelectedIndex = 0;
        }
        else if (current == OnboardingUi.TestBaseUrl)
        {
            _environmentCombo.SelectedIndex = 1;
        }
        else
        {
            // Another procountor.com address stays selectable, so saving the page never replaces
            // it unless the user picks another environment.
            _environmentCombo.Items.Add(new ComboBoxItem
            {
                Content = "Muu: " + current,
                Tag = new EnvironmentOption(current, current),
            });
            _environmentCombo.SelectedIndex = 2;
        }
        // This index becomes _originalEnvironment, the baseline EnvironmentChanged compares
        // against.
        return _environmentCombo.SelectedIndex;
    }

    // --- Tila ---------------------------------------------------------------------------------

    private void RefreshStatus()
    {
        var hasKey = Safe(AppSettings.HasProcountorApiKey, false);
        _keyStatus.Text = SettingsUi.KeyStatus(hasKey);

        // The running services' company name is preferred over the stored one.
        var company = Services.CompanyName ?? Safe(AppSettings.GetProcountorCompanyName, null);
        _statusText.Text = !hasKey
            ? "Procountor-yhteyttä ei ole."
            : string.IsNullOrWhiteSpace(company)
                ? "Procountor-yhteys on tallennettu (" + AppServices.GetEnvironmentDisplayName() + ")."
                : "Yhdistetty: " + company.Trim() + " (" + AppServices.GetEnvironmentDisplayName() + ").";

        var facts = Services.OnboardingFacts;
        var waiting = Services.Onboarding.IsWaiting;
        // A live connection error outranks the onboarding notice; only one of them is shown.
        if (Services.LastConnectionError is { Length: > 0 } connectionError)
        {
            SettingsUi.Show(_noticeBar, InfoBarSeverity.Warning, connectionError, "Procountor-yhteys ei toimi");
        }
        else if (OnboardingUi.ProcountorNotice(Services.ProcountorProblem ?? string.Empty, hasKey, waiting, facts.SponsorName) is { } pageNotice)
        {
            SettingsUi.Show(_noticeBar, SettingsUi.ToInfoBar(pageNotice.Severity), pageNotice.Text);
        }
        else
        {
            SettingsUi.Hide(_noticeBar);
        }

        _preparedPanel.Visibility = OnboardingUi.ShowsPreparedSection(hasKey, facts, _lastRun, waiting, _fetching)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _preparedText.Text = OnboardingUi.SectionText(_lastRun, waiting, facts.SponsorName);
    }

    private async Task FetchPreparedAsync()
    {
        SettingsUi.Hide(_preparedInfo);
        // Set before the await so that RefreshStatus calls made during the fetch pass true to
        // ShowsPreparedSection.
        _fetching = true;
        _fetchButton.IsEnabled = false;
        SettingsUi.SetBusy(_fetchProgress, true);
        try
        {
            var result = await Services.RunOnboardingAsync(force: true);
            _lastRun = result;
            if (OnboardingUi.FetchResultText(result) is { } text)
            {
                SettingsUi.Show(_preparedInfo, SettingsUi.ToInfoBar(OnboardingUi.SeverityFor(result.Outcome)), text);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Valmistellun yhteyden haku: " + ex.GetType().Name);
            SettingsUi.Show(_preparedInfo, InfoBarSeverity.Error, "Valmisteltua yhteyttä ei voitu hakea: " + ex.Message);
        }
        finally
        {
            _fetching = false;
            SettingsUi.SetBusy(_fetchProgress, false);
            _fetchButton.IsEnabled = true;
            // Redraws the section with the new _lastRun, also after a failed fetch.
            RefreshStatus();
        }
    }

    // --- Yhdistäminen -------------------------------------------------------------------------

    /// <summary>
    /// Näyttää yhdistämisen vaiheen: odottaa hyväksyntää, hyväksytty (yrityksen valinta) tai ei
    /// mitään. Odottaessa sivu kyselee tilaa itse, kunnes se on valmis tai ikkuna suljetaan.
    /// </summary>
    private void RefreshActivation()
    {
        var watcher = Services.ProcountorActivation;
        PendingProcountorActivation? pending;
        IReadOnlyList<ProcountorActivatedCompany>? approved = null;
        try
        {
            // A watcher that fails to report is treated as having nothing pending, and the
            // unsealed fallback below still applies.
            pending = watcher.Current;
            if (pending is { HasResult: true })
            {
                approved = watcher.ApprovedCompanies();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhdistämisen tila: " + ex.GetType().Name);
            pending = null;
        }

        ProcountorActivationStart? waitingStart = null;
        var requestApproval = false;
        // A sealed pending activation from the watcher always wins. The page's unsealed start is
        // shown only when the watcher has none, and only until its companies are known.
        if (pending is { HasResult: false })
        {
            waitingStart = pending.Start;
            requestApproval = pending.RequestApproval;
        }
        else if (pending is null && _unsealedStart is not null && _unsealedCompanies is null)
        {
            waitingStart = _unsealedStart;
            requestApproval = _unsealedRequestApproval;
        }
        // Approved companies come from the watcher when it has a pending activation, otherwise
        // from the unsealed result. For example, an empty watcher with two unsealed companies
        // shows the choice without a waiting panel.
        approved ??= pending is null ? _unsealedCompanies : null;

        if (waitingStart is not null)
        {
            _wasWaiting = true;
            ShowWaiting(waitingStart, requestApproval);
        }
        else
        {
            _waitingPanel.Visibility = Visibility.Collapsed;
            _shownStart = null;
        }

        if (approved is { Count: > 0 })
        {
            ShowApproval(approved);
        }
        else
        {
            _approvalPanel.Visibility = Visibility.Collapsed;
            // An activation that ended while this page was open is explained here; an older end
            // message already went to the status line.
            if (_wasWaiting && waitingStart is null && watcher.LastEndMessage is { Length: > 0 } endMessage)
            {
                // Cleared so the end message appears once, not on every later redraw.
                _wasWaiting = false;
                SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning, endMessage);
            }
        }

        // Both start buttons stay disabled while anything is waiting or awaiting a choice, so only
        // one activation runs at a time.
        var idle = waitingStart is null && approved is not { Count: > 0 };
        _adminButton.IsEnabled = _requestButton.IsEnabled = idle;
    }

    private void ShowWaiting(ProcountorActivationStart start, bool requestApproval)
    {
        _waitingText.Text = ProcountorActivationUi.WaitingInstructions(start.ExpiresAt, requestApproval);
        _linkBox.Text = start.ActivationUrl.AbsoluteUri;
        _waitingPanel.Visibility = Visibility.Visible;
        // The start is compared by reference, so redraws while waiting reuse the running wait.
        // Only a different start object, or _shownStart reset to null, launches another. The task
        // is not awaited, and WaitForApprovalAsync catches its own errors.
        if (!ReferenceEquals(_shownStart, start))
        {
            _shownStart = start;
            _ = WaitForApprovalAsync(start);
        }
    }

    private void ShowApproval(IReadOnlyList<ProcountorActivatedCompany> companies)
    {
        _confirmText.Text = ProcountorActivationUi.ConfirmText(companies);
        // Every redraw replaces the items, so the user's earlier choice is restored by CompanyId.
        var selected = (_companyCombo.SelectedItem as ComboBoxItem)?.Tag as ProcountorActivatedCompany;
        _companyCombo.Items.Clear();
        foreach (var company in companies)
        {
            var item = new ComboBoxItem { Content = company.DisplayName, Tag = company };
            _companyCombo.Items.Add(item);
            if (selected is not null && selected.CompanyId == company.CompanyId)
            {
                _companyCombo.SelectedItem = item;
            }
        }
        // One company needs no choice; several are chosen by the user.
        if (companies.Count == 1)
        {
            _companyCombo.SelectedIndex = 0;
        }
        _companyCombo.Visibility = companies.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _approvalPanel.Visibility = Visibility.Visible;
    }

    private async Task StartActivationAsync(bool requestApproval)
    {
        SettingsUi.Hide(_activationInfo);
        // The company's API key is handed over through valtenor.ai, which the privacy notice
        // describes; without consent nothing is sent.
        if (!AppServices.IsPrivacyAccepted)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning,
                "Yhdistäminen kulkee valtenor.ai:n kautta. Hyväksy ensin tietosuojailmoitus kohdassa Tietoja tai syötä API-avain käsin.");
            return;
        }

        string environment;
        try
        {
            // An address without an environment name stops here, before any request or busy state.
            environment = ProcountorEnvironment.GetEnvironmentName(SelectedBaseUrl);
        }
        catch (ProcountorConfigurationException ex)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, ex.Message);
            return;
        }

        // Disabled while the start runs, so a second click cannot begin another activation.
        _adminButton.IsEnabled = _requestButton.IsEnabled = false;
        SettingsUi.SetBusy(_startProgress, true);
        try
        {
            // Not tied to the window, so a start in progress runs to completion even if the page
            // closes.
            var start = await Services.CreateProcountorActivation().StartSealedAsync(environment, CancellationToken.None);
            // A new start drops the approved companies of any earlier unsealed start.
            _unsealedCompanies = null;
            // A sealed start goes to the watcher, which keeps it. An unsealed one lives only in
            // these fields and is lost with the page.
            if (start.IsSealed)
            {
                _unsealedStart = null;
                Services.ProcountorActivation.Begin(start, requestApproval);
            }
            else
            {
                _unsealedStart = start;
                _unsealedRequestApproval = requestApproval;
            }
            // The link box is filled by this redraw, and OpenLinkAsync reads the link from that
            // box, so the redraw must come before opening the link. Otherwise the browser would
            // get the previous link or nothing.
            RefreshActivation();
            if (!requestApproval)
            {
                // An administrator approves in the browser at once. In the request path, the user
                // passes the link on instead.
                await OpenLinkAsync();
            }
        }
        catch (ProcountorApiException ex)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, ex.UserMessage);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhdistämisen aloitus: " + ex.GetType().Name + ": " + ex.Message);
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error,
                "Yhdistämistä ei voitu aloittaa: " + ex.Message + " Yritä uudelleen tai syötä API-avain käsin.");
        }
        finally
        {
            SettingsUi.SetBusy(_startProgress, false);
            // Also runs after a failure, which re-enables the start buttons when nothing is
            // pending.
            RefreshActivation();
        }
    }

    /// <summary>
    /// Kyselee odottavan yhdistämisen tilaa tiheään niin kauan kuin sivu on auki. Sinetöity
    /// vastaus noudetaan ja tallennetaan lopuksi odotuksen seurannan kautta.
    /// </summary>
    private async Task WaitForApprovalAsync(ProcountorActivationStart start)
    {
        // Starting a wait cancels the previous one, so the page runs at most one poll loop at a
        // time.
        _waitCts?.Cancel();
        var cts = new CancellationTokenSource();
        _waitCts = cts;
        SettingsUi.SetBusy(_waitProgress, true);
        try
        {
            // The poll interval, delay and clock given to the constructor go straight into the
            // loop, so callers control its timing.
            var status = await ProcountorActivation.WaitForCompletionAsync(
                Services.CreateProcountorActivation(), start, cts.Token, _pollInterval, _delay, _utcNow);
            if (start.IsSealed)
            {
                // The watcher fetches the sealed answer again, keeps it over restarts and raises
                // Changed, which redraws the page.
                var result = await Services.ProcountorActivation.PollAsync(cts.Token);
                if (result.State == ProcountorActivationWatchState.Ended && result.Message is { } message)
                {
                    SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning, message);
                }
            }
            else if (ReferenceEquals(_unsealedStart, start))
            {
                // A completed status with no companies counts as not approved, so the page never
                // offers an empty company choice.
                if (status.State == ProcountorActivationState.Completed && status.Companies.Count > 0)
                {
                    _unsealedCompanies = status.Companies;
                }
                else
                {
                    _unsealedStart = null;
                    SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning,
                        status.Message ?? "Procountor-yhteyttä ei hyväksytty. Aloita yhdistäminen uudelleen.");
                }
                RefreshActivation();
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Sivu suljettiin tai yhdistäminen peruttiin.
        }
        catch (ProcountorApiException ex)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, ex.UserMessage);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhdistämisen odotus: " + ex.GetType().Name);
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, "Yhdistämisen tilaa ei saatu: " + ex.Message);
        }
        finally
        {
            // Only the newest wait owns the shared fields. A wait that a newer one replaced leaves
            // _waitCts and the progress ring alone. Clearing _waitCts here would stop the newer
            // wait from being cancelled when the window closes.
            if (ReferenceEquals(_waitCts, cts))
            {
                _waitCts = null;
                SettingsUi.SetBusy(_waitProgress, false);
                // A wait that stopped without an answer starts again on the next redraw.
                _shownStart = null;
            }
            cts.Dispose();
        }
    }

    private async Task CheckNowAsync()
    {
        SettingsUi.Hide(_activationInfo);
        // The watcher does not know unsealed starts. So instead of calling PollAsync, the page
        // restarts its own wait for them.
        if (_unsealedStart is { } unsealed)
        {
            // The running wait already polls this one; a new wait asks at once.
            _shownStart = null;
            ShowWaiting(unsealed, _unsealedRequestApproval);
            return;
        }
        try
        {
            var result = await Services.ProcountorActivation.PollAsync(CancellationToken.None);
            if (result.State == ProcountorActivationWatchState.Waiting)
            {
                SettingsUi.Show(_activationInfo, InfoBarSeverity.Informational,
                    "Tarkistettu juuri: yhteyttä ei ole vielä hyväksytty Procountorissa.");
            }
            else if (result.State == ProcountorActivationWatchState.Ended && result.Message is { } message)
            {
                SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning, message);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhdistämisen tarkistus: " + ex.GetType().Name);
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, "Yhdistämisen tilaa ei saatu: " + ex.Message);
        }
    }

    private async Task CancelActivationAsync()
    {
        SettingsUi.Hide(_activationInfo);
        // The poll loop is cancelled first and _wasWaiting is cleared, so the next redraw does not
        // report this ending as a warning.
        _waitCts?.Cancel();
        _wasWaiting = false;
        try
        {
            if (_unsealedStart is { } unsealed)
            {
                // Cleared before the request so the waiting panel disappears at once. The local
                // copy is what goes to CancelAsync.
                _unsealedStart = null;
                RefreshActivation();
                await Services.CreateProcountorActivation().CancelAsync(unsealed, CancellationToken.None);
            }
            else
            {
                await Services.ProcountorActivation.CancelAsync(CancellationToken.None);
            }
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Informational, "Yhdistäminen peruttu.");
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhdistämisen peruutus: " + ex.GetType().Name);
        }
        // This redraw runs whether or not the cancel request succeeded. A failed cancel is only
        // logged and shows no message.
        RefreshActivation();
    }

    private void Reject()
    {
        _unsealedStart = null;
        _unsealedCompanies = null;
        // Finish is called on the watcher even when the rejected activation was unsealed. The
        // fields above clear the page's own copy.
        Services.ProcountorActivation.Finish();
        RefreshActivation();
        SettingsUi.Show(_activationInfo, InfoBarSeverity.Informational,
            "Yhteyttä ei otettu käyttöön. Voit aloittaa yhdistämisen uudelleen.");
    }

    /// <summary>
    /// Testaa valitun yrityksen yhteyden ja ottaa sen käyttöön heti: osoite ja avain tallennetaan
    /// vasta, kun Procountor on vastannut.
    /// </summary>
    private async Task AcceptAsync()
    {
        SettingsUi.Hide(_activationInfo);
        if ((_companyCombo.SelectedItem as ComboBoxItem)?.Tag is not ProcountorActivatedCompany company)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning, "Valitse ensin yritys.");
            return;
        }

        // The watcher's start comes first, then the unsealed one. With neither, the environment is
        // production.
        var start = Services.ProcountorActivation.Current?.Start ?? _unsealedStart;
        var environment = OnboardingUi.EnvironmentFor(
            start?.Environment == ProcountorEnvironment.TestName
                ? PreparedConnectionEnvironment.Test
                : PreparedConnectionEnvironment.Production,
            Safe(AppSettings.GetProcountorBaseUrl, ProcountorEnvironment.DefaultBaseUrl));

        _acceptButton.IsEnabled = _rejectButton.IsEnabled = false;
        SettingsUi.SetBusy(_acceptProgress, true);
        try
        {
            // Built from the approved company's key and the activation's environment, not from the
            // key box or the environment combo.
            var auth = Services.CreateProcountorAuth(new ProcountorAuthSettings(
                environment.BaseUrl,
                company.ApiKey,
                AppSettings.GetProcountorClientId(),
                AppSettings.GetProcountorClientSecret(),
                AppSettings.GetProcountorRedirectUri()));
            var result = await Services.TestConnectionAsync(auth);
            // A failed test returns before anything is written, so a key Procountor did not accept
            // is never stored. The finally block still re-enables the buttons.
            if (!result.Success)
            {
                SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, result.Message, "Yhteyttä ei otettu käyttöön");
                return;
            }

            // The address is written before the key, so the key is never stored against the other
            // environment.
            if (environment.Changes)
            {
                AppSettings.SetProcountorBaseUrl(environment.StoredValue);
            }
            AppSettings.SetProcountorApiKey(company.ApiKey);
            // Marks the page as changing Procountor, although this key was stored directly rather
            // than held for Save.
            _connectionApplied = true;
            // Procountor's company name is kept when it gave one. Otherwise the display name from
            // the approval list is used.
            var tested = string.IsNullOrWhiteSpace(result.CompanyName) ? result with { CompanyName = company.DisplayName } : result;
            Services.ApplyConnection(tested);
            Services.RebuildProcountorClient();
            _unsealedStart = null;
            _unsealedCompanies = null;
            Services.ProcountorActivation.Finish();

            // Defaults are ensured only after the connection is applied. An error here turns the
            // message into a warning but does not undo the connection.
            var defaults = await Services.EnsureProcountorDefaultsAsync(auth);
            SettingsUi.Show(_activationInfo, string.IsNullOrEmpty(defaults.Error) ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                (tested.Message + " " + defaults.ToDisplayText()).Trim(), "Procountor-yhteys otettu käyttöön");
            // The other pages follow the new company the same way as after a prepared connection.
            Context.TrySetRulesCompany(Services.CompanyName);
            Context.RaiseProcountorChanged();
        }
        catch (ProcountorConfigurationException ex)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, ex.Message, "Yhteyttä ei otettu käyttöön");
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhteyden käyttöönotto: " + ex.GetType().Name + ": " + ex.Message);
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, "Yhteyttä ei voitu ottaa käyttöön: " + ex.Message,
                "Yhteyttä ei otettu käyttöön");
        }
        finally
        {
            SettingsUi.SetBusy(_acceptProgress, false);
            _acceptButton.IsEnabled = _rejectButton.IsEnabled = true;
            RefreshActivation();
            RefreshStatus();
        }
    }

    private async Task OpenLinkAsync()
    {
        // Does nothing when the box is empty or holds no absolute address.
        if (!Uri.TryCreate(_linkBox.Text, UriKind.Absolute, out var uri))
        {
            return;
        }
        try
        {
            if (!await Launcher.LaunchUriAsync(uri))
            {
                SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning, "Selainta ei voitu avata. Kopioi linkki ja avaa se selaimessa.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Linkin avaus: " + ex.GetType().Name);
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Warning, "Selainta ei voitu avata. Kopioi linkki ja avaa se selaimessa.");
        }
    }

    private void CopyLink()
    {
        try
        {
            var package = new DataPackage();
            package.SetText(_linkBox.Text);
            Clipboard.SetContent(package);
            // Flush keeps the text on the clipboard after the application exits.
            Clipboard.Flush();
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Success, "Linkki kopioitu leikepöydälle.");
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Linkin kopiointi: " + ex.GetType().Name);
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error, "Linkkiä ei voitu kopioida. Valitse linkki ja kopioi se itse.");
        }
    }

    // --- API-avain käsin ----------------------------------------------------------------------

    private async Task TestAsync()
    {
        SettingsUi.Hide(_testInfo);
        // An empty box tests the saved key against the chosen environment.
        var key = TypedKey.Length > 0 ? TypedKey : Safe(AppSettings.GetProcountorApiKey, null);
        if (string.IsNullOrWhiteSpace(key))
        {
            SettingsUi.Show(_testInfo, InfoBarSeverity.Warning, "Kirjoita API-avain kenttään ja testaa sitten.");
            return;
        }

        _testButton.IsEnabled = false;
        SettingsUi.SetBusy(_testProgress, true);
        try
        {
            var auth = Services.CreateProcountorAuth(new ProcountorAuthSettings(
                SelectedBaseUrl,
                key,
                AppSettings.GetProcountorClientId(),
                AppSettings.GetProcountorClientSecret(),
                AppSettings.GetProcountorRedirectUri()));
            var result = await Services.TestConnectionAsync(auth);
            // The hint to save appears only for a typed key, because a test of the saved key needs
            // no saving.
            SettingsUi.Show(_testInfo, result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Error,
                result.Success && TypedKey.Length > 0 ? result.Message + " Tallenna, niin avain otetaan käyttöön." : result.Message);
        }
        catch (ProcountorConfigurationException ex)
        {
            SettingsUi.Show(_testInfo, InfoBarSeverity.Error, ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Yhteystesti: " + ex.GetType().Name + ": " + ex.Message);
            SettingsUi.Show(_testInfo, InfoBarSeverity.Error, "Yhteyttä ei voitu testata: " + ex.Message);
        }
        finally
        {
            SettingsUi.SetBusy(_testProgress, false);
            _testButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Any exception from the reader is logged by type name only, without its message, and the
    /// fallback is returned.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Procountor] Asetusta ei voitu lukea: " + ex.GetType().Name);
            return fallback;
        }
    }
}
