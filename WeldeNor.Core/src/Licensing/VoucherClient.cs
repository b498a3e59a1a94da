/*
 * Gates each voucher on a remote quota service. ReserveAsync asks the service for a reservation
 * before a voucher is produced, ReportAsync later posts the outcome, and FlushOfflineAsync sends
 * the counts recorded while the service was unreachable. Reservation results become
 * VoucherReservation modes (Service, Offline, Skipped, Unknown) or VoucherException subclasses for
 * license and quota refusals. When a reserve request fails at the network level,
 * ReserveOfflineAsync records the voucher in an OfflineVoucherLog, limited by license age and a
 * per-period cap. Quota snapshots from responses go through Publish, which updates LastQuota and
 * raises QuotaUpdated.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Tositekiintiön varaus. Jokainen tosite varataan palvelulta ennen muodostusta, ja sen
/// lopputulos ilmoitetaan palvelulle jälkikäteen. Kiintiön tila kirjataan <c>[Vouchers]</c>-lokiin.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Verkossa palvelu varaa tositteen, ja lopputulos ilmoitetaan <see cref="ReportAsync"/>-kutsulla.</item>
/// <item>Ilman yhteyttä tosite kirjataan yhteydettömään pöytäkirjaan
/// (<see cref="OfflineVoucherLog"/>).</item>
/// <item>Pöytäkirja ilmoitetaan palvelulle myöhemmin <see cref="FlushOfflineAsync"/>-kutsulla.</item>
/// </list>
/// </remarks>
public sealed class VoucherClient : IVoucherGate
{
    /// <summary>Enintään näin monta yhteydetöntä tositetta kautta kohden.</summary>
    public const int MaxOfflinePerPeriod = 20;

    /// <summary>
    /// Viimeisimmän lisenssitarkistuksen enimmäisikä, jonka jälkeen yhteydetöntä
    /// tositteenmuodostusta ei enää sallita.
    /// </summary>
    public static readonly TimeSpan MaxOfflineLicenseAge = TimeSpan.FromDays(30);

    private readonly HttpClient _http;
    private readonly string _deviceHash;
    private readonly Func<LicenseStatus> _licenseStatus;
    private readonly Func<string> _licenseKey;
    private readonly Func<string> _companyTicket;
    private readonly OfflineVoucherLog _offline;
    private readonly Uri _reserveEndpoint;
    private readonly Uri _resultEndpoint;
    private readonly Uri _offlineEndpoint;
    private readonly bool _allowDevOverride;
    /// <summary>
    /// Held around every change to the offline log: the cap check plus Add in ReserveOfflineAsync,
    /// Remove in ReportAsync and the whole flush loop. This keeps the count that is checked equal
    /// to the count that is written.
    /// </summary>
    private readonly SemaphoreSlim _offlineGate = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Each of these timeouts is linked with the caller's token and driven by Time, so a test with
    /// a fake TimeProvider can trip it without waiting.
    /// </summary>
    internal TimeSpan ReserveTimeout { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan ReportTimeout { get; init; } = TimeSpan.FromSeconds(5);

    internal TimeSpan OfflineReportTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <param name="deviceHash">Koneen tunnistetiiviste; sama kuin lisenssissä.</param>
    /// <param name="licenseStatus">Viimeisin lisenssin tila.</param>
    /// <param name="licenseKey">Tällä hetkellä asetettu lisenssiavain; luetaan pyyntöhetkellä.</param>
    /// <param name="companyTicket">Tällä hetkellä asetettu yritystunniste; luetaan pyyntöhetkellä.</param>
    /// <param name="offlineFile">Yhteydettömien tositteiden pöytäkirjatiedosto.</param>
    /// <param name="time">Kausiraja ja yhteydettömän lisenssin iän raja; testissä kiinnitettävä.</param>
    /// <param name="allowDevOverride">
    /// <c>true</c>, jos huoltotunnuksella avattu käyttö ohittaa kiintiön kokonaan.</param>
    public VoucherClient(
        HttpClient http,
        string deviceHash,
        Func<LicenseStatus> licenseStatus,
        Func<string> licenseKey,
        Func<string> companyTicket,
        string offlineFile,
        Uri? baseUri = null,
        TimeProvider? time = null,
        bool allowDevOverride = false)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _deviceHash = deviceHash;
        _licenseStatus = licenseStatus ?? throw new ArgumentNullException(nameof(licenseStatus));
        _licenseKey = licenseKey ?? throw new ArgumentNullException(nameof(licenseKey));
        _companyTicket = companyTicket ?? throw new ArgumentNullException(nameof(companyTicket));
        _offline = new OfflineVoucherLog(offlineFile);

        // Without baseUri, GartaRo.BaseUri is used. The result and offline paths resolve against
        // it under Uri rules, so a base address that doesn't end in a slash loses its last path
        // segment.
        var baseAddress = baseUri ?? GartaRo.BaseUri;
        _reserveEndpoint = GartaRo.VoucherEndpointFor(baseAddress);
        _resultEndpoint = new Uri(baseAddress, "api/weldenor/voucher/result");
        _offlineEndpoint = new Uri(baseAddress, "api/weldenor/voucher/offline");
        // Time drives the period choice, the offline license-age check and every request timeout
        // in this class.
        Time = time ?? TimeProvider.System;
        _allowDevOverride = allowDevOverride;
    }

    /// <summary>Oletuspöytäkirja, sama hakemisto kuin lisenssitiedostoilla.</summary>
    public static string DefaultOfflineFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WeldeNor",
        "offline-vouchers.json");

    internal TimeProvider Time { get; }

    /// <summary>Viimeisin palvelusta saatu kiintiönäkymä.</summary>
    public VoucherQuota? LastQuota { get; private set; }

    public event EventHandler<VoucherQuota>? QuotaUpdated;

    /// <summary>Palvelu ilmoitti lisenssiongelmasta.</summary>
    public event EventHandler? LicenseProblemDetected;

    /// <summary>Pöytäkirjassa odottavien tositteiden määrä.</summary>
    public int PendingOfflineCount => _offline.Pending().Sum(e => e.Unreported);

    /// <summary>
    /// Returns a Service reservation only when a 2xx body carries a quota for the current period
    /// and a reservation id. Other 2xx shapes and unexpected statuses yield Unknown, and 401, 403
    /// and 402 throw. Network failures or the reserve timeout fall back to the offline log unless
    /// the caller cancelled.
    /// </summary>
    public async Task<VoucherReservation> ReserveAsync(
        VoucherKind kind,
        CancellationToken cancellationToken = default)
    {
        var period = GartaRo.CurrentPeriod(Time);
        // Lisenssin tila ja avain luetaan jokaisella varauksella tuoreina.
        var license = _licenseStatus();
        // Both delegates are called directly rather than through SafeStatus and NormalizedKey, so
        // an exception from either one escapes ReserveAsync. The raw key is used only to pick the
        // tier for a 402.
        var keyForTier = _licenseKey();

        // When the dev override is both allowed and active, nothing is sent and the reservation is
        // Skipped, which ReportAsync then ignores.
        if (IsDevSkip()) return VoucherReservation.Skipped(period);

        var payload = new Dictionary<string, string>
        {
            ["device"] = _deviceHash, ["kind"] = kind.Wire(), ["period"] = period,
        };
        // The ticket field is added only when the stored ticket passes validation; otherwise it is
        // left out.
        var ticket = SafeTicket();
        if (ticket is not null) payload["ticket"] = ticket;
        var body = JsonSerializer.Serialize(payload);
        // Null unless the license is paid, active and not a dev override. With a null key the
        // request goes out without an Authorization header, and keyWasSent later picks the message
        // for a 401 or 403.
        var key = BearerKey(license);

        try
        {
            // Varauksen oma aikaraja; ylitys käsitellään kuten katkennut yhteys.
            using var timeout = new CancellationTokenSource(ReserveTimeout, Time);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // PostAsync returns every status without throwing, so the numeric code is classified
            // below.
            var (status, json) = await PostAsync(_reserveEndpoint, body, key, linked.Token)
                .ConfigureAwait(false);

            if (status >= 200 && status < 300)
            {
                var quota = ReadQuota(json);
                if (quota is null)
                {
                    AppLog.Error("[Vouchers] Palvelu ei palauttanut tositekiintiötä — tositteet on laskettu tuloslaskurin mukaan.");
                    // Keeps a quota view even when the service sent none, using the license's
                    // snapshot only if nothing was published before.
                    LastQuota ??= license.Vouchers;
                    return new VoucherReservation(VoucherReservationMode.Unknown);
                }

                // A quota for another period is not trusted: the result is Unknown and the quota
                // is not published.
                if (!string.Equals(quota.Period, period, StringComparison.Ordinal))
                {
                    AppLog.Error($"[Vouchers] Palvelu varasi tositteen kaudelle '{quota.Period}', vaikka nykyinen kausi on { period }. Varaus hylätään.");
                    return new VoucherReservation(VoucherReservationMode.Unknown);
                }

                // The reservation id is read from the top level of the body, outside the nested
                // vouchers object.
                var id = Text(json, "reservation");
                if (string.IsNullOrEmpty(id))
                {
                    AppLog.Error("[Vouchers] Palvelu ei palauttanut tositteen varaustunnusta — tositteet on laskettu tuloslaskurin mukaan.");
                    // The quota itself passed validation, so it is still published although no id
                    // came back.
                    Publish(quota);
                    return new VoucherReservation(VoucherReservationMode.Unknown);
                }

                Publish(quota);
                AppLog.Error($"[Vouchers] Tosite varattu palvelulta: {VoucherQuota.Describe(quota)}.");
                // The last argument records whether a key was sent, so ReportAsync sends its
                // outcome the same way.
                return new VoucherReservation(VoucherReservationMode.Service, id, quota.Period, quota, key is not null);
            }

            // Non-2xx bodies are searched for a top-level "error" string, which is null when
            // absent or when the body is not JSON.
            var code = ErrorCode(json);
            var keyWasSent = key is not null;

            // Both 401 and 403 raise LicenseProblemDetected before throwing. The error code picks
            // the message, and without a sent key the message points at the missing key or a
            // failed verification instead.
            if (status == 401)
            {
                LicenseProblemDetected?.Invoke(this, EventArgs.Empty);
                var message = code == "license_expired"
                    ? "Tosite jäi tallentamatta, koska lisenssi on vanhentunut. Uudista se asetusten Tilaus-välilehdeltä."
                    : keyWasSent
                        ? LicenseMessage(code)
                        : "Tosite jäi tallentamatta, koska lisenssiavain puuttuu. Lisää se Lisenssiavain-kenttään tai pyydä kopiota tilauksen lähetyksestä.";
                // With no error code the exception code defaults to license_required here and to
                // license_inactive for 403.
                throw new VoucherLicenseException(code ?? "license_required", status, message);
            }

            if (status == 403)
            {
                LicenseProblemDetected?.Invoke(this, EventArgs.Empty);
                var message = code == "raw_materials_ticket_required"
                    ? "Tosite jäi tallentamatta, koska yritystunniste puuttuu. Syötä se Lisenssiavain-kentässä näkyvän ohjeen mukaan."
                    : keyWasSent ? LicenseMessage(code)
                    : "Tosite jäi tallentamatta, koska lisenssin varmistaminen ei onnistunut. Yritä pian uudelleen.";
                throw new VoucherLicenseException(code ?? "license_inactive", status, message);
            }

            if (status == 402)
            {
                // The quota in the 402 body is preferred; otherwise the last published one is
                // reused and republished so that listeners see the exhausted state.
                var quota = ReadQuota(json) ?? LastQuota;
                Publish(quota);
                // The tier comes from the raw key string read at the start of the call, not from
                // the license status.
                throw new VoucherQuotaExceededException(LicenseKey.TierFor(keyForTier), quota!);
            }

            // Any other status, for example 500, yields Unknown rather than throwing or falling
            // back to the offline log.
            AppLog.Error($"[Vouchers] Tositteen varaus epäonnistui (tila { status.ToString(CultureInfo.InvariantCulture) }); tositteet on laskettu tuloslaskurin mukaan.");
            LastQuota ??= license.Vouchers;
            return new VoucherReservation(VoucherReservationMode.Unknown);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            // Reached only for HttpRequestException, TaskCanceledException (the reserve timeout
            // included) or JsonException while the caller's own token is not cancelled. Caller
            // cancellation propagates, and the license and quota exceptions thrown above are not
            // caught here.
            return await ReserveOfflineAsync(period, license).ConfigureAwait(false)
                ?? new VoucherReservation(VoucherReservationMode.Unknown);
        }
    }

    /// <summary>Käyttäjälle näkyvä selitys hylkäävälle lisenssivastaukselle.</summary>
    private static string LicenseMessage(string? code) => code switch
    {
        "license_inactive" => "Kuittia ei tallennettu, koska lisenssi ei ole enää voimassa. "
            + "Tilaus tarkistetaan uudelleen – yritä tallennusta sen jälkeen uudelleen.",
        "device_limit" => "Kuittia ei tallennettu, koska lisenssi on jo käytössä sallitulla määrällä laitteita. "
            + "Tilaus tarkistetaan uudelleen – yritä tallennusta sen jälkeen uudelleen.",
        _ => "Kuittia ei tallennettu, koska lisenssiavain ei kelpaa. "
            + "Tilaus tarkistetaan uudelleen – yritä tallennusta sen jälkeen uudelleen "
            + "tai tarkista avain asetusten Tilaus-välilehdeltä.",
    };

    /// <summary>
    /// Ilman palveluyhteyttä varattu tosite, joka kirjataan yhteydettömään pöytäkirjaan.
    /// </summary>
    private async Task<VoucherReservation?> ReserveOfflineAsync(string period, LicenseStatus? status)
    {
        // Yhteydetön tosite sallitaan vain, jos lisenssi on tarkistettu MaxOfflineLicenseAge-ajan sisällä.
        var now = Time.GetUtcNow();
        // Offline use needs a checked license with CheckedAt within MaxOfflineLicenseAge of now. A
        // check 29 days ago passes, while one 31 days ago throws offline_license_too_old, as do a
        // null status and a status that was never checked.
        if (status is null
            || status.State == LicenseState.NotChecked
            || status.CheckedAt is not { } checkedAt
            || now - checkedAt > MaxOfflineLicenseAge)
        {
            throw new VoucherException(
                "offline_license_too_old",
                statusCode: null,
                "Kuittia ei tallennettu: tilauspalveluun (valtenor.ai) ei saatu yhteyttä, eikä tilausta ole "
                + "saatu tarkistettua 30 päivään. Tarkista verkkoyhteys ja yritä uudelleen.");
        }

        // The semaphore makes the cap check and Add one step, so two concurrent reservations can't
        // both see 19 and push the period to 21.
        await _offlineGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Total counts every entry for the period, so once it reaches 20 the next offline
            // voucher in that period throws offline_limit.
            if (_offline.Total(period) >= MaxOfflinePerPeriod)
            {
                throw new VoucherException(
                    "offline_limit",
                    statusCode: null,
                    "Kuittia ei tallennettu: tilauspalveluun (valtenor.ai) ei saatu yhteyttä, ja ilman "
                    + $"yhteyttä on tässä kuussa tallennettu jo {MaxOfflinePerPeriod.ToString(CultureInfo.InvariantCulture)} "
                        + "kuittia. Tarkista verkkoyhteys ja yritä uudelleen.");
            }

            _offline.Add(period);
        }
        finally
        {
            _offlineGate.Release();
        }

        AppLog.Error("[Vouchers] Tosite tallennetaan ilman valtenor.ai-yhteyttä; se ilmoitetaan myöhemmin.");
        // The local view is counted down only when the last known quota (or else the license's
        // snapshot) is for this same period. Otherwise no quota is attached or published.
        var quota = (LastQuota ?? status.Vouchers) is { } v && v.Period == period ? CountOne(v) : null;
        if (quota is not null) Publish(quota);
        // Offline reservations carry no id and SentKey false; their count reaches the service
        // later through FlushOfflineAsync.
        return new VoucherReservation(VoucherReservationMode.Offline, null, period, quota, false);
    }

    private static VoucherQuota CountOne(VoucherQuota quota)
    {
        // Starting vouchers are used first. InitialRemaining 3 becomes 2 with Used unchanged,
        // while with InitialRemaining 0 or null, Used 5 becomes 6.
        if (quota.InitialRemaining is { } left and > 0)
            return quota with { InitialRemaining = left - 1 };
        return quota with { Used = quota.Used + 1 };
    }

    /// <summary>
    /// Service and network problems never throw from here: every failure inside the try,
    /// cancellation included, is only logged. A null reservation still throws.
    /// </summary>
    public async Task ReportAsync(
        VoucherReservation reservation,
        bool ok,
        string? error = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reservation);

        try
        {
            switch (reservation.Mode)
            {
                case VoucherReservationMode.Skipped:
                    return;

                // A successful offline voucher stays in the log so that FlushOfflineAsync counts
                // it later.
                case VoucherReservationMode.Offline when ok:
                    return;

                case VoucherReservationMode.Offline:
                    // A failed offline voucher is taken back out of the log, which frees its slot
                    // under the period's cap. The wait honours the caller's token, and a
                    // cancellation here is logged by the catch below.
                    await _offlineGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        _offline.Remove(reservation.Period);
                    }
                    finally
                    {
                        _offlineGate.Release();
                    }

                    return;
            }

            // Epäonnistuneen tositteen syy lähetetään palvelulle; onnistumiselle syytä ei ole.
            var report = new Dictionary<string, string>
            {
                ["reservation"] = reservation.Id,
                ["device"] = _deviceHash,
                ["outcome"] = ok ? "ok" : "failed",
            };
            // The error text is reduced by CleanErrorCode and left out entirely when nothing
            // survives.
            if (!ok && CleanErrorCode(error) is { } code) report["error"] = code;
            var body = JsonSerializer.Serialize(report);
            using var timeout = new CancellationTokenSource(ReportTimeout, Time);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeout.Token);
            // Avain lähetetään vain, jos se lähetettiin myös varauksessa.
            var (status, json) = await PostAsync(_resultEndpoint, body, reservation.SentKey ? NormalizedKey() : null,
                linked.Token).ConfigureAwait(false);
            // A 2xx may carry an updated quota to publish. A 404 is passed over silently, and
            // other statuses are logged.
            if (status is >= 200 and < 300)
            {
                if (ReadQuota(json) is { } result) Publish(result);
            }
            else if (status != 404) AppLog.Error($"[Vouchers] Tositteen lopputuloksen ilmoitus: tila { status.ToString(CultureInfo.InvariantCulture) }.");
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Vouchers] Tositteen lopputuloksen ilmoitus epäonnistui: { ex.GetType().Name }.");
        }
    }

    /// <summary>
    /// Ilmoittaa pöytäkirjan yhteydettömät tositteet palvelulle, vanhin kausi ensin.
    /// Edellistä kautta vanhemmat kirjaukset hylätään ilmoittamatta.
    /// </summary>
    /// <returns>Palvelulle ilmoitettujen tositteiden määrä.</returns>
    public async Task<int> FlushOfflineAsync(CancellationToken cancellationToken = default)
    {
        // Under the dev override nothing is flushed and the entries stay in the log.
        if (IsDevSkip()) return 0;
        // A zero-timeout wait: if a reservation, removal or another flush holds the gate, this
        // call returns 0 at once instead of queuing.
        if (!await _offlineGate.WaitAsync(millisecondsTimeout: 0, cancellationToken).ConfigureAwait(false)) return 0;

        var reported = 0;
        try
        {
            var current = GartaRo.CurrentPeriod(Time);
            // Entries from the previous period are still reported; anything ordinally earlier than
            // it is dropped below.
            var previous = GartaRo.PreviousPeriod(current);
            // Vanhin ensin.
            foreach (var entry in _offline.Pending().OrderBy(e => e.Period, StringComparer.Ordinal))
            {
                // Entries older than the previous period are marked reported without being sent,
                // so the service never receives their count.
                if (string.CompareOrdinal(entry.Period, previous) < 0)
                {
                    AppLog.Error(
                        $"[Vouchers] Kauden { entry.Period } "
                            + $"{ entry.Unreported.ToString(CultureInfo.InvariantCulture) } ilmoittamatonta tositetta jäi ilmoittamatta (liian vanha).");
                    _offline.MarkReported(entry.Period, entry.Unreported);
                    continue;
                }

                // BeginReport leases at most MaxOfflinePerPeriod vouchers of this period under a
                // fresh nonce. A null result means there is nothing to send for this entry, and
                // the loop moves on.
                if (_offline.BeginReport(entry.Period, MaxOfflinePerPeriod, GartaRo.NewNonce) is not { } leased)
                {
                    continue;
                }

                var (nonce, count) = leased;
                var body = JsonSerializer.Serialize(
                    new { device = _deviceHash, nonce, ticket = SafeTicket(), period = entry.Period, count });

                Answer answer;
                try
                {
                    using var timeout = new CancellationTokenSource(OfflineReportTimeout, Time);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken, timeout.Token);
                    // A key is attached only if the current license qualifies in BearerKey. If the
                    // status can't be read, the request simply goes without a key.
                    answer = await PostAsync(
                        _offlineEndpoint, body, BearerKey(SafeStatus()), linked.Token).ConfigureAwait(false);
                }
                // Oma ulkoinen peruutus ei ole verkkovirhe — se propagoi.
                catch (Exception ex) when (ex is HttpRequestException
                                           || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    AppLog.Error($"[Vouchers] Jälki-ilmoitus: ei yhteyttä ({ ex.GetType().Name }).");
                    break; // verkko on poikki; jatketaan ensi kerralla
                }

                var (status, json) = answer;
                if (status is >= 200 and < 300)
                {
                    // Only the leased count is marked reported; any remainder in the same period
                    // waits for a later flush.
                    _offline.MarkReported(entry.Period, count);
                    reported += count;
                    // Päivitetään kiintiönäkymä, jos lukema koskee nykyistä kautta.
                    if (ReadQuota(json) is { } quota && string.Equals(quota.Period, current, StringComparison.Ordinal))
                        Publish(quota);
                }
                else
                {
                    // 400: palvelu hylkäsi ilmoituksen, joten sitä ei lähetetä uudelleen.
                    AppLog.Error($"[Vouchers] Jälki-ilmoitus: tila { status.ToString(CultureInfo.InvariantCulture) }.");
                    // A 400 marks the lease reported so that the same request is not resent. A 401
                    // or 403 raises LicenseProblemDetected and stops, but only when a handler is
                    // attached. Any other status, or a 401 or 403 with no handler, also stops the
                    // loop.
                    if (status == 400) _offline.MarkReported(entry.Period, count);
                    else if (status is 401 or 403 && LicenseProblemDetected is { } licenseProblem)
                    {
                        licenseProblem(this, EventArgs.Empty);
                        break;
                    }
                    else break;
                }
            }

            // Prune runs after the loop, including after a break, with the previous period as its
            // boundary.
            _offline.Prune(previous);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                   || !cancellationToken.IsCancellationRequested)
        {
            // Any other failure is logged, and the count reported so far is still returned. Only
            // the caller's own cancellation propagates.
            AppLog.Error($"[Vouchers] Jälki-ilmoitus epäonnistui: { ex.GetType().Name }.");
        }
        finally
        {
            _offlineGate.Release();
        }

        return reported;
    }

    /// <summary>Palvelun lokia varten puhdistettu syykoodi; <c>null</c>, jos syytä ei voi lähettää.</summary>
    internal static string? CleanErrorCode(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return null;
        // Vain ASCII-kirjaimet, numerot ja merkit - . : _; enintään 64 merkkiä.
        var code = new string([.. error.Trim().Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_')]);
        // For example, "  Disk full: E42 " trims to "Disk full: E42" and filters to
        // "Diskfull:E42". Input made only of removed characters gives null, and longer codes keep
        // their first 64 characters.
        return code.Length is 0 ? null : code[..Math.Min(code.Length, 64)];
    }

    private bool IsDevSkip()
    {
        // Both the constructor flag and LicenseClient.IsDevOverrideActive() must be true.
        return _allowDevOverride && LicenseClient.IsDevOverrideActive();
    }

    /// <summary>
    /// Used by the flush path, where a throwing status delegate should only log and drop the key,
    /// not abort the loop.
    /// </summary>
    private LicenseStatus? SafeStatus()
    {
        try
        {
            return _licenseStatus();
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Vouchers] Lisenssin tilaa ei voitu lukea: { ex.GetType().Name }");
            return null;
        }
    }

    /// <summary>
    /// Lisenssiavain Bearer-otsakkeeseen. <c>null</c>, kun maksullista aktiivista lisenssiä
    /// ei ole tai käyttö perustuu huoltotunnukseen.
    /// </summary>
    private string? BearerKey(LicenseStatus? status)
    {
        if (status is null || !status.IsPaidActive || status.IsDevOverride) return null;
        return NormalizedKey();
    }

    private string? NormalizedKey()
    {
        try
        {
            var key = _licenseKey();
            // Blank or whitespace keys count as no key; any other key goes through
            // LicenseKey.Normalize before use in the header.
            return string.IsNullOrWhiteSpace(key) ? null : LicenseKey.Normalize(key);
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Vouchers] Lisenssiavainta ei voitu lukea: { ex.GetType().Name }");
            return null;
        }
    }

    private string? SafeTicket()
    {
        try
        {
            var ticket = _companyTicket();
            // A ticket that fails CompanyTicketStore.IsValidTicket is dropped rather than sent.
            return CompanyTicketStore.IsValidTicket(ticket) ? ticket : null;
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Vouchers] Yritystunnistetta ei voitu lukea: { ex.GetType().Name }");
            return null;
        }
    }

    /// <summary>
    /// LastQuota is set before the event fires, so handlers that read it see the new value.
    /// </summary>
    private void Publish(VoucherQuota quota)
    {
        LastQuota = quota;
        QuotaUpdated?.Invoke(this, quota);
    }

    /// <summary>
    /// Non-2xx statuses don't throw here; the status and body are returned as they are. The body is
    /// read for every status, so callers can pull error codes and quotas from error responses.
    /// </summary>
    private async Task<Answer> PostAsync(
        Uri endpoint, string body, string? licenseKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (licenseKey is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
        // Rakentaja asettaa oletuksen, mutta testin ja mukauttajan HttpClient ei sitä välttämättä tee.
        if (_http.DefaultRequestHeaders.UserAgent.Count is 0)
            request.Headers.UserAgent.ParseAdd(GartaRo.UserAgent);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new Answer((int)response.StatusCode, json);
    }

    internal static string? ErrorCode(string json) => Text(json, "error");

    /// <summary>
    /// Returns the named string property of a JSON object root. A non-object root, a missing or
    /// non-string property, or text that isn't valid JSON (empty text included) all give null.
    /// </summary>
    private static string? Text(string json, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out var element)
                && element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a "vouchers" object with a valid period and a non-negative int "used"; otherwise it
    /// returns null. The fields limit, initialRemaining and initialTotal become null when they are
    /// missing, non-numeric, beyond int range or negative, so "used" 3 with "limit" -1 yields Used
    /// 3 and Limit null.
    /// </summary>
    internal static VoucherQuota? ReadQuota(string json)
    {
        static int? OptionalInt(JsonElement obj, string name) =>
            obj.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Number
            && v.TryGetInt32(out var n) && n >= 0 ? n : null;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("vouchers", out var q)
                || q.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var period = q.TryGetProperty("period", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            if (!VoucherQuota.IsValidPeriod(period)) return null;
            if (!q.TryGetProperty("used", out var u)
                || u.ValueKind != JsonValueKind.Number
                || !u.TryGetInt32(out var used)
                || used < 0)
            {
                return null;
            }

            return new VoucherQuota(
                period!,
                OptionalInt(q, "limit"),
                used,
                OptionalInt(q, "initialRemaining"),
                OptionalInt(q, "initialTotal"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The status code and raw body of one POST, deconstructed by the callers.
    /// </summary>
    private sealed record Answer(int Status, string Json);
}
