using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WeldeNor.Core.Licensing;
using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Reads a receipt PDF through OpenRouter with a short-lived token that valtenor.ai hands out together
/// with a route (reserve → extract → report, with one refresh when OpenRouter rejects the token).
/// </summary>
public sealed class GartaRoReceiptExtractor(
    HttpClient httpClient,
    string deviceHash,
    string? licenseKey,
    Uri? tokenEndpoint = null,
    TimeSpan? retryBaseDelay = null,
    Uri? resultEndpoint = null,
    Func<string?>? companyTicket = null) : IReceiptExtractor
{
    public const string SchemaVersion = "p2a-receipt-v1";
    public const long MaxPdfBytes = 20L * 1024 * 1024;
    public const int MaxRetries = 2;
    private const int DefaultMaxTokens = 8000;
    internal TimeSpan TokenRequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan ReportTimeout { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan ReportWait { get; init; } = TimeSpan.FromSeconds(3);
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    internal TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>
    /// Error code for when the AI service cannot answer right now; such answers are not retried
    /// automatically.
    /// </summary>
    public const string AiUnavailableCode = "ai_unavailable";
    private const string AiUnavailableMessage = "Tekoälytunnistus ei ole juuri nyt käytettävissä. Täytä kuitin tiedot käsin tai yritä myöhemmin uudelleen.";
    private const string TooLargeMessage = "Kuitti-PDF on liian suuri tekoälytunnistukseen (enintään 20 Mt). Täytä kuitin tiedot käsin.";

    private readonly HttpClient _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly string _deviceHash = deviceHash;
    /// <summary>
    /// The key is normalised when LicenseKey accepts it; otherwise the trimmed raw text is sent as
    /// is.
    /// </summary>
    private readonly string? _licenseKey = string.IsNullOrWhiteSpace(licenseKey) ? null : LicenseKey.Normalize(licenseKey) ?? licenseKey.Trim();
    private readonly Uri _tokenEndpoint = tokenEndpoint ?? GartaRo.AiTokenEndpoint;
    /// <summary>
    /// A custom token endpoint implies a result endpoint at "&lt;token&gt;/result", with any
    /// trailing slash dropped first, so a test server needs only one base URL.
    /// </summary>
    private readonly Uri _resultEndpoint = resultEndpoint
                                           ?? (tokenEndpoint is not null
                                                   ? new Uri(tokenEndpoint.AbsoluteUri.TrimEnd('/') + "/result")
                                                   : GartaRo.AiTokenResultEndpoint);
    private readonly TimeSpan _retryBaseDelay = retryBaseDelay ?? TimeSpan.FromSeconds(2);
    private readonly Func<string?> _companyTicket = companyTicket ?? (static () => null);
    private OpenRouterReceiptClient? _openRouter;

    /// <summary>
    /// Builds the default extractor. The signed-in ticket is read when each request goes out, so
    /// sign-in and sign-out follow without restarting the service.
    /// </summary>
    public static GartaRoReceiptExtractor CreateDefault(string licenseKey, Func<string?>? companyTicket = null) =>
        new(GartaRo.CreateClient(timeout: GartaRo.ExtractTimeout), DeviceId.Hash, licenseKey, companyTicket: companyTicket);

    /// <summary>
    /// Usage on this license as last reported by the service, also when it refused to go over the limit.
    /// </summary>
    public AiQuota? LastQuota { get; private set; }

    /// <summary>
    /// Model used for the last accepted extraction: the one OpenRouter reported, otherwise the one
    /// named in the route.
    /// </summary>
    public string? LastModel { get; private set; }

    /// <summary>
    /// Fires whenever the service reports a fresh quota view.
    /// </summary>
    public event EventHandler<AiQuota>? QuotaUpdated;

    /// <summary>
    /// The OpenRouter client is built on first use and shares this HttpClient and the injected
    /// delay and clock, so tests control its retries too.
    /// </summary>
    private OpenRouterReceiptClient OpenRouter =>
        _openRouter ??= new OpenRouterReceiptClient(_http) { RetryBaseDelay = _retryBaseDelay, Delay = Delay, Time = Time };

    public async Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
    {
        // These checks come before any token is requested, so a missing, oversized or non-PDF file
        // never uses up a reservation.
        if (!File.Exists(pdfPath))
        {
            throw new FileNotFoundException("PDF-tiedostoa ei löytynyt: " + pdfPath, pdfPath);
        }

        // The size is checked from file metadata before reading, so a file over 20 MiB is never
        // loaded into memory.
        if (new FileInfo(pdfPath).Length > MaxPdfBytes)
        {
            throw new GartaRoExtractionException("pdf_too_large", statusCode: 413, userMessage: TooLargeMessage);
        }

        byte[] pdfBytes = await File.ReadAllBytesAsync(pdfPath, cancellationToken).ConfigureAwait(false);
        if (!ReceiptPdfLoader.HasPdfHeader(pdfBytes))
        {
            throw new ReceiptExtractionException(
                /*ErrorCode*/ "PDF_INVALID",
                /*UserMessage*/ $"Tiedosto {Path.GetFileName(pdfPath)} ei ole PDF-tiedosto tai se on vioittunut.",
                /*ProviderName*/ "OpenRouter");
        }

        // The loop runs at most twice: on attempt 0 a token_rejected gets one fresh grant, and on
        // attempt 1 the same code reaches the general handler and is thrown.
        for (var tokenAttempt = 0; ; tokenAttempt++)
        {
            TokenGrant grant = await RequestTokenAsync(cancellationToken).ConfigureAwait(false);
            OpenRouterExtraction result;
            try
            {
                result = await OpenRouter.ExtractAsync(grant.Token, grant.Route, pdfBytes, expenseTypes, grant.ValidUntil,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OpenRouterException ex) when (ex.Code == "token_rejected" && tokenAttempt == 0)
            {
                // OpenRouter refused the token — expired server side a little early or revoked. One
                // fresh token is enough; a second refusal says something else is wrong.
                AppLog.Error("[valtenor.ai] OpenRouter ei hyväksynyt tekoälytokenia, haetaan uusi.");
                // Each grant is reported before the next is requested, so the first reservation is
                // closed as failed and not left open.
                await ReportAsync(grant.Reservation, false, ex.Code).ConfigureAwait(false);
                continue;
            }
            catch (OpenRouterException ex)
            {
                AppLog.Error("[valtenor.ai] Tunnistus OpenRouterissa epäonnistui: " + ex.Code + ", tila " + (ex.StatusCode?.ToString(CultureInfo.InvariantCulture) ?? "-") + ".");
                await ReportAsync(grant.Reservation, false, ex.Code).ConfigureAwait(false);
                throw ToUserException(ex);
            }
            catch (ReceiptExtractionException ex)
            {
                // Stranger output and schema misses that survived both local retries.
                await ReportAsync(grant.Reservation, false, ex.ErrorCode.ToLowerInvariant()).ConfigureAwait(false);
                throw;
            }
            catch (OperationCanceledException)
            {
                await ReportAsync(grant.Reservation, false, "cancelled").ConfigureAwait(false);
                throw;
            }

            // The report goes out before the receipt is returned, but ReportAsync waits at most
            // ReportWait, so a slow result endpoint costs the caller 3 s at most.
            LastModel = result.Model ?? grant.Route.Model;
            await ReportAsync(grant.Reservation, true, null, result.Model, result.PromptTokens, result.CompletionTokens)
                .ConfigureAwait(false);
            return result.Receipt;
        }
    }

    /// <summary>
    /// Reserves an extraction for this device: valtenor.ai answers with a token, route and a fresh quota
    /// view, or with a refusal. Transport faults and 429 / 5xx answers are retried, bounded; an
    /// <c>ai_unavailable</c> answer fails at once.
    /// </summary>
    private async Task<TokenGrant> RequestTokenAsync(CancellationToken cancellationToken)
    {
        for (int attempt = 0; ; attempt++)
        {
            // Each attempt gets a fresh nonce. The nonce is the reservation id the server must
            // echo and the key the result report carries.
            string nonce = GartaRo.NewNonce();
            string body = JsonSerializer.Serialize(new
            {
                schemaVersion = SchemaVersion,
                deviceHash = _deviceHash,
                requestNonce = nonce,
                ticket = SafeTicket()
            });

            PostResult answer = null!;
            bool transportFault = false;
            try
            {
                using var timeout = new CancellationTokenSource(TokenRequestTimeout, Time);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                answer = await PostAsync(_tokenEndpoint, body, linked.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < MaxRetries)
            {
                // A transport fault on a non-final attempt only marks a retry. The wait happens
                // outside the catch, after the timeout sources are disposed.
                transportFault = true;
            }
            catch (HttpRequestException ex)
            {
                throw new GartaRoExtractionException("network", userMessage: "Tekoälytunnistukseen ei saatu yhteyttä (valtenor.ai). Tarkista verkkoyhteys ja yritä uudelleen, tai täytä kuitin tiedot käsin.", innerException: ex);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new GartaRoExtractionException("timeout", userMessage: "Tekoälytunnistus kesti liian kauan. Yritä uudelleen tai täytä kuitin tiedot käsin.", innerException: ex);
            }

            if (transportFault)
            {
                await Delay(Backoff(attempt, null), cancellationToken).ConfigureAwait(false);
                continue;
            }

            int status = answer.Status;
            // Only 429 and 5xx are retried, and only while attempts remain. A server that names
            // ai_unavailable is taken at its word and fails at once, even on 503.
            if (status is 429 or >= 500 && attempt < MaxRetries &&
                ErrorCode(answer.Json) != AiUnavailableCode)
            {
                await Delay(Backoff(attempt, answer.RetryAfter), cancellationToken).ConfigureAwait(false);
                continue;
            }

            if (status is >= 200 and < 300)
            {
                return await AcceptGrantAsync(answer, nonce).ConfigureAwait(false);
            }

            throw ToException(status, answer.Json);
        }
    }

    /// <summary>
    /// Checks what the service actually granted before anything is sent to OpenRouter: a malformed,
    /// foreign or privacy-weakened route never receives the receipt.
    /// </summary>
    private async Task<TokenGrant> AcceptGrantAsync(PostResult answer, string nonce)
    {
        if (!TryParseGrant(answer, nonce, out TokenGrant? grant, out AiQuota? quota, out string problem))
        {
            AppLog.Error("[valtenor.ai] Tekoälytokenin vastaus hylättiin (" + problem + "); kuittia ei lähetetty.");
            // A rejected grant is still reported under the nonce, so the server can release the
            // reservation it may have counted.
            await ReportAsync(nonce, false, "invalid_token_response").ConfigureAwait(false);
            throw new GartaRoExtractionException("invalid_response", statusCode: answer.Status,
                userMessage: "Tekoälytunnistuksen vastausta ei voitu lukea. Täytä kuitin tiedot käsin.");
        }

        if (quota is not null)
        {
            PublishQuota(quota);
        }

        return grant!;
    }

    private bool TryParseGrant(PostResult answer, string nonce, out TokenGrant? grant, out AiQuota? quota, out string problem)
    {
        grant = null;
        quota = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(answer.Json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Fail("ei JSON-oliota", out problem);
            }

            string? token = Text(root, "token");
            if (string.IsNullOrWhiteSpace(token))
            {
                return Fail("token puuttuu", out problem);
            }

            // The reservation, when named, must be the one asked for; anything else is not this
            // request's answer. Naming none is acceptable, the report still carries the nonce.
            string? reservation = Text(root, "reservation");
            // Ordinal comparison: a reservation differing only in case is still a foreign answer.
            if (reservation is not null && !string.Equals(reservation, nonce, StringComparison.Ordinal))
            {
                return Fail("varaus ei vastaa pyyntöä", out problem);
            }

            if (!root.TryGetProperty("openRouter", out JsonElement route) || route.ValueKind != JsonValueKind.Object)
            {
                return Fail("openRouter puuttuu", out problem);
            }

            if (!OpenRouterReceiptClient.TryParseBaseUrl(Text(route, "baseUrl"), out Uri? baseUrl))
            {
                return Fail("baseUrl ei ole sallittu", out problem);
            }

            string? model = Text(route, "model");
            if (string.IsNullOrWhiteSpace(model))
            {
                return Fail("model puuttuu", out problem);
            }

            // Privacy comes before usability: a provider object missing, or not nested inside
            // `openRouter` beside `model` and `maxTokens`, means a server that did not ask for the
            // protection. No local routing list and no default.
            if (!route.TryGetProperty("provider", out JsonElement provider) || provider.ValueKind != JsonValueKind.Object)
            {
                return Fail("provider puuttuu tai ei ole olio", out problem);
            }

            if (!KeepsPrivacyPromise(provider, baseUrl))
            {
                return Fail("provider ei takaa EU-käsittelyä ja nollasäilytystä", out problem);
            }

            // The provider object is copied into a JsonNode because the JsonElement is only valid
            // while doc lives. It ends with the using in this method.
            var providerObject = System.Text.Json.Nodes.JsonNode.Parse(provider.GetRawText())!.AsObject();

            int maxTokens = DefaultMaxTokens;
            if (route.TryGetProperty("maxTokens", out JsonElement maxTokensValue) && maxTokensValue.ValueKind != JsonValueKind.Null)
            {
                if (maxTokensValue.ValueKind != JsonValueKind.Number || !maxTokensValue.TryGetInt64(out long parsedMaxTokens))
                {
                    return Fail("maxTokens ei ole luku", out problem);
                }

                // Out-of-range maxTokens is pulled back, not refused: 0 or a negative value
                // becomes 1 and 50000 becomes 16000. The long read also keeps a huge number from
                // failing the int parse.
                maxTokens = (int)Math.Clamp(parsedMaxTokens, 1L, 16000L);
            }

            DateTimeOffset? expiresAt = null;
            string? expiresAtText = Text(root, "expiresAt");
            // An unparsable or missing expiresAt leaves ValidUntil null rather than failing the
            // grant. Zone-less text is read as UTC.
            if (expiresAtText is not null && DateTimeOffset.TryParse(expiresAtText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsedExpiry))
            {
                expiresAt = LocalValidUntil(parsedExpiry, answer.Date);
            }

            if (TryReadQuota(root, out AiQuota readQuota))
            {
                quota = readQuota;
            }

            grant = new TokenGrant(nonce, token, expiresAt, new OpenRouterRoute(baseUrl!, model.Trim(), providerObject, maxTokens));
            problem = string.Empty;
            return true;
        }
        catch (JsonException)
        {
            return Fail("virheellinen JSON", out problem);
        }
    }

    // The lifetime is measured against the server's own clock when it sent one and capped; a
    // lifetime the server itself contradicts is no lifetime at all: 0 rather than an already-spent token.
    private DateTimeOffset LocalValidUntil(DateTimeOffset expiresAt, DateTimeOffset? serverDate)
    {
        DateTimeOffset now = Time.GetUtcNow();
        // The ttl is the server's own span (expiresAt minus its Date header) added to the local
        // clock, so a skewed device clock does not shorten or stretch it. Example: server Date
        // 12:00:00, expiresAt 12:10:00 and a local clock at 12:03 give local validity until 12:13.
        TimeSpan ttl = expiresAt - (serverDate ?? now);
        // A claimed lifetime over 15 minutes is cut to 15. An expiry before the server's own date
        // becomes 0, so the token counts as spent at once.
        if (ttl > MaxTokenLifetime)
        {
            ttl = MaxTokenLifetime;
        }

        if (ttl < TimeSpan.Zero)
        {
            ttl = TimeSpan.Zero;
        }

        return now + ttl;
    }

    private string? SafeTicket()
    {
        try
        {
            string? ticket = _companyTicket();
            // A ticket that fails validation is sent as null rather than dropped from the request.
            // A throwing provider also yields null and is only logged by type name.
            return CompanyTicketStore.IsValidTicket(ticket) ? ticket : null;
        }
        catch (Exception ex)
        {
            AppLog.Error("[valtenor.ai] Yritystunnistetta ei voitu lukea: " + ex.GetType().Name);
            return null;
        }
    }

    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxTokenLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Seconds to wait before the next attempt on a transient answer. The server's own
    /// <c>Retry-After</c> counts when it asks, capped so a receipt run never stalls for minutes;
    /// otherwise the bounded exponential backoff. 402 and contract errors never reach this.
    /// </summary>
    private TimeSpan Backoff(int attempt, RetryConditionHeaderValue? retryAfter)
    {
        // Retry-After as a delta wins over a date. A date in the past gives a non-positive delay
        // and falls through to the exponential backoff.
        TimeSpan? delay = retryAfter?.Delta
                          ?? (retryAfter?.Date is { } date ? date - Time.GetUtcNow() : null);
        if (delay is { } positive && positive > TimeSpan.Zero)
        {
            // The server's wait is honoured only up to 30 s.
            return positive < MaxRetryAfter ? positive : MaxRetryAfter;
        }

        // Exponential backoff from the base delay: with the 2 s default, attempt 0 waits 2 s and
        // attempt 1 waits 4 s. MaxRetries of 2 caps the total at three requests.
        return TimeSpan.FromTicks(_retryBaseDelay.Ticks * (1L << attempt));
    }

    private async Task ReportAsync(string reservation, bool ok, string? error, string? model = null, int? inputTokens = null, int? outputTokens = null)
    {
        Task report = SendReportAsync(reservation, ok, error, model, inputTokens, outputTokens);

        // A stalled report does not hold the extraction longer than ReportWait.
        try
        {
            // WhenAny never throws for the report's own fault. The report task keeps running past
            // the wait and logs its own outcome.
            await Task.WhenAny(report, Task.Delay(ReportWait, Time)).ConfigureAwait(false);
        }
        catch
        {
            // The report logs its own outcome; it is not part of the result.
        }
    }

    private async Task SendReportAsync(string reservation, bool ok, string? error,
        string? model, int? inputTokens, int? outputTokens)
    {
        try
        {
            string body = JsonSerializer.Serialize(new
            {
                reservation,
                deviceHash = _deviceHash,
                result = ok ? "ok" : "failed",
                error,
                model,
                inputTokens,
                outputTokens
            });

            // The report uses its own timeout and not the caller's token, so a cancelled
            // extraction is still reported as "cancelled".
            using var timeout = new CancellationTokenSource(ReportTimeout, Time);
            PostResult answer = await PostAsync(_resultEndpoint, body, timeout.Token).ConfigureAwait(false);
            if (answer.Status is >= 200 and < 300)
            {
                // The answer carries the quota as the service counted it after this report.
                using JsonDocument doc = JsonDocument.Parse(answer.Json);
                if (doc.RootElement.ValueKind == JsonValueKind.Object && TryReadQuota(doc.RootElement, out AiQuota quota))
                {
                    PublishQuota(quota);
                }

                return;
            }

            // 404 from the result endpoint is not logged; any other non-success status is.
            if (answer.Status != 404)
            {
                AppLog.Error("[valtenor.ai] Tunnistuksen tuloksen ilmoitus: tila " + answer.Status.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("[valtenor.ai] Tunnistuksen tuloksen ilmoitus epäonnistui: " + ex.GetType().Name + ".");
        }
    }

    private async Task<PostResult> PostAsync(Uri endpoint, string body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // A blank licence key sends no Authorization header at all rather than an empty bearer.
        if (_licenseKey is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _licenseKey);
        }

        // The User-Agent is added per request only when the shared client has none, so it is never
        // sent twice.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            request.Headers.UserAgent.ParseAdd(GartaRo.UserAgent);
        }

        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new PostResult((int)response.StatusCode, json, response.Headers.RetryAfter, response.Headers.Date);
    }

    /// <summary>
    /// Maps a refusal onto the tiered policy by code, usage attached whenever the answer carried
    /// it: <c>quota_exceeded</c> is the only quota code, licence codes stop the extraction at once
    /// with their exact guidance line, and anything unknown still fails on its status class.
    /// </summary>
    private Exception ToException(int status, string json)
    {
        string? code = null;
        string? raw = null;
        string? serverTier = null;
        AiQuota? quota = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                code = Text(root, "error");
                raw = Text(root, "message");
                serverTier = Text(root, "tier");
                if (TryReadQuota(root, out AiQuota readQuota))
                {
                    quota = readQuota;
                }
            }
        }
        catch (JsonException)
        {
        }

        // A 402 or a quota_exceeded code goes to the quota path before licence handling. When no
        // quota came with it, a zero quota with an empty period is still published so listeners
        // see the refusal.
        if (status == 402 || code == "quota_exceeded")
        {
            // An unknown or missing tier leaves the tier at its default value. The parse result is
            // not checked.
            LicenseTierExtensions.TryParseWireName(serverTier, out LicenseTier tier);
            quota ??= new AiQuota(string.Empty, 0, 0);
            PublishQuota(quota);
            return new AiQuotaExceededException(quota.Period, quota.Limit, quota.Used, tier, raw);
        }

        if (status == 401 || status == 403)
        {
            string message = code switch
            {
                "license_inactive" => "Lisenssi ei ole voimassa, joten tekoälytunnistusta ei voi käyttää. Tarkista tilaus asetusten Tilaus-välilehdeltä.",
                "device_limit" => "Lisenssi on jo käytössä sallitulla määrällä laitteita, joten tekoälytunnistusta ei voi käyttää tällä laitteella.",
                "ai_not_included" => "Perusversioon ei sisälly valtenor.ai:n tekoälytunnistusta. Lisää oma tekoälyavain asetuksiin tai täytä kuitin tiedot käsin.",
                _ => "Lisenssiavain ei kelpaa tekoälytunnistukseen. Tarkista avain asetusten Tilaus-välilehdeltä."
            };
            // Without a server code, 401 is named invalid_license and 403 forbidden. The user
            // message then falls to the generic licence line.
            return new GartaRoLicenseException(code ?? (status == 401 ? "invalid_license" : "forbidden"), status, message, raw);
        }

        if (code == AiUnavailableCode)
        {
            return new GartaRoExtractionException(code, status, AiUnavailableMessage, raw);
        }

        return status switch
        {
            >= 500 => new GartaRoExtractionException(code ?? "server_error", status,
                "Tekoälytunnistus ei juuri nyt toimi. Yritä hetken kuluttua uudelleen tai täytä kuitin tiedot käsin.", raw),
            429 => new GartaRoExtractionException(code ?? "rate_limited", status,
                "Tekoälytunnistusta on käytetty juuri nyt liian tiheään. Odota hetki ja yritä uudelleen.", raw),
            _ => new GartaRoExtractionException(code ?? "bad_request", status,
                "Tekoälytunnistus epäonnistui (virhe " + status.ToString(CultureInfo.InvariantCulture) + "). Täytä kuitin tiedot käsin.", raw)
        };
    }

    /// <summary>
    /// Failures met after the token was granted surface as extraction errors only, with their
    /// guidance; the raw provider line stays beside it.
    /// </summary>
    private static GartaRoExtractionException ToUserException(OpenRouterException ex) =>
        ex.Code switch
        {
            "token_rejected" => new GartaRoExtractionException("ai_token_rejected", ex.StatusCode, "Tekoälytunnistus epäonnistui. Yritä uudelleen tai täytä kuitin tiedot käsin.", ex.Message, ex),
            AiUnavailableCode => new GartaRoExtractionException(AiUnavailableCode, ex.StatusCode, AiUnavailableMessage, ex.Message, ex),
            "moderation" => new GartaRoExtractionException("ai_rejected", ex.StatusCode, "Kuitin tietoja ei saatu tunnistettua. Täytä tiedot käsin.", ex.Message, ex),
            "rate_limited" => new GartaRoExtractionException("ai_busy", ex.StatusCode, "Tekoälytunnistus on juuri nyt ruuhkautunut. Yritä hetken kuluttua uudelleen tai täytä kuitin tiedot käsin.", ex.Message, ex),
            "server_error" => new GartaRoExtractionException("ai_server_error", ex.StatusCode, "Tekoälytunnistus ei juuri nyt toimi. Yritä hetken kuluttua uudelleen tai täytä kuitin tiedot käsin.", ex.Message, ex),
            "network" => new GartaRoExtractionException("network", null, "Tekoälytunnistukseen ei saatu yhteyttä. Tarkista verkkoyhteys ja yritä uudelleen, tai täytä kuitin tiedot käsin.", ex.Message, ex),
            "timeout" => new GartaRoExtractionException("timeout", ex.StatusCode, "Tekoälytunnistus kesti liian kauan. Yritä uudelleen tai täytä kuitin tiedot käsin.", ex.Message, ex),
            _ => new GartaRoExtractionException("ai_bad_request", ex.StatusCode,
                "Tekoälytunnistus epäonnistui" + (ex.StatusCode is { } code ? " (virhe " + code.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty) + ". Täytä kuitin tiedot käsin.", ex.Message, ex)
        };

    private static string? ErrorCode(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? Text(doc.RootElement, "error") : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void PublishQuota(AiQuota quota)
    {
        LastQuota = quota;
        QuotaUpdated?.Invoke(this, quota);
    }

    private static bool TryReadQuota(JsonElement root, out AiQuota quota)
    {
        quota = null!;
        if (!root.TryGetProperty("quota", out JsonElement q) || q.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        string period = Text(q, "period") ?? string.Empty;
        // Limit and used must both be int-sized numbers, or the whole quota is ignored. Negative
        // values are raised to 0.
        if (!q.TryGetProperty("limit", out JsonElement limit) || limit.ValueKind != JsonValueKind.Number || !limit.TryGetInt32(out int limitValue)
            || !q.TryGetProperty("used", out JsonElement used) || used.ValueKind != JsonValueKind.Number || !used.TryGetInt32(out int usedValue))
        {
            return false;
        }

        quota = new AiQuota(period, Math.Max(0, limitValue), Math.Max(0, usedValue));
        return true;
    }

    /// <summary>
    /// The privacy promise — EU-only processing, zero data retention, no fallbacks to anywhere
    /// else — must show up in the served route itself. The EU base URL pins OpenRouter's own EU
    /// endpoint; any other base URL must carry a provider object that names only EU sub-providers.
    /// </summary>
    internal static bool KeepsPrivacyPromise(JsonElement provider, Uri baseUrl)
    {
        // Every flag must carry the exact JSON literal: "true" as a string, or a missing key,
        // counts as a broken promise.
        if (!provider.TryGetProperty("zdr", out JsonElement zdr) || zdr.ValueKind != JsonValueKind.True)
        {
            return false;
        }

        if (Text(provider, "data_collection") != "deny")
        {
            return false;
        }

        if (!provider.TryGetProperty("allow_fallbacks", out JsonElement fallbacks) || fallbacks.ValueKind != JsonValueKind.False)
        {
            return false;
        }

        // The EU host alone satisfies the region rule, but only after the ZDR, data-collection and
        // fallback checks have all passed.
        if (string.Equals(baseUrl.Host, "eu.openrouter.ai", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Outside the EU host, an empty or missing "only" list would allow any provider, so it
        // fails.
        if (!provider.TryGetProperty("only", out JsonElement only) || only.ValueKind != JsonValueKind.Array || only.GetArrayLength() == 0)
        {
            return false;
        }

        foreach (JsonElement entry in only.EnumerateArray())
        {
            // Every entry must end with "/europe" (case-sensitive). One non-string or non-EU entry
            // rejects the whole route.
            if (entry.ValueKind != JsonValueKind.String || !(entry.GetString() ?? string.Empty).EndsWith("/europe", StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    internal static bool Fail(string reason, out string problem)
    {
        problem = reason;
        return false;
    }

    /// <summary>
    /// A validated answer from valtenor.ai, ready for <see cref="OpenRouterReceiptClient"/>. The reservation
    /// is the request nonce and names the attempt for the result report.
    /// </summary>
    private sealed record TokenGrant(
        string Reservation,
        string Token,
        DateTimeOffset? ValidUntil,
        OpenRouterRoute Route);

    /// <summary>
    /// One HTTP answer with what the client acts on: the status, the body, the server's own wait
    /// hint and its date.
    /// </summary>
    private sealed record PostResult(
        int Status,
        string Json,
        RetryConditionHeaderValue? RetryAfter,
        DateTimeOffset? Date);
}
