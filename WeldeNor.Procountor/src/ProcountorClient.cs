/*
 * Saves a receipt to the Procountor API in one of two ways, then uploads its PDF as an attachment.
 * In the first, lines are appended to an unfinished JOURNAL memo found by name, or a new memo is
 * created. In the second, an expense claim invoice is created and its ledger receipt accounts are
 * corrected afterwards. The append path reads the memo, merges lines and PUTs the whole document,
 * re-reading and retrying once on a version conflict. Attachment and account failures are returned
 * in the result instead of thrown, so a saved document stays saved and RetryAttachmentAsync can
 * resend the PDF. Exchange rates and fiscal years are also fetched, the latter cached for five
 * minutes.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using WeldeNor.Core;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

// ---------------------------------------------------------------------------
// ProcountorClient
// ---------------------------------------------------------------------------

public sealed class ProcountorClient : IProcountorClient
{
    /// <summary>
    /// Operation labels passed with each request to the connection; every call site uses the label
    /// of the endpoint it calls.
    /// </summary>
    private const string OpSaveMemo = "Tositteen tallennus";
    private const string OpSaveExpense = "Kululaskun tallennus";
    private const string OpExpenseAccounts = "Kululaskun tiliöinti";
    private const string OpAttachment = "PDF-liitteen lähetys";
    private const string OpListMemos = "Keskeneräisten tositteiden haku";
    private const string OpGetMemo = "Tositteen haku";
    private const string OpExchangeRate = "Valuuttakurssin haku";
    private const string OpFiscalYears = "Tilikausien haku";

    /// <summary>
    /// Valuuttakurssin haussa käytettävä kurssityyppi.
    /// </summary>
    internal const string DayRateType = "ACCOUNT_CURRENCY_AVERAGE_RATE";
    /// <summary>
    /// Compared against FiscalPeriodsCacheEntry.FetchedUtc; an entry exactly this old is already
    /// treated as expired.
    /// </summary>
    internal static readonly TimeSpan FiscalPeriodsCacheTime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Shared by all reads and writes: property names match case-insensitively on read, and null
    /// properties are left out on write, so a VatStatus cleared to null is omitted from a PUT body.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Matched against the upper-cased, space-joined error codes, anywhere in the string; for
    /// example ERR_CONCURRENT_UPDATE matches because an underscore is not a capital letter.
    /// </summary>
    private static readonly Regex VersionConflictCode =
        new("(?<![A-Z])(?:VERSION|OPTIMISTIC|CONCURRENT)", RegexOptions.Compiled);

    /// <summary>
    /// Plain substring alternatives on upper-cased codes, so PERIOD_LOCKED also matches through
    /// LOCKED.
    /// </summary>
    private static readonly Regex LockedPeriodCode =
        new("LOCKED|PERIOD_CLOSED|CLOSED_PERIOD|PERIOD_LOCK|CLOSED_FISCAL_PERIOD", RegexOptions.Compiled);

    /// <summary>
    /// Patterns are lower case because the messages are lower-cased before matching.
    /// </summary>
    private static readonly Regex LockedPeriodMessage =
        new("locked|lukittu|closed period|period is closed", RegexOptions.Compiled);

    // Keskeneräisten tositteiden listauksen sivukoko ja haettavien sivujen enimmäismäärä.
    internal const int ListPageSize = 200;
    /// <summary>
    /// With 200 items per page this caps one listing at 50 requests and 10,000 items.
    /// </summary>
    internal const int MaxListPages = 50;

    // Versioristiriidan jälkeen tosite luetaan uudelleen ja PUT yritetään vielä kerran.
    internal const int MaxMemoPutAttempts = 2;

    /// <summary>
    /// Tunnistaa tositteen versioristiriidan, jonka jälkeen PUT kannattaa yrittää uudelleen.
    /// Lukittu tilikausi tai -jakso ei ole versioristiriita.
    /// </summary>
    internal static bool IsVersionConflict(ProcountorApiException ex)
    {
        // A null exception is a programming error here and throws instead of counting as no
        // conflict.
        ArgumentNullException.ThrowIfNull(ex);

        // Vain tunnettu 4xx-vastaus voi olla versioristiriita. Epävarma lopputulos,
        // puuttuva tila, 5xx sekä 401, 403 ja 429 eivät käynnistä uutta PUT-kierrosta.
        if (ex.OutcomeUnknown
            || ex.StatusCode is not { } statusCode
            || statusCode is < (HttpStatusCode)400 or >= (HttpStatusCode)500)
        {
            // For example a 409 whose outcome is unknown, a 409 without a status, or a 502 all
            // give false here.
            return false;
        }

        // These three are inside the 4xx range but say nothing about the memo's version, so they
        // are excluded before the code checks.
        switch (statusCode)
        {
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
            case HttpStatusCode.TooManyRequests:
                return false;
        }

        // Codes are joined into one string for a single regex scan: ["version_mismatch","x"]
        // becomes "VERSION_MISMATCH X". Messages get the same treatment in lower case, with a null
        // message counted as empty.
        var codes = string.Join(" ", ex.ProcountorErrorCodes).ToUpperInvariant();
        var messages = string.Join(
            " ",
            ex.Errors.Select(e => e.Message ?? string.Empty)).ToLowerInvariant();

        // Lukittu tilikausi tai -jakso on pysyvä tila, jossa uusintayritys ei auta,
        // joten se tunnistetaan ennen versiotarkistusta.
        if (LockedPeriodCode.IsMatch(codes) || LockedPeriodMessage.IsMatch(messages))
        {
            // A locked period wins even over HTTP 409, so a conflict reported for a closed period
            // is never retried.
            return false;
        }

        // Koodi osuu vain, jos sitä ei edellä kirjain: VERSION_MISMATCH osuu, INVERSION ei.
        return statusCode is HttpStatusCode.Conflict
               || VersionConflictCode.IsMatch(codes);
    }

    /// <summary>
    /// Kuvaa samannimiset keskeneräiset muistiot, joilla on eri tunnisteet;
    /// palauttaa null, jos sellaisia ei ole.
    /// </summary>
    internal static string? DescribeDuplicateMemos(IEnumerable<(int Id, string? Name)> candidates)
    {
        // Ids of zero or below are dropped. Names are grouped case-insensitively with null as
        // empty, and each group keeps its distinct ids, highest first. For example (7,"Memo"),
        // (12,"memo"), (7,"MEMO") and (0,"Memo") form one group [12,7], while a name with a single
        // id is not reported.
        var duplicateGroups = candidates
            .Where(c => c.Id > 0)
            .GroupBy(c => c.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Select(c => c.Id).Distinct().OrderByDescending(id => id).ToList())
            .Where(ids => ids.Count > 1)
            .ToList();

        if (duplicateGroups.Count == 0)
        {
            return null;
        }

        // Each group becomes "id=12,7", and groups are separated by "; ".
        var description = string.Join(
            "; ",
            duplicateGroups.Select(
                g => "id=" + string.Join(",", g.Select(
                    id => id.ToString(CultureInfo.InvariantCulture)))));

        return "Samannimisiä keskeneräisiä muistioita: " + description +
               ". Rivit lisätään suurimpaan tunnisteeseen, jota voi täydentää.";
    }

    /// <summary>
    /// Connection that sends every request; it also supplies the validated BaseUrl used for the
    /// environment key.
    /// </summary>
    private readonly ProcountorApiConnection _api;
    private readonly ProcountorClientOptions _options;
    /// <summary>
    /// Optional; when null, memo ids are neither stored nor used as a fallback lookup.
    /// </summary>
    private readonly ProcountorBucketCache? _bucketCache;
    /// <summary>
    /// Stamped on every save result, scopes the bucket cache entries and selects the VAT status
    /// configuration in CreateBuilder.
    /// </summary>
    private readonly string _environmentKey;
    /// <summary>
    /// Volatile so every thread reads the latest entry. Refreshes take no lock, so parallel callers
    /// after expiry may each fetch, and the last write stays.
    /// </summary>
    private volatile FiscalPeriodsCacheEntry? _fiscalPeriods;

    /// <summary>
    /// Public entry point; options come from application settings.
    /// </summary>
    public ProcountorClient(HttpClient httpClient, IProcountorAuthService authService)
        : this(httpClient, authService, ProcountorClientOptions.FromAppSettings())
    {
    }

    /// <summary>
    /// Binds the client to one environment. The key is computed from the connection's BaseUrl and
    /// the API key, and construction fails if the auth service reports a different key or base URL.
    /// A null value from the auth service skips that comparison.
    /// </summary>
    internal ProcountorClient(HttpClient httpClient, IProcountorAuthService authService, ProcountorClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _api = new ProcountorApiConnection(httpClient, authService, options.BaseUrl, options.Delay);
        _environmentKey = ProcountorEnvironment.ComputeEnvironmentKey(_api.BaseUrl, options.ApiKey);

        string? authEnvironmentKey = authService.EnvironmentKey;
        string? authBaseUrl = authService.BaseUrl;

        // The auth base URL goes through ValidateBaseUrl before the ordinal comparison with
        // _api.BaseUrl.
        if ((authEnvironmentKey is not null && !string.Equals(authEnvironmentKey, _environmentKey, StringComparison.Ordinal))
            || (authBaseUrl is not null && !string.Equals(ProcountorEnvironment.ValidateBaseUrl(authBaseUrl), _api.BaseUrl, StringComparison.Ordinal)))
        {
            throw new ProcountorConfigurationException("Procountorin kirjautuminen ja tallennusyhteys eivät vastaa toisiaan. Avaa yhteys uudelleen asetuksista.");
        }

        _bucketCache = options.BucketCache;
    }

    public string EnvironmentKey => _environmentKey;

    // ------------------------------------------------------------------
    // IProcountorClient
    // ------------------------------------------------------------------

    public async Task<ProcountorSaveResult> CreateReceiptAsync(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        Stream pdfStream,
        bool startNewLedger = false,
        CancellationToken cancellationToken = default)
    {
        // Arguments and posting rules are checked, and the PDF is read fully, before any request.
        // An empty PDF therefore stops the save before any document exists in Procountor.
        if (receipt is null) throw new ArgumentNullException(nameof(receipt));
        if (pdfStream is null) throw new ArgumentNullException(nameof(pdfStream));

        ProcountorPostingBuilder.ValidateCommon(receipt, lines);

        var pdfBytes = await ReadPdfAsync(pdfStream, cancellationToken).ConfigureAwait(false);

        ProcountorLog.Info(
            $"Tallennus alkaa: tila={receipt.SaveMode}, ALV-käsittely={receipt.VatTreatment}, uusi tosite={startNewLedger}, rivejä={lines.Count}");

        try
        {
            // Expense claims always create a new invoice, so startNewLedger only affects the memo
            // path.
            var result = receipt.SaveMode == SaveMode.ExpenseClaim
                ? await SaveExpenseClaimAsync(receipt, lines, pdfBytes, cancellationToken).ConfigureAwait(false)
                : await SaveMemoAsync(receipt, lines, pdfBytes, startNewLedger, cancellationToken).ConfigureAwait(false);

            ProcountorLog.Info(
                $"Tallennus valmis: laji={result.DocumentKind}, ledgerReceiptId={result.LedgerReceiptId?.ToString(CultureInfo.InvariantCulture) ?? "-"}, " +
                $"invoiceId={result.InvoiceId?.ToString(CultureInfo.InvariantCulture) ?? "-"}, uusi={result.CreatedNewDocument}, " +
                $"ensimmäinen rivi={result.FirstLineNumber?.ToString(CultureInfo.InvariantCulture) ?? "-"}, rivejä={result.LineCount}, liite={(result.AttachmentUploaded ? "ok" : "EPÄONNISTUI")}" +
                (result.AccountingWarning is null ? string.Empty : ", kululaskun tilit=EIVÄT SIIRTYNEET"));
            // The environment key on the result lets RetryAttachmentAsync refuse a result saved
            // through another connection.
            return result with { EnvironmentKey = _environmentKey };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            string code = ex is ProcountorApiException api && api.ProcountorErrorCodes.Count > 0
                ? ", koodit=" + string.Join(",", api.ProcountorErrorCodes)
                : string.Empty;

            ProcountorLog.Error($"Tallennus epäonnistui: {ex.GetType().Name}{code}");

            throw;
        }
    }

    /// <summary>
    /// Resends the PDF for a result whose upload failed. It uses the same target and file name as
    /// the first attempt, and unlike TryAttachAsync it lets upload errors propagate.
    /// </summary>
    public async Task RetryAttachmentAsync(
        ProcountorSaveResult result,
        Stream pdfStream,
        CancellationToken cancellationToken = default)
    {
        if (result is null) throw new ArgumentNullException(nameof(result));
        if (pdfStream is null) throw new ArgumentNullException(nameof(pdfStream));
        // An already uploaded attachment returns before the stream is read or any request is sent.
        if (result.AttachmentUploaded) return;

        result.RequireMatchingConnection(_environmentKey);

        var pdfBytes = await ReadPdfAsync(pdfStream, cancellationToken).ConfigureAwait(false);
        var (referenceType, referenceId, fileName) = GetAttachmentTarget(result);
        await UploadAttachmentAsync(referenceType, referenceId, fileName, pdfBytes, cancellationToken)
            .ConfigureAwait(false);

        ProcountorLog.Info(
            $"Liite lähetetty uudelleen: {referenceType} {referenceId.ToString(CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Runs the same lookup as a memo save, cache fallback included, so true means a save without
    /// startNewLedger would append instead of create.
    /// </summary>
    public async Task<bool> HasUnfinishedLedgerAsync(
        ReceiptData receipt,
        CancellationToken cancellationToken = default)
    {
        if (receipt is null) throw new ArgumentNullException(nameof(receipt));
        // Expense claims never append to a memo, so no request is made.
        if (receipt.SaveMode == SaveMode.ExpenseClaim) return false;
        var target = ProcountorPostingBuilder.GetMemoTarget(receipt);
        var existing = await FindUnfinishedMemoAsync(target, cancellationToken).ConfigureAwait(false);

        return existing is not null;
    }

    // ------------------------------------------------------------------
    // Valuuttakurssi: päiväkurssi EUR-pohjaisena.
    // ------------------------------------------------------------------
    //
    // GET /api/currencies/exchangerate?baseCurrency=EUR&currency={valuutta}&day={pvm}&rateType={tyyppi}.

    public async Task<ProcountorExchangeRate> GetExchangeRateAsync(
        string currency,
        DateTime day,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty and fails the length check, and " usd " becomes "USD". Only three
        // ASCII capitals pass, which also keeps the value safe to put straight into the query
        // string.
        var code = (currency ?? string.Empty).Trim().ToUpperInvariant();

        if (code.Length != 3 || !code.All(char.IsAsciiLetterUpper))
        {
            throw new ArgumentException("Valuutan pitää olla kolmikirjaiminen ISO 4217 -koodi.", nameof(currency));
        }

        // Invariant culture keeps the day formatted as yyyy-MM-dd whatever the thread's culture
        // is.
        var endpoint = string.Create(CultureInfo.InvariantCulture,
            $"/api/currencies/exchangerate?baseCurrency=EUR&currency={code}&day={day:yyyy-MM-dd}&rateType={DayRateType}");

        var response = await _api.SendAsync(HttpMethod.Get, endpoint, null, OpExchangeRate, cancellationToken).ConfigureAwait(false);
        ExchangeRateDto? dto;

        try
        {
            // A body of "null" deserializes to null and is rejected below like a missing rate.
            dto = JsonSerializer.Deserialize<ExchangeRateDto>(response.Body, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new ProcountorApiException("Valuuttakurssin haku epäonnistui: Procountorin vastausta ei voitu lukea.", response.StatusCode, body: response.Body, innerException: ex);
        }

        // "is not > 0m" is also true for a null Rate, so a null DTO, a missing, zero or negative
        // rate, or a missing day all throw.
        if (dto?.Rate is not > 0m || dto.Day is not { } rateDay)
        {
            throw new ProcountorApiException($"Valuuttakurssin haku epäonnistui: Procountor ei antanut kurssia valuutalle {code}.", response.StatusCode, body: response.Body);
        }

        // The day Procountor returns is used, with its time removed, not the requested day.
        return new ProcountorExchangeRate(code, rateDay.Date, dto.Rate.Value);
    }

    // ------------------------------------------------------------------
    // Tilikaudet: GET /api/fiscalyears, tulos pidetään välimuistissa viisi minuuttia.
    // ------------------------------------------------------------------
    public async Task<ProcountorFiscalPeriods> GetFiscalPeriodsAsync(CancellationToken cancellationToken = default)
    {
        // The volatile field is read once, so the check and the return use the same entry.
        var cached = _fiscalPeriods;
        // For example an entry fetched four minutes ago is returned, and one fetched five minutes
        // ago is fetched again.
        if (cached is not null && DateTime.UtcNow - cached.FetchedUtc < FiscalPeriodsCacheTime)
        {
            return cached.Periods;
        }

        var response = await _api.SendAsync(HttpMethod.Get, "/api/fiscalyears", body: null, OpFiscalYears, cancellationToken).ConfigureAwait(false);
        ProcountorFiscalPeriods periods;

        try
        {
            periods = ProcountorFiscalPeriods.Parse(response.Body);
        }
        catch (JsonException ex)
        {
            throw new ProcountorApiException("Tilikausien haku epäonnistui: Procountorin vastausta ei voitu lukea.", response.StatusCode, body: response.Body, innerException: ex);
        }

        // The cache is replaced only after a successful parse; a failed fetch or parse leaves the
        // previous entry in place.
        _fiscalPeriods = new FiscalPeriodsCacheEntry(periods, DateTime.UtcNow);

        return periods;
    }

    /// <summary>
    /// Each of these helpers builds a new builder from the current options and exposes one piece of
    /// the posting logic on its own.
    /// </summary>
    internal List<TransactionDto> BuildTransactionsForReceipt(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        int startLineNumber = 1)
    {
        return CreateBuilder().BuildMemoTransactions(receipt, lines, startLineNumber).Transactions;
    }

    internal InvoiceRequest BuildExpenseInvoiceRequest(ReceiptData receipt, IReadOnlyList<ReceiptLine> lines)
    {
        return CreateBuilder().BuildExpenseInvoice(receipt, lines);
    }

    internal ExpenseClaimPosting BuildExpenseClaimPosting(ReceiptData receipt, IReadOnlyList<ReceiptLine> lines)
    {
        return CreateBuilder().BuildExpenseClaim(receipt, lines);
    }

    internal LedgerReceiptRequest BuildLedgerReceiptRequest(ReceiptData receipt, IReadOnlyList<ReceiptLine> lines)
    {
        return BuildLedgerReceiptRequest(CreateBuilder(), receipt, lines).Request;
    }

    internal static (int Year, int Month) GetYearMonthStatic(ReceiptData receipt)
    {
        return ProcountorPostingBuilder.GetPeriod(receipt);
    }

    /// <summary>
    /// Vastakirjauksilta poistetaan ALV-status; muille riveille, joilta status puuttuu,
    /// asetetaan kotimainen ALV-status.
    /// </summary>
    internal static void EnsureVatStatusOnAllTransactions(List<TransactionDto> transactions, int domesticVatStatusId)
    {
        // Zero or below means the statuses were never fetched for this environment; nothing is
        // sent with a missing status.
        if (domesticVatStatusId <= 0)
        {
            throw new ProcountorConfigurationException("Procountorin ALV-statuksia ei ole haettu. Avaa asetukset ja valitse \"Hae ALV-statukset nykyisestä ympäristöstä\" ennen tallennusta.");
        }

        foreach (var t in transactions)
        {
            // Reversing entries carry no VAT status, and the cleared null is then left out of the
            // JSON. Other rows keep a non-zero status and get the domestic one only when theirs is
            // null or 0.
            if (string.Equals(t.TransactionType, "REVERSING_ENTRY", StringComparison.OrdinalIgnoreCase))
            {
                t.VatStatus = null;
            }
            else if (t.VatStatus is null or 0)
            {
                t.VatStatus = domesticVatStatusId;
            }
        }
    }

    // ------------------------------------------------------------------
    // Varsinainen tallennus
    // ------------------------------------------------------------------

    private async Task<ProcountorSaveResult> SaveMemoAsync(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        byte[] pdfBytes,
        bool startNewLedger,
        CancellationToken ct)
    {
        // The new-memo request and the domestic status are resolved before the lookup, so a
        // missing VAT configuration fails before any request is sent.
        var builder = CreateBuilder();
        var (request, posting) = BuildLedgerReceiptRequest(builder, receipt, lines);
        int domestic = ProcountorVatStatusResolver.RequireDomestic(builder.VatConfig);
        var target = ProcountorPostingBuilder.GetMemoTarget(receipt);

        ExistingMemo? existing = null;

        // With startNewLedger no lookup is done and a new memo is always posted.
        if (!startNewLedger)
        {
            existing = await FindUnfinishedMemoAsync(target, ct).ConfigureAwait(false);
        }

        int ledgerReceiptId;
        int? invoiceId;
        string documentName;
        int firstLine;
        decimal gross;
        bool created;

        if (existing is not null)
        {
            var appended = await AppendToMemoAsync(builder, receipt, lines, existing, target, domestic, ct).ConfigureAwait(false);
            ledgerReceiptId = existing.Id;
            invoiceId = appended.Receipt.InvoiceId;
            // The name comes from the memo that was read, falling back to the target name if it
            // has none.
            documentName = appended.Receipt.Name ?? target.Name;
            firstLine = appended.FirstLine;
            gross = appended.GrossTotal;
            created = false;
        }
        else
        {
            var response = await _api.SendAsync(
                HttpMethod.Post,
                "/api/ledgerreceipts",
                () => JsonContent(JsonSerializer.Serialize(request, JsonOptions)),
                OpSaveMemo,
                ct).ConfigureAwait(false);

            LedgerReceiptResponse? parsed = null;

            try
            {
                // A body that cannot be read is not an error on its own; parsed stays null and the
                // missing-id check below reports it.
                parsed = JsonSerializer.Deserialize<LedgerReceiptResponse>(response.Body, JsonOptions);
            }
            catch (JsonException)
            {
                // Luonti onnistui (HTTP-tila kelpaa); tunnistekenttää ei saatu tulkittua.
            }

            // Tositteen tunniste luetaan ensisijaisesti kentästä receiptId, muuten kentästä id.
            int? resolvedId = parsed?.ReceiptId ?? parsed?.Id;
            // The POST succeeded but no id is known, so the outcome is marked unknown and
            // IsVersionConflict treats it as no conflict. The caller has to check Procountor
            // before saving again.
            if (resolvedId is null || resolvedId.Value <= 0)
            {
                throw new ProcountorApiException(
                    "Tositteen tallennus: Procountor ei palauttanut tositteen tunnistetta. Tarkista Procountorista, tallentuiko tosite, ennen kuin yrität uudelleen.",
                    response.StatusCode,
                    body: response.Body,
                    outcomeUnknown: true);
            }

            ledgerReceiptId = resolvedId.Value;
            invoiceId = parsed?.InvoiceId;
            // A new memo holds only this receipt's lines, numbered from 1.
            firstLine = 1;
            documentName = request.Name!;
            gross = posting.GrossTotal;
            created = true;

            ProcountorLog.Info($"Muistio luotu: ledgerReceiptId={ledgerReceiptId.ToString(CultureInfo.InvariantCulture)}");
        }

        // The id is stored whether the memo was created or appended to, so a later lookup can
        // reach it through the cache even when the listing misses it.
        _bucketCache?.SetReceiptId(_environmentKey, target.BucketKey, ledgerReceiptId);

        // LineCount counts receipt lines, not transactions. When the memo has an invoice id,
        // GetAttachmentTarget attaches the PDF to that invoice.
        var result = new ProcountorSaveResult
        {
            DocumentKind = ProcountorDocumentKind.Memo,
            LedgerReceiptId = ledgerReceiptId,
            AttachmentInvoiceId = invoiceId,
            DocumentName = documentName,
            FirstLineNumber = firstLine,
            LineCount = lines.Count,
            GrossTotal = gross,
            CreatedNewDocument = created,
        };

        return await TryAttachAsync(result, pdfBytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A new memo is an UNFINISHED JOURNAL receipt with PURCHASE VAT type and the domestic VAT
    /// status on the header. Its date comes from GetNewMemoDate and its name from the memo target.
    /// </summary>
    private static (LedgerReceiptRequest Request, MemoPosting Posting) BuildLedgerReceiptRequest(
        ProcountorPostingBuilder builder,
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines)
    {
        var posting = builder.BuildMemoTransactions(receipt, lines);
        var target = ProcountorPostingBuilder.GetMemoTarget(receipt);
        int domestic = ProcountorVatStatusResolver.RequireDomestic(builder.VatConfig);

        var request = new LedgerReceiptRequest
        {
            Type = "JOURNAL",
            Status = "UNFINISHED",
            Name = target.Name,
            ReceiptDate = ProcountorPostingBuilder.FormatDate(ProcountorPostingBuilder.GetNewMemoDate(receipt)),
            VatType = "PURCHASE",
            VatStatus = domestic,
            Transactions = posting.Transactions,
        };

        return (request, posting);
    }

    /// <summary>
    /// Appends by reading the whole memo, adding lines and PUTting it back with the version it was
    /// read with. Each attempt rebuilds the lines against the memo's current rows, so a retry
    /// follows rows others have added in the meantime.
    /// </summary>
    private async Task<AppendedMemo> AppendToMemoAsync(
        ProcountorPostingBuilder builder,
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        ExistingMemo existing,
        MemoTarget target,
        int domestic,
        CancellationToken ct)
    {
        int id = existing.Id;
        string idText = id.ToString(CultureInfo.InvariantCulture);
        var dto = existing.Receipt;

        for (int attempt = 1; ; attempt++)
        {
            // Without a version the PUT cannot be checked against concurrent edits, so it is
            // refused. The check also applies to a freshly re-read memo.
            if (string.IsNullOrEmpty(dto.Version))
            {
                throw new ProcountorApiException(
                    "Tositteen tallennus epäonnistui: Procountor ei palauttanut tositteen versiotietoa, joten rivejä ei voi lisätä turvallisesti. Valitse \"Aloita uusi tosite\" ja tallenna uudelleen.");
            }

            var existingTransactions = dto.Transactions ?? [];
            // Numbering continues after the highest existing number: ENTRY rows starting "001 "
            // and "004 " give 5 as the first new line.
            int firstLine = GetMaxLineNumber(existingTransactions) + 1;
            var posting = builder.BuildMemoTransactions(receipt, lines, firstLine);
            // Existing rows keep their order and the new rows follow them.
            var merged = existingTransactions.Concat(posting.Transactions).ToList();

            // Procountor vaatii riveille ALV-statuksen; puuttuva status täytetään
            // kotimaisella statuksella ennen tallennusta.
            EnsureVatStatusOnAllTransactions(merged, domestic);
            // The DTO is changed in place. The header VAT status is filled only when missing, and
            // the status is set back to UNFINISHED so the memo stays open for later appends.
            dto.Transactions = merged;
            dto.VatStatus ??= domestic;
            dto.Status = "UNFINISHED";

            // Serialized once outside the content factory, so every content it creates carries the
            // same body.
            var body = JsonSerializer.Serialize(dto, JsonOptions);

            try
            {
                await _api.SendAsync(
                    HttpMethod.Put,
                    $"/api/ledgerreceipts/{idText}",
                    () => JsonContent(body),
                    OpSaveMemo,
                    ct).ConfigureAwait(false);

                ProcountorLog.Info(
                    $"Muistioon lisätty rivit: ledgerReceiptId={idText}, ensimmäinen rivi={firstLine.ToString(CultureInfo.InvariantCulture)}, " +
                    $"rivejä yhteensä={merged.Count.ToString(CultureInfo.InvariantCulture)}");

                // GrossTotal covers only the lines added now, not the whole memo.
                return new AppendedMemo(dto, firstLine, posting.GrossTotal);
            }
            catch (ProcountorApiException conflict)
                when (attempt < MaxMemoPutAttempts && IsVersionConflict(conflict))
            {
                ProcountorLog.Info(
                    $"Muistion versioristiriita: ledgerReceiptId={idText}; muistio luetaan uudelleen ja rivit lisätään vielä kerran.");

                // A memo that no longer exists comes back as null and fails the usability check.
                var fresh = await GetLedgerReceiptAsync(id, ct).ConfigureAwait(false);

                // A memo that is gone, finished, converted or renamed cannot take the lines, so
                // the original conflict is rethrown.
                if (!IsUsableMemo(fresh, target.Name, target.LegacyName))
                {
                    ProcountorLog.Info(
                        $"Muistiota ei voi enää täydentää: ledgerReceiptId={idText}; uutta yritystä ei tehdä.");
                    // Rethrows the original conflict with its original stack trace instead of a
                    // new exception.
                    ExceptionDispatchInfo.Throw(conflict);
                }

                dto = fresh!;
            }
        }
    }

    /// <summary>
    /// Etsii keskeneräisen muistion, johon rivit voi lisätä. Kelpaa vain keskeneräinen
    /// JOURNAL-tosite, jonka nimi on muistion nimi tai sen vanha nimi.
    /// </summary>
    private async Task<ExistingMemo?> FindUnfinishedMemoAsync(MemoTarget target, CancellationToken ct)
    {
        // The listing is filtered on type (null or JOURNAL) and on the current or legacy name,
        // ignoring case. The id is read from ReceiptId, then Id, and non-positive ids are dropped.
        string memoName = target.Name;
        string? legacyName = target.LegacyName;
        var listed = await GetUnfinishedLedgerReceiptsAsync(ct).ConfigureAwait(false);
        var matches = listed
            .Where(x =>
                (x.Type is null || string.Equals(x.Type, "JOURNAL", StringComparison.OrdinalIgnoreCase))
                && (string.Equals(x.Name, memoName, StringComparison.OrdinalIgnoreCase)
                    || (legacyName is not null
                        && string.Equals(x.Name, legacyName, StringComparison.OrdinalIgnoreCase))))
            .Select(x =>
            {
                int candidateId = x.ReceiptId ?? x.Id ?? 0;
                return new { Id = candidateId, x.Name, Preferred = string.Equals(x.Name, memoName, StringComparison.OrdinalIgnoreCase) };
            })
            .Where(x => x.Id > 0)
            .ToList();
        // Duplicates are only logged; one memo is still chosen below.
        string? duplicateDescription = DescribeDuplicateMemos(
            matches.Select(x => (x.Id, x.Name)));

        if (duplicateDescription is not null)
        {
            ProcountorLog.Info(duplicateDescription);
        }

        // Current-name matches come before legacy-name ones, then higher ids first. For example
        // (5,current), (9,legacy) and (7,current) are tried in the order 7, 5, 9.
        var candidates = matches
            .OrderByDescending(x => x.Preferred)
            .ThenByDescending(x => x.Id)
            .Select(x => x.Id)
            .Distinct()
            .ToList();

        // Each candidate is fetched in full, because the append needs its version and rows and its
        // status is checked again. The first usable memo wins and later candidates are not
        // fetched.
        foreach (var id in candidates)
        {
            var dto = await GetLedgerReceiptAsync(id, ct).ConfigureAwait(false);

            if (IsUsableMemo(dto, memoName, legacyName))
                return new ExistingMemo(id, dto!);
        }

        // Välimuistiin tallennettu tunniste tarkistetaan, jos listaus ei palauttanut sitä.
        int? cachedId = _bucketCache?.GetReceiptId(_environmentKey, target.BucketKey);
        // The cached id is fetched only if the listing did not already offer it, and it must pass
        // the same checks.
        if (cachedId is > 0 && !candidates.Contains(cachedId.Value))
        {
            var cachedDto = await GetLedgerReceiptAsync(cachedId.Value, ct).ConfigureAwait(false);

            if (IsUsableMemo(cachedDto, memoName, legacyName))
                return new ExistingMemo(cachedId.Value, cachedDto!);
        }

        // No usable memo, so the caller creates a new one.
        return null;
    }

    private static bool IsUsableMemo(LedgerReceiptDto? dto, string memoName, string? legacyName)
    {
        // A memo is usable only if it exists, is UNFINISHED, has type JOURNAL or none, and carries
        // the current or legacy name.
        if (dto is null) return false;
        if (!string.Equals(dto.Status, "UNFINISHED", StringComparison.OrdinalIgnoreCase)) return false;
        if (dto.Type is not null && !string.Equals(dto.Type, "JOURNAL", StringComparison.OrdinalIgnoreCase)) return false;

        return string.Equals(dto.Name, memoName, StringComparison.OrdinalIgnoreCase)
               || (legacyName is not null
                   && string.Equals(dto.Name, legacyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Holds the parsed periods with the UTC time they were fetched, for the age check in
    /// GetFiscalPeriodsAsync.
    /// </summary>
    private sealed record FiscalPeriodsCacheEntry(ProcountorFiscalPeriods Periods, DateTime FetchedUtc);

    private sealed record ExistingMemo(int Id, LedgerReceiptDto Receipt);

    private sealed record AppendedMemo(LedgerReceiptDto Receipt, int FirstLine, decimal GrossTotal);

    /// <summary>
    /// Hakee keskeneräiset tositteet sivu kerrallaan.
    /// </summary>
    internal async Task<IReadOnlyList<LedgerReceiptListItem>> GetUnfinishedLedgerReceiptsAsync(CancellationToken cancellationToken)
    {
        var results = new List<LedgerReceiptListItem>();
        // Ids already returned, so overlapping pages do not add the same receipt twice.
        var seen = new HashSet<int>();
        string? previousBody = null;

        for (int page = 0; page < MaxListPages; page++)
        {
            var endpoint = string.Create(
                CultureInfo.InvariantCulture,
                $"/api/ledgerreceipts?status=UNFINISHED&size={ListPageSize}&page={page}");

            var response = await _api.SendAsync(
                HttpMethod.Get,
                endpoint,
                body: null,
                OpListMemos,
                cancellationToken).ConfigureAwait(false);

            // Jos palvelin palauttaa saman sivun uudelleen, haku lopetetaan.
            if (previousBody is not null
                && string.Equals(previousBody, response.Body, StringComparison.Ordinal))
            {
                break;
            }

            previousBody = response.Body;

            // Logged before parsing when the last allowed page index (49) is requested, even if
            // that page also ends the listing.
            if (page == MaxListPages - 1)
            {
                ProcountorLog.Info($"Keskeneräisten tositteiden haku: sivuraja {MaxListPages} saavutettu.");
            }

            ProcountorListParser.Page<LedgerReceiptListItem> parsed;

            try
            {
                parsed = ProcountorListParser.Parse<LedgerReceiptListItem>(response.Body, JsonOptions);
            }
            catch (JsonException ex)
            {
                throw new ProcountorApiException(
                    "Keskeneräisten tositteiden haku epäonnistui: Procountorin vastausta ei voitu lukea.",
                    response.StatusCode,
                    body: response.Body,
                    innerException: ex);
            }

            int newOnPage = 0;

            foreach (var item in parsed.Items)
            {
                // Items without a positive id cannot be deduplicated and are always added, and
                // they count as new for the stop check.
                int itemId = item.ReceiptId ?? item.Id ?? 0;

                if (itemId <= 0 || seen.Add(itemId))
                {
                    results.Add(item);
                    newOnPage++;
                }
            }

            // Lopetetaan, kun sivu on tyhjä, ei tuonut uusia tositteita tai kaikki on haettu.
            if (parsed.Items.Count == 0
                || newOnPage == 0
                || (parsed.TotalCount is not null && results.Count >= parsed.TotalCount)
                || (parsed.PageSize is not null && parsed.Items.Count < parsed.PageSize))
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// A 404 returns null instead of throwing, and a body of "null" also yields null. Callers treat
    /// null as a memo they cannot use.
    /// </summary>
    internal async Task<LedgerReceiptDto?> GetLedgerReceiptAsync(int receiptId, CancellationToken cancellationToken)
    {
        var response = await _api.SendAsync(
            HttpMethod.Get,
            $"/api/ledgerreceipts/{receiptId.ToString(CultureInfo.InvariantCulture)}",
            body: null,
            OpGetMemo,
            cancellationToken,
            notFoundIsNull: true).ConfigureAwait(false);

        if (response.IsNotFound) return null;

        try
        {
            return JsonSerializer.Deserialize<LedgerReceiptDto>(response.Body, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new ProcountorApiException(
                "Tositteen haku epäonnistui: Procountorin vastausta ei voitu lukea.",
                response.StatusCode,
                body: response.Body,
                innerException: ex);
        }
    }

    /// <summary>
    /// Palauttaa ENTRY-rivien kuvausten alussa olevista rivinumeroista suurimman
    /// (0, jos rivinumeroita ei ole).
    /// </summary>
    internal static int GetMaxLineNumber(IReadOnlyList<TransactionDto> existingTransactions)
    {
        // Only ENTRY rows count. Their description must start with one to six digits followed by
        // whitespace.
        if (existingTransactions is null || existingTransactions.Count == 0)
        {
            return 0;
        }

        int max = 0;

        foreach (var t in existingTransactions)
        {
            if (!string.Equals(t.TransactionType, "ENTRY", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // "012 Taxi" gives 12. "12Taxi" has no whitespace after the digits and does not match,
            // and "1234567 x" fails because a seventh digit follows six.
            var match = Regex.Match(t.Description ?? string.Empty, @"^(\d{1,6})\s");

            if (match.Success
                && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                && number > max)
            {
                max = number;
            }
        }

        return max;
    }

    /// <summary>
    /// Kululasku tallennetaan laskuna POST /api/invoices -kutsulla.
    /// </summary>
    private async Task<ProcountorSaveResult> SaveExpenseClaimAsync(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        byte[] pdfBytes,
        CancellationToken ct)
    {
        // Builds the invoice and the per-row accounts together, so the same rows can be matched
        // against the ledger receipt after creation. The body is serialized once for the content
        // factory.
        var expense = CreateBuilder().BuildExpenseClaim(receipt, lines);
        var request = expense.Request;
        var body = JsonSerializer.Serialize(request, JsonOptions);

        var response = await _api.SendAsync(
            HttpMethod.Post,
            "/api/invoices",
            () => JsonContent(body),
            OpSaveExpense,
            ct).ConfigureAwait(false);

        InvoiceResponse? parsed = null;

        try
        {
            // A body that cannot be read is handled like a missing id below, with an unknown
            // outcome.
            parsed = JsonSerializer.Deserialize<InvoiceResponse>(response.Body, JsonOptions);
        }
        catch (JsonException)
        {
            // Luonti onnistui (HTTP-tila kelpaa); tunnistekenttää ei saatu tulkittua.
        }

        if (parsed is null || parsed.Id <= 0)
        {
            throw new ProcountorApiException(
                "Kululaskun tallennus: Procountor ei palauttanut kululaskun tunnistetta. Tarkista Procountorista, tallentuiko kululasku, ennen kuin yrität uudelleen.",
                response.StatusCode,
                body: response.Body,
                outcomeUnknown: true);
        }

        ProcountorLog.Info(
            $"Kululasku luotu: invoiceId={parsed.Id.ToString(CultureInfo.InvariantCulture)}, ledgerReceiptId=" +
            $"{(parsed.LedgerReceiptId?.ToString(CultureInfo.InvariantCulture) ?? "-")}");

        // Rivien tilien asetuksen epäonnistuminen ei kumoa jo tallentunutta kululaskua.
        var accountingWarning = await TrySetExpenseAccountsAsync(
            parsed.Id, parsed.LedgerReceiptId, expense.Rows, ct).ConfigureAwait(false);

        var result = new ProcountorSaveResult
        {
            DocumentKind = ProcountorDocumentKind.ExpenseClaim,
            InvoiceId = parsed.Id,
            LedgerReceiptId = parsed.LedgerReceiptId,
            DocumentName = "Kululasku: " + request.CounterParty!.CounterPartyAddress!.Name,
            FirstLineNumber = 1,
            LineCount = lines.Count,
            GrossTotal = ProcountorPostingBuilder.ExpenseGrossTotal(request),
            CreatedNewDocument = true,
            AccountingWarning = accountingWarning,
        };

        return await TryAttachAsync(result, pdfBytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Käyttäjälle näytettävä varoitus, kun kulutyyppien tilejä ei saatu asetettua
    /// kululaskun riveille.
    /// </summary>
    internal static string ExpenseAccountsWarning(bool forbidden = false)
    {
        // The forbidden variant is used when Procountor answered 403 during the GET or the PUT.
        return
            "Kulutyyppien tilit eivät siirtyneet kululaskun riveille" +
            (forbidden ? ", koska Procountor-integraatiolla ei ole oikeutta muuttaa kululaskun tiliöintiä" : string.Empty) +
            ". Tarkista ja korjaa rivien tilit Procountorissa; kuittia ei tarvitse tallentaa uudelleen.";
    }

    /// <summary>
    /// Asettaa kululaskun tositteen riveille kulutyyppien tilit: tosite haetaan,
    /// rivien tilit päivitetään ja tosite tallennetaan PUT-kutsulla. Palauttaa
    /// varoituksen, jos tilejä ei saatu asetettua, muuten null.
    /// </summary>
    private async Task<string?> TrySetExpenseAccountsAsync(
        int invoiceId,
        int? ledgerReceiptId,
        IReadOnlyList<ExpenseRowAccount> rows,
        CancellationToken ct)
    {
        string invoiceText = invoiceId.ToString(CultureInfo.InvariantCulture);

        // A null, zero or negative id all mean there is no ledger receipt to correct.
        if (ledgerReceiptId is not > 0)
        {
            ProcountorLog.Error($"Kululaskun tilit jäivät asettamatta: invoiceId={invoiceText}, Procountor ei palauttanut tositteen tunnistetta.");
            return ExpenseAccountsWarning();
        }

        int ledgerReceiptId32 = ledgerReceiptId.Value;
        string ridText = ledgerReceiptId32.ToString(CultureInfo.InvariantCulture);

        try
        {
            var dto = await GetLedgerReceiptAsync(ledgerReceiptId32, ct).ConfigureAwait(false);

            string? failure = null;
            ExpenseAccountMatch? match = null;

            // The receipt must exist. A type, if given, must be BILL_OF_CHARGES, and a linked
            // invoice id, if given, must be this invoice. A version is needed for the PUT. Only
            // then are the rows matched, and a failed match reports its reason through Problem.
            if (dto is null)
            {
                failure = "tositetta ei löytynyt";
            }
            else if (dto.Type is not null
                     && !string.Equals(dto.Type, "BILL_OF_CHARGES", StringComparison.OrdinalIgnoreCase))
            {
                failure = "tosite ei ole kululaskun tosite";
            }
            else if (dto.InvoiceId is int linked && linked != invoiceId)
            {
                failure = "tosite kuuluu toiseen laskuun";
            }
            else if (string.IsNullOrEmpty(dto.Version))
            {
                failure = "tositteen versio puuttuu";
            }
            else
            {
                match = ProcountorPostingBuilder.MatchExpenseRows(dto.Transactions, rows);
                failure = match.Problem;
            }

            // match is null only when an earlier check set a failure; the null tests let the code
            // below use both values directly.
            if (failure is not null || match is null || dto is null)
            {
                ProcountorLog.Error($"Kululaskun tilit jäivät asettamatta: invoiceId={invoiceText}, ledgerReceiptId={ridText}, syy: {failure}.");
                return ExpenseAccountsWarning();
            }

            int changed = ProcountorPostingBuilder.ApplyExpenseRowAccounts(match);

            // When every row already has the right account, no PUT is sent.
            if (changed == 0)
            {
                ProcountorLog.Info($"Kululaskun rivien tilit olivat jo oikein: ledgerReceiptId={ridText}");
                return null;
            }

            // Non-ENTRY rows lose their VAT status, which JsonOptions then leaves out of the PUT
            // body.
            foreach (var t in dto.Transactions)
            {
                if (!string.Equals(t.TransactionType, "ENTRY", StringComparison.OrdinalIgnoreCase))
                {
                    t.VatStatus = null;
                }
            }

            var body = JsonSerializer.Serialize(dto, JsonOptions);

            await _api.SendAsync(
                HttpMethod.Put,
                $"/api/ledgerreceipts/{ridText}",
                () => JsonContent(body),
                OpExpenseAccounts,
                ct).ConfigureAwait(false);

            ProcountorLog.Info($"Kululaskun rivien tilit asetettu: ledgerReceiptId={ridText}, muutettuja rivejä=" + changed.ToString(CultureInfo.InvariantCulture));
            return null;
        }
        catch (Exception ex)
        {
            string code = ex is ProcountorApiException api && api.ProcountorErrorCodes.Count > 0
                ? ", koodit=" + string.Join(",", api.ProcountorErrorCodes)
                : string.Empty;
            ProcountorLog.Error($"Kululaskun tilien asetus epäonnistui: invoiceId={invoiceText}, ledgerReceiptId={ridText}, {ex.GetType().Name}{code}");
            return ExpenseAccountsWarning(
                ex is ProcountorApiException apiException && apiException.StatusCode == HttpStatusCode.Forbidden);
        }
    }

    /// <summary>
    /// Liitteen lähetyksen virhe ei kumoa jo tallentunutta tositetta; virhe palautetaan
    /// tuloksessa, jotta liitteen voi lähettää myöhemmin uudelleen.
    /// </summary>
    private async Task<ProcountorSaveResult> TryAttachAsync(
        ProcountorSaveResult result,
        byte[] pdfBytes,
        CancellationToken ct)
    {
        // The target is resolved before the try, so a missing id throws ArgumentException to the
        // caller instead of becoming AttachmentError.
        var (referenceType, referenceId, fileName) = GetAttachmentTarget(result);

        try
        {
            await UploadAttachmentAsync(referenceType, referenceId, fileName, pdfBytes, ct).ConfigureAwait(false);
            return result with { AttachmentUploaded = true, AttachmentError = null };
        }
        catch (Exception ex)
        {
            string userMessage = ex is ProcountorApiException api
                ? api.UserMessage
                : ex is OperationCanceledException ? "PDF-liitteen lähetys keskeytettiin." : "PDF-liitteen lähetys epäonnistui odottamattomasti.";

            ProcountorLog.Error($"Liitteen lähetys epäonnistui ({referenceType} {referenceId.ToString(CultureInfo.InvariantCulture)}): {ex.GetType().Name}");

            return result with
            {
                AttachmentUploaded = false,
                AttachmentError = userMessage,
            };
        }
    }

    private static (string ReferenceType, int ReferenceId, string FileName) GetAttachmentTarget(ProcountorSaveResult result)
    {
        // Expense claims attach to the invoice with the file name "kuitti_{invoiceId}.pdf".
        if (result.DocumentKind == ProcountorDocumentKind.ExpenseClaim)
        {
            if (result.InvoiceId is not > 0)
            {
                throw new ArgumentException("Kululaskun tunniste puuttuu, joten liitettä ei voi lähettää.", nameof(result));
            }

            int expenseReferenceId = result.InvoiceId.Value;
            return ("INVOICE", expenseReferenceId, $"kuitti_{expenseReferenceId.ToString(CultureInfo.InvariantCulture)}.pdf");
        }

        if (result.LedgerReceiptId is not > 0)
        {
            throw new ArgumentException("Tositteen tunniste puuttuu, joten liitettä ei voi lähettää.", nameof(result));
        }

        int receiptId = result.LedgerReceiptId.Value;
        int firstLine = result.FirstLineNumber is > 0 ? result.FirstLineNumber.Value : 1;
        var fileName = string.Create(
            CultureInfo.InvariantCulture,
            $"{firstLine:D3}_kuitti_{receiptId}.pdf");

        // A memo linked to an invoice attaches to that invoice, but the file name still uses the
        // memo's receipt id.
        return result.AttachmentInvoiceId is > 0
            ? ("INVOICE", result.AttachmentInvoiceId.Value, fileName)
            : ("LEDGERRECEIPT", receiptId, fileName);
    }

    private async Task UploadAttachmentAsync(
        string referenceType,
        int referenceId,
        string fileName,
        byte[] pdfBytes,
        CancellationToken ct)
    {
        // The metadata names the target document and the file; it is serialized once outside the
        // content factory.
        var meta = new AttachmentMetaDto
        {
            Name = fileName,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
        };

        var metaJson = JsonSerializer.Serialize(meta, JsonOptions);

        await _api.SendAsync(
            HttpMethod.Post,
            "/api/attachments",
            () =>
            {
                // Each call of the factory builds a new multipart form: a JSON "meta" part and a
                // "file" part typed application/pdf. Every form shares the same byte array.
                var form = new MultipartFormDataContent
                {
                    { new StringContent(metaJson, Encoding.UTF8, "application/json"), "meta" },
                };

                var pdfContent = new ByteArrayContent(pdfBytes);
                pdfContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                form.Add(pdfContent, "file", fileName);

                return form;
            },
            OpAttachment,
            ct).ConfigureAwait(false);
    }

    private ProcountorPostingBuilder CreateBuilder()
    {
        // The VAT status configuration is requested for this client's environment key, so statuses
        // from another environment are not used.
        return new ProcountorPostingBuilder(
            () => _options.VatStatusConfigProvider(_environmentKey),
            _options.PostingRulesProvider,
            _options.VatRates,
            _options.DefaultAccount);
    }

    private static StringContent JsonContent(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<byte[]> ReadPdfAsync(Stream pdfStream, CancellationToken ct)
    {
        // A seekable stream is rewound before and after reading, so the caller can pass the same
        // stream again, for example to RetryAttachmentAsync. A non-seekable stream is read from
        // its current position.
        if (pdfStream.CanSeek)
        {
            pdfStream.Position = 0;
        }

        using var ms = new MemoryStream();
        await pdfStream.CopyToAsync(ms, ct).ConfigureAwait(false);

        if (pdfStream.CanSeek)
        {
            pdfStream.Position = 0;
        }

        // An empty read is rejected as a validation error before any document is created or any
        // attachment is sent.
        if (ms.Length == 0)
        {
            throw new ProcountorValidationException("PDF-tiedosto on tyhjä, joten kuittia ei voi tallentaa.");
        }

        return ms.ToArray();
    }
}
