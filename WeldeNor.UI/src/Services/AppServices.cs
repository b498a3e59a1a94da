/*
 * Holds the application's shared services as one process-wide instance and rebuilds them when
 * settings, the license or the accounting connection change. The constructor wires the HTTP,
 * license, voucher and usage clients, then installs the receipt extractor and Procountor client
 * behind switchable wrappers; later rebuilds only swap each wrapper's Current, so code holding a
 * wrapper keeps working. A license check drives the rest in order: extractor rebuild, offline
 * voucher flush, sponsor logo refresh, onboarding, then company settings. Background loops for
 * onboarding and activation rechecks are guarded by locks and cancellation sources. Every visible
 * change reaches the attached shell on the UI dispatcher through PushShellState.
 */
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Microsoft.UI.Dispatching;
using WeldeNor.Core;
using WeldeNor.Core.CompanySettings;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Procountor;
using WeldeNor.UI.Main;

namespace WeldeNor.UI.Services;

/// <summary>
/// Sovelluksen yhteiset palvelut ja niiden uudelleenrakentaminen.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// Acceptance is stored as a version number, and only a stored value at or above this counts as
    /// accepted. Raising it makes earlier acceptances lapse: a stored 4 then shows the notice again
    /// at startup.
    /// </summary>
    public const int PrivacyNoticeVersion = 5;
    public const string PrivacyDisabledMessage = "Tekoälytunnistus on pois käytöstä, koska tietosuojailmoitusta ei ole hyväksytty. Täytä kuitin tiedot käsin tai hyväksy ilmoitus: Asetukset → Tietoja.";
    private const string NoAiKeyMessage = "Kuitin tunnistukseen tarvitaan tekoälyavain. Lisää avain kohdassa Asetukset → Tekoäly – siihen asti kuitit täytetään käsin.";
    private const string PrintHint = "Tulosta kuitti tulostimelle WeldeNor PDF tai avaa PDF-tiedosto (Avaa PDF…).";

    /// <summary>
    /// Bounds the whole of TestConnectionAsync, both the token request and the session lookup, and
    /// its seconds value is printed in the timeout message.
    /// </summary>
    public static readonly TimeSpan ProcountorConnectTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Procountor-oletusten haun määräaika (kts. <see cref="EnsureProcountorDefaultsAsync"/>).</summary>
    private static readonly TimeSpan DefaultsTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A cached update check younger than this answers CheckForUpdatesAsync unless the check is
    /// forced.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromDays(1);
    /// <summary>
    /// A license problem reported within this window of the last accepted one starts no new check,
    /// so a burst of reports causes at most one forced refresh per minute.
    /// </summary>
    private static readonly TimeSpan LicenseProblemDebounce = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Empty accept and decline sets for the automatic merge, where the user has made no choices.
    /// </summary>
    private static readonly HashSet<string> NoKeys = new();

    /// <summary>
    /// Set only by Initialize; reading it earlier gives null despite the non-null annotation.
    /// </summary>
    public static AppServices Current { get; private set; } = null!;

    /// <summary>
    /// Creates the instance and publishes it as Current, replacing any earlier instance.
    /// </summary>
    public static AppServices Initialize()
    {
        var services = new AppServices();
        Current = services;
        return services;
    }

    /// <summary>
    /// Held only while the extractor plan, warning, availability flag and extractor are published
    /// together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes whole extractor rebuilds so two concurrent rebuilds cannot interleave their reads
    /// of settings and status.
    /// </summary>
    private readonly object _rebuildGate = new();
    private readonly CompanyTicketStore _tickets = CompanyTicketStore.Default;
    /// <summary>
    /// Time of the last accepted license-problem report; MinValue lets the first report through.
    /// </summary>
    private DateTimeOffset _lastLicenseProblemCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Completed when the first post-license onboarding attempt ends, whether it succeeded or not.
    /// Continuations run asynchronously, so TrySetResult does not run waiters inline on the
    /// background task.
    /// </summary>
    private readonly TaskCompletionSource _firstOnboarding = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Allows one onboarding run at a time across user, license-check and recheck callers.
    /// </summary>
    private readonly SemaphoreSlim _onboardingGate = new(1, 1);
    /// <summary>
    /// Guards _recheckCts and _onboardingStopped.
    /// </summary>
    private readonly object _recheckGate = new();
    /// <summary>
    /// Set together with _ui by AttachShell; while either is null, UI pushes are dropped.
    /// </summary>
    private IShellState? _shell;
    private DispatcherQueue? _ui;
    /// <summary>
    /// Non-null while an onboarding recheck loop runs; cancelling it ends that loop.
    /// </summary>
    private CancellationTokenSource? _recheckCts;

    public CompanySettingsClient CompanySettingsSource { get; } = new();

    /// <summary>
    /// Order matters: LicenseStatus is seeded before the first extractor rebuild because that
    /// rebuild reads it. Both switchable wrappers start with a working object, an extractor that
    /// reports the missing key and a stub client, so they are never empty before their first
    /// rebuild.
    /// </summary>
    private AppServices()
    {
        // No client-wide timeout; requests here are bounded by linked cancellation tokens instead,
        // as in TestConnectionAsync and EnsureProcountorDefaultsAsync.
        Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(GartaRo.UserAgent);
        if (AppSettings.ImportMachineLicense())
        {
            AppLog.Error("[License] Asennuksessa käyttöön otettu lisenssiavain otettiin käyttöön.");
        }

        // The ticket is passed as a delegate so each use reads the currently scoped value rather
        // than the one at construction.
        License = new LicenseClient(() => CompanyTicket);
        // Seeds the status without a network round trip; RefreshLicenseAsync replaces it later.
        LicenseStatus = License.GetCachedStatus(SafeLicenseKey());
        LastVouchers = LicenseStatus.Vouchers;
        // The voucher client reads status, key and ticket through delegates, so it follows later
        // license changes without being rebuilt.
        Vouchers = new VoucherClient(
            Http,
            DeviceId.Hash,
            () => LicenseStatus,
            SafeLicenseKey,
            () => CompanyTicket,
            VoucherClient.DefaultOfflineFile,
            null,
            null,
            true);
        Vouchers.QuotaUpdated += OnVoucherQuotaUpdated;
        Vouchers.LicenseProblemDetected += OnLicenseProblemDetected;
        // Privacy acceptance is a delegate evaluated on each report, so accepting or declining
        // later takes effect at once.
        UsageEvents = new UsageEventClient(Http, () => IsPrivacyAccepted, null, true);
        _sponsorLogo = new Core.Licensing.SponsorLogoCache(Http, Core.Licensing.SponsorLogoCache.DefaultFile, null);
        // The initial logo path is looked up in the local cache only for the sponsor tier;
        // RefreshSponsorLogoAsync fetches a missing image later.
        SponsorLogoPath = DevSponsorLogoFor(LicenseStatus)
            ?? (LicenseStatus.Tier == LicenseTier.Sponsor ? _sponsorLogo.GetCached(LicenseStatus.Sponsor?.LogoSha256) : null);

        Extractor = new SwitchableReceiptExtractor(new UnavailableReceiptExtractor("API_KEY_MISSING", NoAiKeyMessage));
        Processing = new ReceiptProcessingService(Extractor);
        Procountor = new SwitchableProcountorClient(new ProcountorClientStub());
        // Both rebuilds replace the initial wrapped objects and push state, but no shell is
        // attached yet, so RunOnUi drops those pushes.
        RebuildExtractor();
        RebuildProcountorClient();
        // Subscribed only after the first client rebuild has scoped the ticket store, so changes
        // made by that first scoping never reach OnCompanyTicketChanged.
        _tickets.Changed += OnCompanyTicketChanged;
        Onboarding = CreateOnboarding(new PreparedConnectionClient());
        // The watcher persists its pending activation through the settings getter and setter, and
        // its Changed event is routed to OnProcountorActivationChanged.
        ProcountorActivation = new ProcountorActivationWatcher(
            CreateProcountorActivation,
            AppSettings.GetProcountorPendingActivation,
            AppSettings.SetProcountorPendingActivation,
            null);
        ProcountorActivation.Changed += (_, _) => OnProcountorActivationChanged();
    }

    /// <summary>
    /// The coordinator gets license facts, key presence and privacy as live delegates, and
    /// ApplyPreparedConnectionAsync as the step that tests and stores a found connection.
    /// </summary>
    private OnboardingCoordinator CreateOnboarding(IPreparedConnectionSource source)
        => new OnboardingCoordinator(
            () => OnboardingFacts,
            SafeHasProcountorApiKey,
            () => IsPrivacyAccepted,
            source,
            ApplyPreparedConnectionAsync,
            AppSettings.GetAppliedPreparedConnection,
            AppSettings.SetAppliedPreparedConnection,
            null);

    /// <summary>
    /// Replaces the coordinator; RunOnboardingCoreAsync reads Onboarding when it calls RunAsync, so
    /// only runs started after this use the new source.
    /// </summary>
    internal void SetPreparedConnectionSourceForTests(IPreparedConnectionSource source)
    {
        Onboarding = CreateOnboarding(source);
    }

    public HttpClient Http { get; }
    public LicenseClient License { get; }
    public VoucherClient Vouchers { get; }
    public UsageEventClient UsageEvents { get; }

    /// <summary>
    /// The returned task is discarded, so the report runs without being awaited; it is tagged with
    /// the tier current at the time of the call.
    /// </summary>
    public void ReportScan(ScanResult result, string? errorCode)
        => UsageEvents.ReportScanAsync(result, errorCode, LicenseStatus.Tier);

    public SwitchableReceiptExtractor Extractor { get; }
    public SwitchableProcountorClient Procountor { get; }
    public IReceiptProcessingService Processing { get; }

    public LicenseStatus LicenseStatus { get; private set; }

    /// <summary>Vain yksikkötestit käyttävät tätä; pääikkuna käyttää tarkistusputkien kautta.</summary>
    internal void SetLicenseStatusForTests(LicenseStatus status)
    {
        // Bypasses RefreshLicenseAsync, so no extractor rebuild, voucher flush, logo refresh or
        // onboarding follows; only the shell is updated.
        LicenseStatus = status;
        PushShellState();
    }
    /// <summary>
    /// Incremented per license check; a check publishes its result only if no later check started
    /// meanwhile.
    /// </summary>
    private int _licenseGeneration;
    /// <summary>
    /// Holds whichever quota arrived last, from a license status or from the voucher client's
    /// QuotaUpdated event.
    /// </summary>
    public VoucherQuota? LastVouchers { get; private set; }

    private readonly Core.Licensing.SponsorLogoCache _sponsorLogo;

    /// <summary>Luetaan taustasäikeistä.</summary>
    private volatile string? _ticketEnvironment;

    public string? SponsorLogoPath { get; private set; }

    /// <summary>
    /// Null until UpdateCompanyTicketScope has set an environment; otherwise the ticket stored for
    /// that environment and account.
    /// </summary>
    public string? CompanyTicket
    {
        get
        {
            try
            {
                // The volatile field is read once so the null test and the lookup use the same
                // value.
                var environment = _ticketEnvironment;
                return environment is null
                    ? null
                    : _tickets.GetForAccount(environment, _ticketAccount);
            }
            catch (Exception e)
            {
                // Arvo luetaan taustasäikeistä (pyyntöjen otsikot), joten poikkeus
                // ei saa kaataa pyyntöä.
                AppLog.Error("[AppServices] Yritystunnistetta ei voitu lukea: " + e.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>
    /// Plan, warning and availability are written together by RebuildExtractorCore; the plan stays
    /// null while privacy is not accepted.
    /// </summary>
    public ExtractorPlan? ExtractorPlan { get; private set; }
    public string? ExtractorWarning { get; private set; }

    /// <summary>Jokin tunnistimista toimii, eli kuitteja voidaan lukea.</summary>
    public bool IsAiExtractionAvailable { get; private set; }

    /// <summary>
    /// Null when the last RebuildProcountorClient failed.
    /// </summary>
    public ProcountorAuthService? ProcountorAuth { get; private set; }

    /// <summary>Viimeisin kuitin vientiä estänyt asetusten puute tai null, kun viennille ei ole estettä.</summary>
    public string? ProcountorProblem { get; private set; }

    /// <summary>
    /// Set only by a successful ApplyConnection that carried a company name.
    /// </summary>
    public string? CompanyName { get; private set; }
    public string? LastConnectionError { get; private set; }
    public VersionCheckResult? LatestVersion { get; private set; }

    public string? StartupPdfPath { get; set; }
    public Action? CloseForUpdate { get; set; }

    /// <summary>
    /// Raised on the UI thread by every PushShellState, after the shell's properties have been set.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// A missing or unreadable setting counts as version 0, which is below the required version and
    /// so not accepted.
    /// </summary>
    public static bool IsPrivacyAccepted => (SafePrivacyVersion() ?? 0) >= PrivacyNoticeVersion;
    public static bool ShouldShowPrivacyNoticeAtStartup
    {
        get
        {
            var accepted = SafePrivacyVersion();
            // Shown when nothing is stored or the setting cannot be read, or when an older notice
            // was accepted. A stored 0 marks a decline and is not asked again at startup.
            // Examples: stored 3 shows the notice, 5 does not, 0 does not.
            return accepted is null or (>= 1 and < PrivacyNoticeVersion);
        }
    }

    /// <summary>
    /// Storing 0 on decline keeps the startup prompt from returning. The extractor is rebuilt
    /// either way because privacy gates AI extraction, while onboarding starts only on a change
    /// from not accepted to accepted.
    /// </summary>
    public void SetPrivacyAccepted(bool accepted)
    {
        var wasAccepted = IsPrivacyAccepted;
        AppSettings.SetPrivacyNoticeAcceptedVersion(accepted ? PrivacyNoticeVersion : 0);
        RebuildExtractor();
        if (accepted && !wasAccepted)
        {
            _ = RunOnboardingInBackgroundAsync();
        }
    }

    /// <summary>
    /// Can be called again: the previous shell's problem handler is detached first, so a replaced
    /// shell cannot keep triggering license checks. The closing push shows the current state on the
    /// new shell at once.
    /// </summary>
    public void AttachShell(IShellState shell, DispatcherQueue ui)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(ui);
        if (_shell is not null)
        {
            _shell.LicenseProblemDetected -= OnLicenseProblemDetected;
        }

        _shell = shell;
        _ui = ui;
        shell.LicenseProblemDetected += OnLicenseProblemDetected;
        PushShellState();
    }

    public IShellState? Shell => _shell;

    /// <summary>
    /// The shell is captured at call time, so the action runs against that shell even if
    /// AttachShell replaces it before the queued action runs.
    /// </summary>
    public void OnUi(Action<IShellState> action)
    {
        var shell = _shell;
        if (shell is null)
        {
            return;
        }

        RunOnUi(() => action(shell));
    }

    /// <summary>
    /// Runs inline when already on the UI thread and queues otherwise; exceptions are logged and
    /// not rethrown, so callers on any thread never see UI errors. Before AttachShell nothing runs.
    /// </summary>
    public void RunOnUi(Action action)
    {
        var ui = _ui;
        if (ui is null)
        {
            return;
        }
        if (ui.HasThreadAccess)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                AppLog.Error("[AppServices.OnUi] " + exception.GetType().Name + ": " + exception.Message);
            }
            return;
        }
        ui.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                AppLog.Error("[AppServices.OnUi] " + exception.GetType().Name + ": " + exception.Message);
            }
        });
    }

    /// <summary>
    /// Central pipeline for any license change. A failure other than the caller's own cancellation
    /// falls back to the cached status, so a status is always returned. Only the newest concurrent
    /// check publishes: checks A (generation 1) and B (generation 2) start; if A finishes last it
    /// sees 2, returns its status and changes nothing. After publishing, the extractor is rebuilt
    /// and voucher flush, logo refresh and onboarding are started without being awaited.
    /// </summary>
    public async Task<LicenseStatus> RefreshLicenseAsync(bool refresh, CancellationToken ct = default)
    {
        var generation = Interlocked.Increment(ref _licenseGeneration);
        LicenseStatus status;
        try
        {
            status = await License.CheckAsync(SafeLicenseKey(), refresh, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token propagates; cancellation
            // raised inside the client without it goes to the cached fallback below.
            throw;
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Lisenssin tarkistus epäonnistui: " + exception.GetType().Name + ": " + exception.Message);
            status = License.GetCachedStatus(SafeLicenseKey());
        }

        // Volatile.Read pairs with Interlocked.Increment so this comparison sees the latest
        // generation written by any thread.
        if (generation != Volatile.Read(ref _licenseGeneration))
        {
            // Uudempi tarkistus valmistui jo – vanha tulos hylätään.
            return status;
        }

        // The tier is captured before LicenseStatus is overwritten, so the quota rule below can
        // detect a tier change.
        var previousTier = LicenseStatus.Tier;
        LicenseStatus = status;
        UpdateTransferHint();
        // Keeps the known quota only when the status came from cache, a quota is already known,
        // the tier is unchanged and the status carries a quota. In every other case the status's
        // quota, possibly null, replaces it, so a cached status cannot overwrite a fresher quota
        // received through QuotaUpdated.
        if (!status.FromCache || LastVouchers is null || previousTier != status.Tier || status.Vouchers is null)
        {
            LastVouchers = status.Vouchers;
        }

        // Rebuilt after publishing because RebuildExtractorCore reads LicenseStatus for the tier
        // and the paid-license key.
        RebuildExtractor();
        // Offline vouchers are not flushed while activation still needs input.
        if (status.State != LicenseState.ActivationNeedsInput)
        {
            _ = FlushOfflineVouchersAsync();
        }
        _ = RefreshSponsorLogoAsync(status);

        // Onboarding and the company settings refresh run after this method returns, and
        // AfterLicenseCheckAsync handles their failures itself.
        _ = AfterLicenseCheckAsync(status, refresh);
        return status;
    }

    /// <summary>
    /// Runs onboarding without its own company-settings refresh, then refreshes company settings
    /// exactly once for this check. The signal is set in finally, so a failed attempt still
    /// releases WaitForFirstOnboardingAsync; calls from later checks find it already set and do
    /// nothing.
    /// </summary>
    private async Task AfterLicenseCheckAsync(LicenseStatus status, bool refresh)
    {
        try
        {
            // Ennen RefreshCompanySettingsAsync:a, joka ajetaan tämän jälkeen kerran.
            await RunOnboardingAsync(force: false, refreshCompanySettings: false).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Valmistellun yhteyden haku lisenssin tarkistuksen jälkeen: " + exception.GetType().Name);
        }
        finally
        {
            _firstOnboarding.TrySetResult();
        }
        await RefreshCompanySettingsAsync(status, refresh).ConfigureAwait(false);
    }

    /// <summary>Odottaa ensimmäistä valmistellun yhteyden hakua, enintään annetun ajan.</summary>
    public async Task WaitForFirstOnboardingAsync(TimeSpan timeout)
    {
        try
        {
            // Only the timeout needs handling: the source is completed only with TrySetResult, so
            // the awaited task never faults.
            await _firstOnboarding.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Käynnistys jäi määräajan yli: sovellus jatkuu ilman valmisteltua yhteyttä.
        }
    }

    /// <summary>
    /// Applies settings carried in a sponsor-tier license to the current company's posting rules,
    /// and is reached only when RefreshCompanySettingsAsync applied no fetched package. It returns
    /// quietly for other tiers or when no settings are present. Only when the applier reports a
    /// change are the rules saved and the UI's expense types refreshed.
    /// </summary>
    private void ApplySponsorSettings(LicenseStatus status)
    {
        if (status.Tier != LicenseTier.Sponsor || status.Sponsor?.Settings is not { } settings)
        {
            return;
        }

        try
        {
            var companyKey = AppSettings.GetProcountorCompanyName();
            // Load reports a failure through PostingRules.LastLoadError instead of throwing, so
            // that property is checked right after the call.
            var config = PostingRules.Load(companyKey);
            // Settings already taken from valtenor.ai take precedence over the sponsor's settings,
            // and a posting rules file that failed to load is never overwritten.
            if (PostingRules.LastLoadError is not null || config.AppliedCompanySettings?.Source == "valtenor.ai")
            {
                return;
            }
            if (!SponsorSettingsApplier.Apply(config, settings))
            {
                return;
            }
            PostingRules.Save(config, companyKey);
            OnUi(shell => shell.RefreshEnabledExpenseTypes());
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Tilitoimiston oletuksia ei voitu viedä: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>Viimeisin määritysselvitys valtenor.ai:sta, jonka vienti on vielä kesken. Null, kun tilillä ei ole odottavaa.</summary>
    public PendingCompanySettings? PendingCompanySettings { get; private set; }

    /// <summary>
    /// Fetches only for a paid, active, non-override license whose key can be read; otherwise
    /// result stays null. A changed package is applied and ends the method, so sponsor settings are
    /// not also applied in the same pass. Any other outcome, including a failed fetch that is only
    /// logged, clears pending confirmations and gives sponsor settings their turn.
    /// </summary>
    private async Task RefreshCompanySettingsAsync(LicenseStatus status, bool refresh)
    {
        try
        {
            // Kehitysavaimella ei haeta palvelimen määrityksiä.
            CompanySettingsFetchResult? result = null;
            if (status.IsPaidActive && !status.IsDevOverride && SafeLicenseKey() is { } serverLicenseKey)
            {
                result = await CompanySettingsSource.GetAsync(serverLicenseKey, refresh).ConfigureAwait(false);
            }

            // Matches only when both the package and its id are present.
            if (result is { Status: CompanySettingsFetchStatus.Changed, Package: { } package, PackageId: { } packageId })
            {
                ApplyFetchedCompanySettings(package, packageId);
                return;
            }
            if (result is { Status: CompanySettingsFetchStatus.Failed, Problem: { } problem })
            {
                AppLog.Error("[AppServices] Yrityksen asetuksia ei saatu valtenor.ai:sta: " + problem);
            }

            SetPendingCompanySettings(null);
            ApplySponsorSettings(status);
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Yrityksen asetuksia ei voitu ottaa käyttöön: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Automatic apply with empty accept and decline sets, so nothing needing the user's answer is
    /// decided here. What is still open is planned again on the updated config and kept as
    /// PendingCompanySettings until the user answers through ApplyCompanySettings.
    /// </summary>
    private void ApplyFetchedCompanySettings(CompanySettingsPackage package, string packageId)
    {
        var companyKey = AppSettings.GetProcountorCompanyName();
        var config = PostingRules.Load(companyKey);
        // A broken rules file leaves the pending confirmations as they were.
        if (PostingRules.LastLoadError is not null)
        {
            // Viallista postingrules.json-tiedostoa ei ylikirjoiteta.
            return;
        }

        var result = CompanySettingsMerger.Apply(config, package, packageId, "valtenor.ai", NoKeys, NoKeys, DateTimeOffset.UtcNow);
        // The rules file is written only when the merge changed something.
        if (result.RulesChanged)
        {
            PostingRules.Save(config, companyKey);
        }
        var remaining = CompanySettingsMerger.Plan(config, package).Confirmations;
        // Pending is cleared when nothing remains to confirm.
        SetPendingCompanySettings(remaining.Count > 0 ? new PendingCompanySettings(package, packageId, remaining) : null);

        if (result.Applied > 0)
        {
            OnUi(shell => shell.RefreshEnabledExpenseTypes());
        }
        // A null notice leaves the status line untouched.
        var notice = CompanySettingsText.Notice(package.Issuer, result.Applied, remaining.Count);
        if (notice is not null)
        {
            OnUi(shell => shell.SetStatusMessage(StartupWarnings.Append(shell.StatusMessage, [notice])));
        }
    }

    /// <summary>
    /// Vie määritysselvityksen paikallisiin asetuksiin käyttäjän hyväksymin ja hylkäämin valinnoin.
    /// </summary>
    public CompanySettingsApplyResult ApplyCompanySettings(
        CompanySettingsPackage package,
        string packageId,
        string source,
        IReadOnlySet<string> accepted,
        IReadOnlySet<string> declined,
        string companyKey)
    {
        // Unlike the automatic path, a broken rules file is reported to the caller as an exception
        // instead of being skipped.
        var config = PostingRules.Load(companyKey);
        if (PostingRules.LastLoadError is { } loadError)
        {
            throw new InvalidOperationException(loadError);
        }

        var result = CompanySettingsMerger.Apply(config, package, packageId, source, accepted, declined, DateTimeOffset.UtcNow);
        if (result.RulesChanged)
        {
            PostingRules.Save(config, companyKey);
        }
        // Open confirmations are recomputed from the stored pending package against the updated
        // config; the record is copied with only Confirmations replaced, and dropped when none
        // remain.
        var remaining = PendingCompanySettings;
        if (remaining is not null)
        {
            var pending = CompanySettingsMerger.Plan(config, remaining.Package).Confirmations;
            SetPendingCompanySettings(pending.Count > 0 ? remaining with { Confirmations = pending } : null);
        }
        // Expense types are refreshed even when the merge changed nothing.
        OnUi(shell => shell.RefreshEnabledExpenseTypes());
        return result;
    }

    /// <summary>
    /// Does nothing when old and new are both null. Clearing also removes the pending notice from
    /// the status line on the UI thread, where an ordinal comparison sets the message only when the
    /// text actually changed.
    /// </summary>
    private void SetPendingCompanySettings(PendingCompanySettings? pending)
    {
        if (pending is null && PendingCompanySettings is null)
        {
            return;
        }
        PendingCompanySettings = pending;

        if (pending is null)
        {
            RunOnUi(() =>
            {
                if (Shell is not { } shell)
                {
                    return;
                }
                var withoutNotice = CompanySettingsText.RemovePendingNotice(shell.StatusMessage, PrintHint);
                if (!string.Equals(withoutNotice, shell.StatusMessage, StringComparison.Ordinal))
                {
                    shell.SetStatusMessage(withoutNotice);
                }
            });
        }

        PushShellState();
    }

    /// <summary>
    /// Does nothing when no offline vouchers are pending; failures are only logged, so callers that
    /// discard the task never see it fault.
    /// </summary>
    public async Task FlushOfflineVouchersAsync()
    {
        try
        {
            if (Vouchers.PendingOfflineCount > 0)
            {
                await Vouchers.FlushOfflineAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Tositteiden jälki-ilmoitus epäonnistui: " + exception.GetType().Name);
        }
    }

    private static string? DevSponsorLogoFor(LicenseStatus status)
    {
        return null;
    }

    /// <summary>
    /// Kun kuva on paikallisessa välimuistissa, sen polku menee näkyville heti; muuten
    /// kuva ladataan.
    /// </summary>
    private async Task RefreshSponsorLogoAsync(LicenseStatus status)
    {
        // Only the sponsor tier with a non-empty logo hash looks up a path; otherwise the path
        // stays null and a previous logo is cleared.
        try
        {
            string? path = DevSponsorLogoFor(status);
            if (path is null && status.Tier == LicenseTier.Sponsor)
            {
                var sponsor = status.Sponsor;
                if (sponsor is { LogoSha256.Length: > 0 })
                {
                    path = _sponsorLogo.GetCached(sponsor.LogoSha256);
                    // Downloads only on a cache miss.
                    path ??= await _sponsorLogo.EnsureAsync(sponsor).ConfigureAwait(false);
                }
            }
            // RefreshLicenseAsync passes the exact object it published, so a reference check shows
            // whether that status is still current.
            if (!ReferenceEquals(status, LicenseStatus))
            {
                // Uusi lisenssin tarkistus ehti ennen haun valmistumista ja aloitti
                // oman, uudemman haun.
                return;
            }
            // Publishes when the path changed, compared without regard to case, and also whenever
            // a path exists; a null path replacing null causes no push.
            if (!string.Equals(SponsorLogoPath, path, StringComparison.OrdinalIgnoreCase) || path is not null)
            {
                SponsorLogoPath = path;
                PushShellState();
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Sponsorin logoa ei voitu päivittää: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// The build runs under _rebuildGate and the push runs outside it, so no UI work happens while
    /// the lock is held.
    /// </summary>
    public void RebuildExtractor()
    {
        lock (_rebuildGate)
        {
            RebuildExtractorCore();
        }
        PushShellState();
    }

    /// <summary>
    /// Chooses the extractor from privacy, tier, chosen provider, key presence and fallback
    /// permission. Without privacy acceptance AI is off and the plan stays null. Otherwise the
    /// planner's primary is built and, when the plan names a fallback, wrapped together with it
    /// under both providers' display names. Any build failure, such as a missing key, installs an
    /// unavailable extractor with a generic warning.
    /// </summary>
    private void RebuildExtractorCore()
    {
        var status = LicenseStatus;
        IReceiptExtractor extractor;
        ExtractorPlan? plan = null;
        string? warning;

        var isAiAvailable = false;
        if (!IsPrivacyAccepted)
        {
            warning = PrivacyDisabledMessage;
            extractor = new UnavailableReceiptExtractor("AI_DISABLED", warning);
        }
        else
        {
            plan = ExtractorPlanner.Choose(
                status.Tier,
                AppSettings.GetReceiptExtractorProvider(),
                AppSettings.HasClaudeApiKey(),
                AppSettings.HasMoonshotApiKey(),
                AppSettings.GetAllowAiFallback());
            warning = plan.Warning;
            try
            {
                var primary = CreateExtractor(plan.Primary, status, plan.Warning);
                extractor = plan.Fallback is { } fallbackKind
                    ? new FallbackReceiptExtractor(
                        primary,
                        CreateExtractor(fallbackKind, status, null),
                        ProviderName(plan.Primary),
                        ProviderName(fallbackKind))
                    : primary;
                // Availability depends only on the primary kind; a None primary still installs an
                // extractor that reports the missing key.
                isAiAvailable = plan.Primary != ExtractorKind.None;
            }
            catch (Exception exception)
            {
                AppLog.Error("[AppServices] Tunnistusta ei voitu rakentaa: " + exception.GetType().Name + ": " + exception.Message);
                warning = "Tekoälytunnistusta ei voitu ottaa käyttöön. Tarkista avaimet kohdassa Asetukset → Tekoäly.";
                extractor = new UnavailableReceiptExtractor("API_KEY_MISSING", warning);
            }
        }

        // All four values change together under _gate, so a plan is never published with the
        // warning or extractor of another build.
        lock (_gate)
        {
            ExtractorPlan = plan;
            ExtractorWarning = warning;
            IsAiExtractionAvailable = isAiAvailable;
            Extractor.Current = extractor;
        }
    }

    /// <summary>
    /// Maps a kind to an extractor. The license key goes to the first kind only for an active paid
    /// license. A missing second key throws InvalidOperationException here, which
    /// RebuildExtractorCore catches. Any other kind, including None, becomes an unavailable
    /// extractor carrying the planner's warning or the missing-key message.
    /// </summary>
    private IReceiptExtractor CreateExtractor(ExtractorKind kind, LicenseStatus status, string? warning)
    {
        return kind switch
        {
            ExtractorKind.GartaRo => new GartaRoReceiptExtractor(
                Http,
                DeviceId.Hash,
                status.IsPaidActive ? SafeLicenseKey() : null,
                null,
                null,
                null,
                () => CompanyTicket),
            ExtractorKind.Claude => new ClaudeReceiptExtractor(Http, AppSettings.GetClaudeApiKey()!, AppSettings.GetClaudeModel()),
            ExtractorKind.Moonshot => new MoonshotReceiptExtractor(Http, AppSettings.GetMoonshotApiKey() ?? throw new InvalidOperationException("Moonshot-avain puuttuu.")),
            _ => new UnavailableReceiptExtractor("API_KEY_MISSING", warning ?? NoAiKeyMessage),
        };
    }

    /// <summary>
    /// Display names for the fallback wrapper; every kind not listed, including None, gets the last
    /// name.
    /// </summary>
    private static string ProviderName(ExtractorKind kind) => kind switch
    {
        ExtractorKind.GartaRo => "valtenor.ai",
        ExtractorKind.Moonshot => "Moonshot",
        _ => "Claude",
    };

    /// <summary>
    /// PushShellState marshals to the UI thread, so this handler can be raised from any thread.
    /// </summary>
    private void OnVoucherQuotaUpdated(object? sender, VoucherQuota quota)
    {
        LastVouchers = quota;
        PushShellState();
    }

    /// <summary>
    /// Moves the license check to a pool thread so the thread raising Changed is not held up;
    /// refresh is false here, unlike the forced check in OnLicenseProblemDetected.
    /// </summary>
    private void OnCompanyTicketChanged(object? sender, EventArgs e)
    {
        _ = Task.Run(async () =>
        {
            try { await RefreshLicenseAsync(refresh: false).ConfigureAwait(false); }
            catch (Exception exception) { AppLog.Error("[AppServices] Lisenssin tarkistus yritystunnisteen vaihduttua epäonnistui: " + exception.GetType().Name); }
        });
    }

    /// <summary>
    /// Debounced: reports at 0 s and 30 s give one forced check, and a report at 61 s gives
    /// another. The time is recorded before the check runs, so a failed check still blocks new
    /// attempts for the whole window.
    /// </summary>
    private void OnLicenseProblemDetected(object? sender, EventArgs e)
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastLicenseProblemCheck < LicenseProblemDebounce)
        {
            return;
        }

        _lastLicenseProblemCheck = now;
        _ = Task.Run(async () =>
        {
            try { await RefreshLicenseAsync(refresh: true).ConfigureAwait(false); }
            catch (Exception exception) { AppLog.Error("[AppServices] Lisenssin uudelleentarkistus epäonnistui: " + exception.Message); }
        });
    }

    /// <summary>
    /// Rescopes the ticket first, and drops the cached chart because the connection may now belong
    /// to another company. On success the real client is wrapped so voucher limits gate it; on
    /// failure a stub holding the problem text is installed and the problem is kept for status
    /// lines. Configuration exceptions supply their own message and are not logged, while other
    /// failures get a prefix and a log entry.
    /// </summary>
    public void RebuildProcountorClient()
    {
        UpdateCompanyTicketScope();
        _chart = null;
        try
        {
            var auth = CreateProcountorAuth(null);
            ProcountorAuth = auth;
            Procountor.Current = new VoucherGatedProcountorClient(
                new ProcountorClient(Http, auth),
                Vouchers);
            ProcountorProblem = null;
        }
        catch (Exception exception)
        {
            var problem = exception is ProcountorConfigurationException
                ? exception.Message
                : "Procountor-yhteyttä ei voitu muodostaa: " + exception.Message;
            ProcountorAuth = null;
            ProcountorProblem = problem;
            Procountor.Current = new ProcountorClientStub(problem);
            if (exception is not ProcountorConfigurationException)
            {
                AppLog.Error("[AppServices] Procountor-asiakasta ei voitu rakentaa: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
        PushShellState();
    }

    /// <summary>
    /// Yritykset, joiden Procountor-yhteys on tällä koneella valmiina.
    /// </summary>
    public IReadOnlyList<CompanyOption> Companies
    {
        // At most one entry: the connected environment with the configured name, falling back to
        // the name from the last connection test; empty when either is missing.
        get
        {
            var environment = Procountor.EnvironmentKey;
            var name = SafeConfiguredCompanyName() ?? CompanyName;
            return environment is not null && !string.IsNullOrWhiteSpace(name)
                ? new[] { new CompanyOption(environment, name.Trim()) }
                : Array.Empty<CompanyOption>();
        }
    }

    public string? SelectedCompanyKey => Procountor.EnvironmentKey;

    /// <summary>
    /// Yrityksen valinta. Tällä koneella on vain yksi Procountor-yhteys, joten
    /// valinta ei koskaan vaihda yritystä ja palauttaa false.
    /// </summary>
    public bool SelectCompany(string key)
    {
        // Selecting the current key changes nothing; any other key is only logged.
        if (string.Equals(key, SelectedCompanyKey, StringComparison.Ordinal))
        {
            return false;
        }
        AppLog.Error("[AppServices] Yritystä ei voitu valita: yritys ei ole tämän koneen Procountor-yhteys.");
        return false;
    }

    /// <summary>
    /// Rajaa yritystunnisteen (<see cref="CompanyTicketStore"/>) nykyiseen Procountor-avaimeen
    /// ja ympäristöön; tyhjentää tunnisteen, kun avain tai ympäristö puuttuu tai vaihtuu.
    /// </summary>
    private void UpdateCompanyTicketScope()
    {
        try
        {
            // Both key and environment are required; an invalid base URL leaves environment null
            // and takes the clearing branch.
            var key = AppSettings.GetProcountorApiKey();
            string? environment = null;
            try
            {
                environment = ProcountorEnvironment.GetEnvironmentName(AppSettings.GetProcountorBaseUrl());
            }
            catch (ProcountorConfigurationException)
            {
                // Virheelliseksi jäänyt palvelinosoite: ympäristön nimeä ei ole,
                // mutta tunnisteen on siitä huolimatta oltava pois.
            }
            if (environment is null || string.IsNullOrWhiteSpace(key))
            {
                // The environment is cleared first, so CompanyTicket already returns null before
                // the store is emptied.
                _ticketEnvironment = null;
                // Resets the account marker to the field's initial value.
                _ticketAccount = "-";
                _tickets.Clear();
                return;
            }
            // The account is written before the environment, so a reader that sees the new
            // environment also sees the new account.
            _ticketAccount = CompanyTicketStore.AccountHash(key);
            _ticketEnvironment = environment;
            // Keeps stored tickets only when they belong to this environment and key.
            _tickets.ClearUnlessFor(environment, key);
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Yritystunnisteen tarkistus epäonnistui: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// With null settings the auth is built from the saved settings; given settings let a prepared
    /// connection be tested before anything is saved. A broker configuration error is logged and
    /// the auth is built without a broker.
    /// </summary>
    public ProcountorAuthService CreateProcountorAuth(ProcountorAuthSettings? settings)
    {
        IProcountorTokenBroker? broker = null;
        try
        {
            broker = new GartaRoProcountorTokenBroker(
                Http,
                GartaRo.ProcountorTokenEndpoint,
                () => DeviceId.Hash,
                SafeLicenseKey,
                GartaRo.Display(GartaRo.AppVersion),
                _tickets);
        }
        catch (ProcountorConfigurationException exception)
        {
            AppLog.Error("[AppServices] Kirjautumispalvelua ei voitu käyttää: " + exception.Message);
        }

        return settings is null
            ? ProcountorAuthService.CreateFromAppSettings(Http, broker)
            : new ProcountorAuthService(Http, settings, broker);
    }

    /// <summary>
    /// Creates a new activation client on each call; the watcher receives this method as its
    /// factory.
    /// </summary>
    public IProcountorActivationService CreateProcountorActivation()
        => new GartaRoProcountorActivationClient(
            Http,
            GartaRoProcountorActivationClient.DefaultStartEndpoint,
            GartaRoProcountorActivationClient.DefaultStatusEndpoint,
            () => DeviceId.Hash,
            SafeLicenseKey,
            GartaRo.Display(GartaRo.AppVersion),
            null,
            null);

    /// <summary>
    /// True means the Procountor setup should come before a receipt: no company name yet, no
    /// expense-type accounts yet, or the settings could not be read. A rules file that fails to
    /// load gives false, so a broken file does not force the setup.
    /// </summary>
    public static bool NeedsProcountorBeforeReceipt()
    {
        try
        {
            var companyKey = AppSettings.GetProcountorCompanyName();
            if (string.IsNullOrWhiteSpace(companyKey))
            {
                return true;
            }
            var config = PostingRules.Load(companyKey);
            return PostingRules.LastLoadError is null && config.ExpenseTypeAccounts.Count == 0;
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Procountor-tarpeen tarkistus: " + exception.Message);
            return true;
        }
    }

    public async Task<ProcountorConnectionResult> TestConnectionAsync(IProcountorAuthService auth, CancellationToken ct = default)
    {
        // Yhteys on tässä OAuth/JWT-tunnistautuminen ja /session/currentuser; sanomassa
        // näytetään todella käytettävä ympäristö, jotta Demo jää erottuvaksi Tuotannosta.
        var environment = GetEnvironmentDisplayName();
        // The linked source cancels on either the caller's token or the time limit; the catch
        // filters below tell the two apart by checking the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProcountorConnectTimeout);
        try
        {
            await auth.GetAccessTokenAsync(cts.Token).ConfigureAwait(false);
            var companyName = await WeldeNor.Procountor.ProcountorSessionService.GetSessionCompanyNameAsync(Http, auth, cts.Token).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(companyName)
                ? new ProcountorConnectionResult(true, null, environment, $"Yhteys toimii ({environment}), mutta yrityksen nimeä ei saatu.")
                : new ProcountorConnectionResult(true, companyName.Trim(), environment, $"Yhteys toimii: {companyName.Trim()} ({environment}).");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the time limit, not the caller, cancelled; the caller's own
            // cancellation propagates.
            return new ProcountorConnectionResult(false, null, environment, $"Yhteyttä Procountoriin ei saatu {ProcountorConnectTimeout.TotalSeconds:0} sekunnissa. Tarkista verkkoyhteys ja yritä uudelleen.");
        }
        catch (ProcountorApiException exception)
        {
            return new ProcountorConnectionResult(false, null, environment, exception.UserMessage);
        }
        catch (ProcountorConfigurationException exception)
        {
            return new ProcountorConnectionResult(false, null, environment, exception.Message);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure except cancellation is logged and returned as a failed result
            // carrying the exception message.
            AppLog.Error("[AppServices] Procountor-yhteystesti: " + exception.GetType().Name + ": " + exception.Message);
            return new ProcountorConnectionResult(false, null, environment, "Procountor-yhteys epäonnistui: " + exception.Message);
        }
    }

    /// <summary>
    /// Records the outcome of a connection test. A failure keeps its message as
    /// LastConnectionError. A success clears it; if a name came back, the name is remembered,
    /// persisted only when it differs (ordinal comparison), and the connection warning is removed
    /// from the status line. A success without a name leaves the stored name unchanged.
    /// </summary>
    public void ApplyConnection(ProcountorConnectionResult result)
    {
        if (!result.Success)
        {
            LastConnectionError = result.Message;
            PushShellState();
            return;
        }

        LastConnectionError = null;
        if (string.IsNullOrWhiteSpace(result.CompanyName))
        {
            PushShellState();
            return;
        }

        CompanyName = result.CompanyName;
        try
        {
            if (!string.Equals(AppSettings.GetProcountorCompanyName(), result.CompanyName, StringComparison.Ordinal))
            {
                AppSettings.SetProcountorCompanyName(result.CompanyName);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Yrityksen nimeä ei voitu tallentaa: " + exception.Message);
        }
        PushShellState();
        ClearConnectionWarning();
    }

    /// <summary>Poistaa tilarivin hakuvirheen, jos yhteys onnistui. Muu tilan teksti (esim. kuittiviesti) säilyy.</summary>
    private void ClearConnectionWarning()
    {
        // The status message is read and replaced on the UI thread, so the comparison and the
        // update see the same text.
        RunOnUi(() =>
        {
            if (Shell is not { } shell)
            {
                return;
            }
            var withoutWarning = StartupWarnings.RemoveConnectionWarning(shell.StatusMessage, PrintHint);
            if (!string.Equals(withoutWarning, shell.StatusMessage, StringComparison.Ordinal))
            {
                shell.SetStatusMessage(withoutWarning);
            }
        });
    }

    /// <summary>
    /// Valmistellun Procountor-yhteyden haku ja käyttöönotto.
    /// </summary>
    public OnboardingCoordinator Onboarding { get; private set; } = null!;

    /// <summary>Kutsutaan, kun valmisteltu yhteys on tallennettu ja Procountor-pääsy rakennettu uudelleen.</summary>
    public event EventHandler? PreparedConnectionApplied;

    /// <summary>
    /// Computed on each read from the current status and key.
    /// </summary>
    public OnboardingLicenseFacts OnboardingFacts =>
        OnboardingUi.LicenceFacts(LicenseStatus, SafeLicenseKey());

    /// <summary>
    /// Käy valmistelun läpi: tarvittaessa valmisteltu Procountor-yhteys palvelimelta ja
    /// oletukset. Yksi ajo kerrallaan.
    /// </summary>
    public Task<OnboardingRunResult> RunOnboardingAsync(bool force, bool refreshCompanySettings = true, CancellationToken ct = default)
        => RunOnboardingCoreAsync(force, refreshCompanySettings, fromRecheck: false, ct);

    /// <summary>
    /// Holds the gate only around the coordinator run, so status display, events and the settings
    /// refresh happen after release and a waiting run can start. Cancellation while waiting for the
    /// gate throws before anything changes. An applied connection raises PreparedConnectionApplied
    /// on the UI thread and refreshes company settings unless the caller will do so, as
    /// AfterLicenseCheckAsync does. The recheck loop is then started or stopped to match the
    /// coordinator's waiting state.
    /// </summary>
    private async Task<OnboardingRunResult> RunOnboardingCoreAsync(bool force, bool refreshCompanySettings, bool fromRecheck, CancellationToken ct)
    {
        await _onboardingGate.WaitAsync(ct).ConfigureAwait(false);
        OnboardingRunResult result;
        try
        {
            result = await Onboarding.RunAsync(force, ct).ConfigureAwait(false);
        }
        finally
        {
            _onboardingGate.Release();
        }

        ShowOnboardingStatus(result, fromRecheck);
        PushShellState();
        if (result.Outcome == OnboardingRunOutcome.Applied)
        {
            RunOnUi(() => PreparedConnectionApplied?.Invoke(this, EventArgs.Empty));
            if (refreshCompanySettings)
            {
                await RefreshCompanySettingsAsync(LicenseStatus, refresh: false).ConfigureAwait(false);
            }
        }
        UpdateOnboardingRecheck();
        return result;
    }

    /// <summary>
    /// Logs failures so the task discarded by SetPrivacyAccepted never faults unobserved.
    /// </summary>
    private async Task RunOnboardingInBackgroundAsync()
    {
        try
        {
            await RunOnboardingAsync(force: false).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Valmistellun yhteyden haku epäonnistui: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Stop flags are set under each loop's own lock, so neither loop can be started again
    /// afterward, and any running loop is cancelled.
    /// </summary>
    public void StopOnboardingRecheck()
    {
        lock (_recheckGate)
        {
            _onboardingStopped = true;
            _recheckCts?.Cancel();
            _recheckCts = null;
        }
        lock (_activationGate)
        {
            _activationStopped = true;
            _activationCts?.Cancel();
            _activationCts = null;
        }
    }

    /// <summary>Oma Procountor-yhdistäminen, erillään asiakastilin valmistelusta.</summary>
    public ProcountorActivationWatcher ProcountorActivation { get; }
    public event EventHandler? ProcountorActivationChanged;

    /// <summary>Tilarivin osa, null kun Procountor-yhdistämistä ei ole.</summary>
    public string? ProcountorActivationLine
    {
        get
        {
            try
            {
                // Approved companies are looked up only once the pending activation has a result.
                var pending = ProcountorActivation.Current;
                return ProcountorActivationUi.StatusLine(
                    pending,
                    pending is { HasResult: true } ? ProcountorActivation.ApprovedCompanies() : null);
            }
            catch (Exception exception)
            {
                AppLog.Error("[AppServices] Yhdistämisen tilarivi: " + exception.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>
    /// Kysyy käynnistyksessä palvelimelta odottavan Procountor-yhdistämisen tilan enintään
    /// annetun ajan ja käynnistää taustakyselyn (vrt. <see cref="OnProcountorActivationChanged"/>).
    /// </summary>
    public async Task StartProcountorActivationWatchAsync(TimeSpan timeout)
    {
        try
        {
            if (IsPrivacyAccepted && ProcountorActivation.IsWaiting)
            {
                // Waits for one poll or the timeout, whichever comes first; the poll itself is not
                // cancelled on timeout and continues in the background.
                await Task.WhenAny(ProcountorActivation.PollAsync(CancellationToken.None), Task.Delay(timeout)).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Yhdistämisen tilakysely käynnistyksessä: " + exception.GetType().Name);
        }
        // Runs even when polling failed, so the status line and the background watch still follow
        // the watcher's state.
        UpdateActivationStatusLine();
        EnsureActivationWatch();
    }

    private void OnProcountorActivationChanged()
    {
        // Watcher changes update the status line, push state, raise ProcountorActivationChanged on
        // the UI thread and restart the background watch if activation is still waiting and no
        // loop runs.
        UpdateActivationStatusLine();
        PushShellState();
        RunOnUi(() => ProcountorActivationChanged?.Invoke(this, EventArgs.Empty));
        EnsureActivationWatch();
    }

    private readonly object _activationGate = new();

    /// <summary>
    /// Starts at most one watch loop: not after StopOnboardingRecheck, not while one runs, not
    /// without privacy acceptance, and only while activation is waiting.
    /// </summary>
    private void EnsureActivationWatch()
    {
        lock (_activationGate)
        {
            if (_activationStopped || _activationCts is not null || !IsPrivacyAccepted || !ProcountorActivation.IsWaiting)
            {
                return;
            }
            var cts = new CancellationTokenSource();
            _activationCts = cts;
            _ = WatchProcountorActivationAsync(cts);
        }
    }

    /// <summary>
    /// Waits one interval before each poll and ends once the watcher stops waiting. The finally
    /// clears _activationCts only if it still holds this loop's source, so an ending loop never
    /// clears the source of a newer one.
    /// </summary>
    private async Task WatchProcountorActivationAsync(CancellationTokenSource cts)
    {
        try
        {
            while (ProcountorActivation.IsWaiting)
            {
                await Task.Delay(ProcountorActivationWatcher.RecheckInterval, cts.Token).ConfigureAwait(false);
                await ProcountorActivation.PollAsync(cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Kysely pysäytettiin.
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Yhdistämisen taustakysely päättyi: " + exception.GetType().Name);
        }
        finally
        {
            lock (_activationGate)
            {
                if (ReferenceEquals(_activationCts, cts))
                {
                    _activationCts = null;
                }
            }
        }
    }

    /// <summary>Näyttää Procountor-yhdistämisen tilan tilarivillä; yhdistämisen päätyttyä sen loppusanoman.</summary>
    private void UpdateActivationStatusLine()
    {
        // With no live activation line, the watcher's last end message is shown instead.
        var line = ProcountorActivationLine;
        if (line is null && ProcountorActivation.LastEndMessage is { Length: > 0 } endMessage)
        {
            line = endMessage;
        }
        RunOnUi(() =>
        {
            // _activationStatusLine is read and written only inside this UI-thread action, so it
            // holds the last line placed here. If ReplaceLine returns null the status stays as it
            // is, but the new line is still remembered.
            if (Shell is not { } shell || string.Equals(line, _activationStatusLine, StringComparison.Ordinal))
            {
                return;
            }
            if (ProcountorActivationUi.ReplaceLine(shell.StatusMessage, _activationStatusLine, line, PrintHint) is { } updated)
            {
                shell.SetStatusMessage(updated);
            }
            _activationStatusLine = line;
        });
    }

    /// <summary>
    /// Keeps the recheck loop in line with the coordinator: one is started when it waits and none
    /// runs; otherwise any running loop is cleared and cancelled. The field is cleared before
    /// Cancel, so it is free again before the loop sees cancellation.
    /// </summary>
    private void UpdateOnboardingRecheck()
    {
        lock (_recheckGate)
        {
            if (Onboarding.IsWaiting && !_onboardingStopped)
            {
                if (_recheckCts is null)
                {
                    var cts = new CancellationTokenSource();
                    _recheckCts = cts;
                    _ = RecheckOnboardingAsync(cts);
                }
                return;
            }

            var active = _recheckCts;
            if (active is not null)
            {
                _recheckCts = null;
                active.Cancel();
            }
        }
    }

    /// <summary>
    /// Each run ends in UpdateOnboardingRecheck, which cancels this loop's own source once the
    /// coordinator stops waiting, and the next delay then ends the loop. On an unexpected failure
    /// the field is cleared only if it still holds this loop's source.
    /// </summary>
    private async Task RecheckOnboardingAsync(CancellationTokenSource cts)
    {
        try
        {
            while (true)
            {
                await Task.Delay(OnboardingCoordinator.RecheckInterval, cts.Token).ConfigureAwait(false);
                // Passing the loop's token also aborts a run still waiting for _onboardingGate.
                await RunOnboardingCoreAsync(force: false, refreshCompanySettings: true, fromRecheck: true, cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Sovellus sulkeutuu tai asiakastili tunnistettiin.
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Valmistellun yhteyden uudelleenkysely päättyi: " + exception.GetType().Name);
            lock (_recheckGate)
            {
                if (ReferenceEquals(_recheckCts, cts))
                {
                    _recheckCts = null;
                }
            }
        }
    }

    /// <summary>
    /// A recheck result whose text matches the last one shown is skipped unless it applied a
    /// connection. The defaults warning is taken and cleared atomically, so it appears once and
    /// only with an applied result. _lastOnboardingStatus is updated on the UI thread, and only
    /// when a line was produced.
    /// </summary>
    private void ShowOnboardingStatus(OnboardingRunResult result, bool fromRecheck)
    {
        // Uudelleenkysely ei toista samaa tilasanomaa.
        var currentStatus = result.StatusText;
        if (fromRecheck && result.Outcome != OnboardingRunOutcome.Applied
            && string.Equals(currentStatus, _lastOnboardingStatus, StringComparison.Ordinal))
        {
            return;
        }

        var defaultsWarning = result.Outcome == OnboardingRunOutcome.Applied
            ? Interlocked.Exchange(ref _onboardingDefaultsWarning, null)
            : null;
        // Setup lines are computed on the calling thread before the work moves to the UI thread.
        var setupLines = SetupStatusLines();

        RunOnUi(() =>
        {
            if (Shell is not { } shell)
            {
                return;
            }

            var line = OnboardingUi.StatusLine(shell.StatusMessage, result, PrintHint, setupLines);
            if (line is not null)
            {
                shell.SetStatusMessage(line);
                _lastOnboardingStatus = result.StatusText;
            }
            if (defaultsWarning is not null)
            {
                shell.SetStatusMessage(StartupWarnings.Append(shell.StatusMessage, [defaultsWarning]));
            }
        });
    }

    /// <summary>
    /// Päivittää tilarivin ohjeen asetusten siirrosta toiselta koneelta.
    /// </summary>
    private void UpdateTransferHint()
    {
        bool offer;
        try
        {
            offer = StartupWarnings.ShouldOfferTransfer(IsPrivacyAccepted, AppSettings.HasProcountorApiKey(), AppSettings.HasLicenseKey());
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Siirtovihjeen tarkistus: " + exception.GetType().Name);
            // When the settings cannot be read, the hint stays as it is.
            return;
        }

        // changed is true only when an earlier decision exists and differs: the first call gives
        // false, true followed by false gives true.
        var changed = _transferHintOffered is { } before && before != offer;
        _transferHintOffered = offer;
        RunOnUi(() =>
        {
            if (Shell is { } shell)
            {
                var updated = StartupWarnings.UpdateTransferHint(shell.StatusMessage, offer, changed, PrintHint);
                if (updated is not null)
                {
                    shell.SetStatusMessage(updated);
                }
            }
        });
    }

    /// <summary>Valmistellun yhteyden odotusrivi, tai muuten Procountor-yhdistämisen tilarivi.</summary>
    public string? OnboardingWaitingLine => Onboarding.IsWaiting
        ? OnboardingText.Waiting(OnboardingFacts.SponsorName)
        : ProcountorActivationLine;

    /// <summary>
    /// Collects up to two lines: the current client problem and the transfer suggestion. If reading
    /// settings fails, the lines collected before the failure are still returned.
    /// </summary>
    public IReadOnlyList<string> SetupStatusLines()
    {
        var lines = new List<string>();
        try
        {
            var hasApiKey = AppSettings.HasProcountorApiKey();
            if (ProcountorProblem is { Length: > 0 } problem)
            {
                lines.Add(StartupWarnings.ProcountorProblemWarning(problem, hasApiKey));
            }
            if (StartupWarnings.ShouldOfferTransfer(IsPrivacyAccepted, hasApiKey, AppSettings.HasLicenseKey()))
            {
                lines.Add("Onko WeldeNor jo käytössä toisella koneellasi? Siirrä asetukset sieltä: Asetukset → Ylläpito → Aktivoi toiselta koneelta.");
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Tilarivin käyttöönoton rivit: " + exception.GetType().Name);
        }
        return lines;
    }

    /// <summary>
    /// Ottaa valtenor.ai:sta saadun Procountor-yhteyden käyttöön tällä koneella, kun yhteys on
    /// testattu toimivaksi.
    /// </summary>
    private async Task<OnboardingApplyResult> ApplyPreparedConnectionAsync(PreparedConnection connection, CancellationToken ct)
    {
        // The previous base URL override is kept so a partial save can be rolled back.
        var previousBaseUrl = AppSettings.GetProcountorBaseUrlOverride();
        // Works out the base URL for the connection's environment and whether the stored value has
        // to change.
        var environment = OnboardingUi.EnvironmentFor(connection.Environment, AppSettings.GetProcountorBaseUrl());

        ProcountorAuthService auth;
        try
        {
            auth = CreateProcountorAuth(new ProcountorAuthSettings(
                environment.BaseUrl,
                connection.ApiKey,
                AppSettings.GetProcountorClientId(),
                AppSettings.GetProcountorClientSecret(),
                AppSettings.GetProcountorRedirectUri()));
        }
        catch (ProcountorConfigurationException exception)
        {
            return new OnboardingApplyResult(false, null, exception.Message);
        }

        // Tested with unsaved settings; nothing is stored unless the test succeeds.
        var result = await TestConnectionAsync(auth, ct).ConfigureAwait(false);
        // Stops before saving when cancellation arrived after the test had already completed.
        ct.ThrowIfCancellationRequested();
        if (!result.Success)
        {
            return new OnboardingApplyResult(false, null, result.Message);
        }

        // Yhteys on ehditty määrittää sillä välin muulla tavalla – sen ylle ei kirjoiteta.
        if (AppSettings.HasProcountorApiKey())
        {
            return new OnboardingApplyResult(false, null, "Procountor-yhteys määritettiin sillä välin toisella tavalla");
        }

        try
        {
            if (environment.Changes)
            {
                AppSettings.SetProcountorBaseUrl(environment.StoredValue);
            }
            // The base URL is written before the key; if either write fails, the rollback clears
            // the key and restores the previous URL.
            AppSettings.SetProcountorApiKey(connection.ApiKey);
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Valmisteltua yhteyttä ei voitu tallentaa: " + exception.GetType().Name);
            // Osittain tallennetut asetukset palautetaan.
            try
            {
                AppSettings.SetProcountorApiKey(null);
                AppSettings.SetProcountorBaseUrl(previousBaseUrl);
            }
            catch (Exception restoreException)
            {
                AppLog.Error("[AppServices] Procountor-asetuksia ei voitu palauttaa: " + restoreException.GetType().Name);
            }
            return new OnboardingApplyResult(false, null, "Procountor-asetuksia ei voitu tallentaa tälle koneelle");
        }

        // When the test returned no company name, the trimmed name that came with the prepared
        // connection is used instead.
        var tested = result.CompanyName is not { Length: > 0 } && connection.CompanyName is { Length: > 0 } provided
            ? result with { CompanyName = provided.Trim() }
            : result;
        // ApplyConnection persists the name first, and the rebuild then builds its auth from the
        // newly saved key and URL.
        ApplyConnection(tested);
        RebuildProcountorClient();

        // Defaults are fetched with the tested auth. Their error is kept for ShowOnboardingStatus,
        // which shows it once with the applied result, and it does not turn the result into a
        // failure.
        var defaults = await EnsureProcountorDefaultsAsync(auth, ct).ConfigureAwait(false);
        _onboardingDefaultsWarning = string.IsNullOrEmpty(defaults.Error) ? null : defaults.Error;

        return new OnboardingApplyResult(true, tested.CompanyName, null);
    }

    /// <summary>
    /// Chart cache tagged with the company it was loaded for; cleared on every client rebuild.
    /// </summary>
    private volatile ChartCache? _chart;
    private volatile string _ticketAccount = "-";
    /// <summary>
    /// Set by StopOnboardingRecheck and read under _recheckGate.
    /// </summary>
    private bool _onboardingStopped;
    private string? _lastOnboardingStatus;
    private string? _onboardingDefaultsWarning;
    private CancellationTokenSource? _activationCts;
    private bool _activationStopped;
    private string? _activationStatusLine;
    private bool? _transferHintOffered;

    /// <summary>
    /// Viimeksi haettu tilikartta, jos se on haettu nykyiselle yritykselle; muuten null.
    /// </summary>
    public IReadOnlyList<LedgerAccount>? ChartOfAccounts
    {
        get
        {
            // Returned only while the configured company name matches, ordinally, the one the
            // chart was loaded for.
            var snapshot = _chart;
            return snapshot is not null && string.Equals(snapshot.Company, AppSettings.GetProcountorCompanyName(), StringComparison.Ordinal)
                ? snapshot.Accounts
                : null;
        }
    }

    /// <summary>
    /// Hakee kaikki yrityksen tilit Procountorilta.
    /// </summary>
    public async Task<IReadOnlyList<LedgerAccount>> LoadChartOfAccountsAsync(IProcountorAuthService auth, CancellationToken ct)
    {
        // The company is read before the await, so the chart is tagged with the company current
        // when loading began. An empty result leaves the previous cache in place.
        var company = AppSettings.GetProcountorCompanyName();
        var accounts = await ProcountorCoaService.LoadChartOfAccountsAsync(Http, auth, ct).ConfigureAwait(false);
        if (accounts.Count > 0)
        {
            _chart = new ChartCache(company, accounts);
        }
        return accounts;
    }

    /// <summary>
    /// Hakee ALV-asetukset ja kulutyyppien tilit Procountorilta, jos niitä
    /// ei vielä ole tallennettuna.
    /// </summary>
    public async Task<ProcountorDefaultsResult> EnsureProcountorDefaultsAsync(IProcountorAuthService auth, CancellationToken ct = default)
    {
        // Two independent steps share one 60-second budget: VAT settings first, then expense
        // accounts. Each step collects its errors instead of throwing, so the second runs even
        // when the first fails; only the caller's own cancellation escapes.
        var vatReady = false;
        var added = 0;
        string? warning = null;
        List<string> errors = new();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(DefaultsTimeout);

        try
        {
            var (ok, detail) = await WeldeNor.Procountor.ProcountorSessionService.EnsureVatStatusConfigAsync(Http, auth, timeout.Token)
                .ConfigureAwait(false);
            vatReady = ok;
            if (ok)
            {
                // On success the detail becomes the result's warning; on failure it becomes the
                // error text.
                warning = detail;
            }
            else
            {
                errors.Add("ALV-asetuksia ei saatu haettua: " + (detail ?? "tuntematon syy."));
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            errors.Add("ALV-asetuksia ei saatu haettua: Procountor ei vastannut ajoissa.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            errors.Add("ALV-asetuksia ei saatu haettua: " + exception.Message);
        }

        try
        {
            var companyKey = AppSettings.GetProcountorCompanyName();
            // Loaded only to check LastLoadError; the accounts step is skipped when the rules file
            // is broken or the time budget is already spent.
            _ = PostingRules.Load(companyKey);
            if (PostingRules.LastLoadError is null && !timeout.IsCancellationRequested)
            {
                var accounts = await LoadChartOfAccountsAsync(auth, timeout.Token).ConfigureAwait(false);
                var fetchedRules = ProcountorCoaService.ExpenseAccountsFrom(accounts);
                if (fetchedRules.Count > 0)
                {
                    // Reloaded after the awaited fetch so the decision uses the rules as they are
                    // at that moment.
                    var config = PostingRules.Load(companyKey);
                    // An empty rules list is filled with every fetched account, and added counts
                    // only enabled ones: 12 fetched with 9 enabled gives 9. A non-empty list only
                    // loses the types whose account is missing from the chart.
                    if (PostingRules.LastLoadError is null && config.ExpenseTypeAccounts.Count == 0)
                    {
                        config.ExpenseTypeAccounts = fetchedRules;
                        PostingRules.Save(config, companyKey);
                        added = fetchedRules.Count(a => a.IsEnabled);
                    }
                    else if (PostingRules.LastLoadError is null)
                    {
                        var removed = ExpenseTypeSync.RemoveMissing(config, fetchedRules);
                        if (removed is { Count: > 0 })
                        {
                            PostingRules.Save(config, companyKey);
                            AppLog.Error($"[AppServices] Poistettiin {removed.Count} kulutyyppiä, joiden tiliä ei ole yrityksen " +
                                         $"tilikartassa: {string.Join(", ", removed.Select(r => r.AccountCode))}");
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            errors.Add("Kulutilejä ei saatu haettua: Procountor ei vastannut ajoissa.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            errors.Add("Kulutilejä ei saatu haettua: " + exception.Message);
        }

        if (errors.Count > 0)
        {
            AppLog.Error("[AppServices] Procountor-oletusten haku: " + string.Join(" | ", errors));
        }
        // The UI lists are refreshed even after errors.
        OnUi(shell =>
        {
            shell.RefreshVatStatusOptions();
            shell.RefreshEnabledExpenseTypes();
        });
        // Errors are joined with spaces for the user and with " | " in the log.
        return new ProcountorDefaultsResult(vatReady, added, warning, errors.Count > 0 ? string.Join(" ", errors) : null);
    }

    public static string GetEnvironmentDisplayName()
    {
        try
        {
            // Any environment name other than production is shown as the test environment,
            // including names not listed here; an invalid base URL gives the unknown label.
            return ProcountorEnvironment.GetEnvironmentName(AppSettings.GetProcountorBaseUrl()) switch
            {
                "production" => "tuotanto",
                _ => "testiympäristö"
            };
        }
        catch (ProcountorConfigurationException)
        {
            return "tuntematon ympäristö";
        }
    }

    public async Task<VersionCheckResult?> CheckForUpdatesAsync(bool force, CancellationToken ct = default)
    {
        try
        {
            if (!force && GartaRo.AppVersion == new Version(1, 0, 0, 0))
            {
                return null;
            }

            UpdateCheckCache? cached;
            // A check within the last day uses the cache; the cached page is used only when it is
            // a valtenor.ai link.
            if (!force && (cached = UpdateCheckCache.Load()) is not null
                && DateTimeOffset.UtcNow - cached.CheckedUtc < UpdateCheckInterval)
            {
                // Palvelinta ei kysytä joka käynnistyksellä.
                if (cached.Version is { } version && cached.Page is { } page
                    && GartaRo.IsGartaRoLink(page))
                {
                    // Vertailu tehdään aina nykyiseen asennukseen.
                    LatestVersion = VersionChecker.Compare(GartaRo.AppVersion, new ReleaseInfo(version, page, null, null));
                }
                // A cache entry without a version, without a page or with a page that fails the
                // link check leaves the previously known LatestVersion in place.
                PushShellState();
                return LatestVersion;
            }

            var result = await new VersionChecker().CheckAsync(ct).ConfigureAwait(false);
            // A failed check is not cached, so the next start asks the server again.
            if (result.State != VersionCheckState.CheckFailed)
            {
                new UpdateCheckCache(DateTimeOffset.UtcNow, result.Release?.Version, result.Release?.Page).Save();
            }

            LatestVersion = result;
            PushShellState();
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates; any other error returns null and leaves LatestVersion
            // unchanged.
            AppLog.Error("[AppServices] Versiontarkistus epäonnistui: " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// The newer version is passed to the badge only when one is available.
    /// </summary>
    public string BuildLicenseBadgeText()
        => LicenseDisplay.BadgeText(
            LicenseStatus,
            LastVouchers,
            GartaRo.CurrentPeriod(),
            IsPrivacyAccepted,
            LatestVersion?.IsNewerAvailable == true ? LatestVersion.Release?.Version.ToString() : null,
            AutoUpdateClient.IsAvailable);

    public string BuildVoucherText()
        => LicenseDisplay.VoucherRowValue(LicenseStatus, LastVouchers, GartaRo.CurrentPeriod());

    /// <summary>
    /// Values are read on the calling thread and applied together on the UI thread, so the shell
    /// gets one consistent snapshot. Expense claims are allowed while activation needs input or
    /// when the license has the feature.
    /// </summary>
    private void PushShellState()
    {
        var text = BuildLicenseBadgeText();
        var expenseClaims = LicenseStatus.State == LicenseState.ActivationNeedsInput || LicenseStatus.HasFeature("expenseClaim");
        var ai = IsAiExtractionAvailable;
        var logo = SponsorLogoPath;
        RunOnUi(() =>
        {
            if (_shell is { } shell)
            {
                shell.LicenseBadgeText = text;
                shell.SponsorLogoPath = logo;
                shell.IsExpenseClaimAllowed = expenseClaims;
                shell.IsAiExtractionAvailable = ai;
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Uses the informational version cut at '+', so 1.4.2+abc gives 1.4.2, a leading '+' cuts
    /// nothing, and the result must still parse. Otherwise it falls back to the assembly version,
    /// then to 0.0.
    /// </summary>
    public static Version ResolveAppVersion()
    {
        var assembly = typeof(AppServices).Assembly;
        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            if (plus > 0)
            {
                informational = informational[..plus];
            }
            if (GartaRo.TryParseVersion(informational, out var version))
            {
                return version;
            }
        }

        return assembly.GetName().Version ?? new Version(0, 0);
    }

    /// <summary>
    /// A read failure is logged by exception type only and becomes null, so callers treat an
    /// unreadable key as no key.
    /// </summary>
    private static string? SafeLicenseKey()
    {
        try
        {
            return AppSettings.GetLicenseKey();
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Lisenssiavainta ei voitu lukea: " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Unlike the other readers, a failure gives true, so an unreadable setting counts as a key
    /// being present.
    /// </summary>
    private static bool SafeHasProcountorApiKey()
    {
        try
        {
            return AppSettings.HasProcountorApiKey();
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Procountor-avainta ei voitu lukea: " + exception.GetType().Name);
            return true;
        }
    }

    /// <summary>
    /// A read failure becomes null, and Companies then falls back to the name learned from the last
    /// connection test.
    /// </summary>
    private static string? SafeConfiguredCompanyName()
    {
        try
        {
            return AppSettings.GetProcountorCompanyName();
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Yrityksen nimeä ei voitu lukea: " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// A read failure becomes null, which IsPrivacyAccepted treats as not accepted and the startup
    /// check treats as show the notice.
    /// </summary>
    private static int? SafePrivacyVersion()
    {
        try
        {
            return AppSettings.GetPrivacyNoticeAcceptedVersion();
        }
        catch (Exception exception)
        {
            AppLog.Error("[AppServices] Tietosuojavalintaa ei voitu lukea: " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Pairs the loaded accounts with the company name they were loaded for.
    /// </summary>
    private sealed record ChartCache(string Company, IReadOnlyList<LedgerAccount> Accounts);
}
