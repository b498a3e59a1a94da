/*
 * Drives ProcountorClient end to end against FakeProcountor for each save mode, then covers
 * caching, retries, error mapping and the voucher gate. Each test registers the Procountor answers
 * it needs, makes one or more client calls, then inspects the recorded requests: their bodies,
 * their authorization header and how often each route was hit. Receipt and Lines are shared with
 * the rules tests. The two lines are 100 at 25.5 % and 20 at 14 %, giving a gross of 125.50 +
 * 22.80 = 148.30. The save-journal test also shows the order of journal calls around a save and a
 * retry.
 */
using System.Net;
using System.Text;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Models;
using WeldeNor.Procountor;
using WeldeNor.Tests.Licensing;

namespace WeldeNor.Tests.Procountor;

public class ProcountorClientTests
{
    private static readonly HttpMethod Get = HttpMethod.Get;
    private static readonly HttpMethod Post = HttpMethod.Post;
    private static readonly HttpMethod Put = HttpMethod.Put;
    /// <summary>
    /// The listing query the memo test routes when looking for an unfinished journal. Only page 0,
    /// with 200 per page, is answered.
    /// </summary>
    private const string Listing = "/api/ledgerreceipts?status=UNFINISHED&size=200&page=0";
    private static readonly byte[] PdfBytes = Encoding.ASCII.GetBytes("%PDF-1.4 kuitti");

    internal static ReceiptData Receipt(SaveMode mode) => new()
    {
        SaveMode = mode,
        VendorName = "Kahvila Oy",
        PurchaseDate = new DateTime(2025, 3, 14),
        PaymentMethod = "DEBIT_CARD",
        VatTreatment = ReceiptVatTreatment.Domestic,
    };

    internal static readonly ReceiptLine[] Lines =
    [
        new() { Amount = 100m, VatPercent = 25.5m, ExpenseTypeName = "7300 Matkakulut", Description = "Junaliput" },
        new() { Amount = 20m, VatPercent = 14m, Description = "Lounas" },
    ];

    private static MemoryStream Pdf() => new(PdfBytes);

    [Fact]
    public async Task Memo_journal_gets_the_rows_after_its_own_and_the_pdf_on_its_invoice()
    {
        // Procountor returns unfinished journal 555 holding one entry numbered 001 plus its
        // reversing row, so the new lines start at 002.
        var api = new FakeProcountor()
            .On(Get, Listing, """{"results":[{"receiptId":555,"name":"P2A 2025-03","type":"JOURNAL"}],"meta":{"resultCount":1,"totalCount":1,"pageSize":200}}""")
            .On(Get, "/api/ledgerreceipts/555", """
                {"id":555,"type":"JOURNAL","status":"UNFINISHED","name":"P2A 2025-03","version":"2025-03-02T10:00:00","invoiceId":901,"receiptDate":"2025-03-01",
                 "transactions":[{"id":11,"transactionType":"ENTRY","account":"7300","accountingValue":10.00,"vatPercent":25.5,"vatStatus":1,"description":"001 Taksi"},
                                 {"id":12,"transactionType":"REVERSING_ENTRY","account":"1750","accountingValue":-12.55,"vatPercent":0,"vatStatus":1,"description":"Taksi"}]}
                """)
            .On(Put, "/api/ledgerreceipts/555", "{}")
            .On(Post, "/api/attachments", """{"id":77}""");

        var result = await api.Client().CreateReceiptAsync(Receipt(SaveMode.Memo), Lines, Pdf());

        // No token route is registered, so the fake's default token answer is used and token-1
        // comes back as the bearer token.
        var token = api.To(Post, "/api/oauth/token").Single().Body;
        Assert.Contains("grant_type=client_credentials", token);
        Assert.Contains("api_key=company-api-key", token);
        var memo = api.To(Put, "/api/ledgerreceipts/555").Single();
        Assert.Equal("Bearer token-1", memo.Authorization);
        // The memo goes back whole: fields the client does not name and the existing rows first.
        Assert.Equal("2025-03-01", memo.Json.GetProperty("receiptDate").GetString());
        Assert.Equal("2025-03-02T10:00:00", memo.Json.GetProperty("version").GetString());
        var rows = memo.Json.GetProperty("transactions").EnumerateArray().ToList();
        // The existing rows 11 and 12 stay first and in order. The existing reversing row is sent
        // back without its vatStatus.
        Assert.Equal([11, 12], rows.Take(2).Select(r => r.GetProperty("id").GetInt32()));
        Assert.False(rows[1].TryGetProperty("vatStatus", out _));
        Assert.Equal(("002 Kahvila Oy: Junaliput", "7300", 1), (rows[2].GetProperty("description").GetString(), rows[2].GetProperty("account").GetString(), rows[2].GetProperty("vatStatus").GetInt32()));
        Assert.Equal(("4000", 14m), (rows[3].GetProperty("account").GetString(), rows[3].GetProperty("vatPercent").GetDecimal()));
        // The new reversing row carries minus the gross of the added lines, 125.50 + 22.80 =
        // 148.30, and the test expects it on account 1750.
        Assert.Equal(("REVERSING_ENTRY", "1750", -148.30m), (rows[4].GetProperty("transactionType").GetString(), rows[4].GetProperty("account").GetString(), rows[4].GetProperty("accountingValue").GetDecimal()));
        var attachment = api.To(Post, "/api/attachments").Single().Body;
        Assert.Contains("\"referenceType\":\"INVOICE\",\"referenceId\":901", attachment);
        // The attachment name joins the first new line number and the ledger receipt id. The
        // attachment is filed on invoice 901, not on the receipt itself.
        Assert.Contains("002_kuitti_555.pdf", attachment);
        Assert.Contains("%PDF-1.4 kuitti", attachment);
        // CreatedNewDocument is false because an existing journal was extended. The gross total
        // covers only the new lines.
        Assert.Equal((ProcountorDocumentKind.Memo, 555, 2, false, true, 148.30m),
            (result.DocumentKind, result.LedgerReceiptId, result.FirstLineNumber, result.CreatedNewDocument, result.AttachmentUploaded, result.GrossTotal));
    }

    [Fact]
    public async Task Ledger_receipt_starts_a_new_memo_without_looking_for_one()
    {
        var api = new FakeProcountor()
            .On(Post, "/api/ledgerreceipts", """{"receiptId":700,"invoiceId":902}""")
            .On(Post, "/api/attachments", "{}");

        // With startNewLedger, the client posts a new journal directly and never reads the
        // listing.
        var result = await api.Client().CreateReceiptAsync(Receipt(SaveMode.LedgerReceipt) with { PaymentMethod = "CASH" }, Lines, Pdf(), startNewLedger: true);

        Assert.DoesNotContain(api.Calls, c => c.Method == Get);
        var memo = api.To(Post, "/api/ledgerreceipts").Single().Json;
        Assert.Equal(("JOURNAL", "UNFINISHED", "P2A 2025-03-14 käteinen", "2025-03-14", 1),
            (memo.GetProperty("type").GetString(), memo.GetProperty("status").GetString(), memo.GetProperty("name").GetString(),
             memo.GetProperty("receiptDate").GetString(), memo.GetProperty("vatStatus").GetInt32()));
        var rows = memo.GetProperty("transactions").EnumerateArray().ToList();
        // Rows are numbered from 001. A line with a description is written as vendor, colon,
        // description, and the reversing row carries the vendor name alone.
        Assert.Equal(["001 Kahvila Oy: Junaliput", "002 Kahvila Oy: Lounas", "Kahvila Oy"], rows.Select(r => r.GetProperty("description").GetString()));
        Assert.Equal("1777", rows[2].GetProperty("account").GetString());
        Assert.Contains("001_kuitti_700.pdf", api.To(Post, "/api/attachments").Single().Body);
        Assert.Equal((700, 902, 1, true), (result.LedgerReceiptId, result.AttachmentInvoiceId, result.FirstLineNumber, result.CreatedNewDocument));
    }

    [Fact]
    public async Task Expense_claim_is_saved_as_an_invoice_its_rows_get_the_expense_accounts_and_the_pdf()
    {
        // Sets the expense-claim recipient, a bank account padded with spaces, and an enabled 7400
        // type whose VAT is non-deductible.
        var rules = PostingRules.CreateDefault();
        rules.DefaultExpensePartnerId = 42;
        rules.DefaultExpenseBankAccount = " FI4950009420028730 ";
        rules.ExpenseTypeAccounts.Add(new ExpenseTypeAccountRule { AccountCode = "7400", Name = "Edustus", IsEnabled = true, VatNonDeductible = true });
        // The invoice post answers with ledger receipt 654. The client reads that receipt back,
        // where Procountor put both rows on 4000, and writes it again with the expense accounts.
        var api = new FakeProcountor()
            .On(Post, "/api/invoices", """{"id":321,"ledgerReceiptId":654}""")
            .On(Get, "/api/ledgerreceipts/654", """
                {"id":654,"type":"BILL_OF_CHARGES","status":"UNFINISHED","invoiceId":321,"version":"v3","transactions":[
                  {"transactionType":"ENTRY","account":"4000","accountingValue":50.00,"vatPercent":25.5,"vatStatus":1,"description":"001 Kahvila Oy: Hotelli"},
                  {"transactionType":"ENTRY","account":"4000","accountingValue":34.20,"vatPercent":0,"vatStatus":1,"description":"002 Kahvila Oy: Illallinen"},
                  {"transactionType":"REVERSING_ENTRY","account":"2870","accountingValue":-96.95,"vatPercent":0,"vatStatus":1}]}
                """)
            .On(Put, "/api/ledgerreceipts/654", "{}")
            .On(Post, "/api/attachments", "{}");
        ReceiptLine[] lines =
        [
            new() { Amount = 50m, VatPercent = 25.5m, ExpenseTypeName = "7300 Matkakulut", Description = "Hotelli" },
            new() { Amount = 30m, VatPercent = 14m, ExpenseTypeName = "7400 Edustus", Description = "Illallinen" },
        ];

        var result = await api.Client(rules).CreateReceiptAsync(Receipt(SaveMode.ExpenseClaim), lines, Pdf());

        var invoice = api.To(Post, "/api/invoices").Single().Json;
        Assert.Equal(("BILL_OF_CHARGES", 42, "FI4950009420028730", "Kahvila Oy"),
            (invoice.GetProperty("type").GetString(), invoice.GetProperty("partnerId").GetInt32(),
             invoice.GetProperty("paymentInfo").GetProperty("bankAccount").GetProperty("accountNumber").GetString(),
             invoice.GetProperty("counterParty").GetProperty("counterPartyAddress").GetProperty("name").GetString()));
        // Non-deductible VAT is booked into the price at 0 %.
        var row = invoice.GetProperty("invoiceRows")[1];
        // 30 at 14 % with non-deductible VAT becomes a unit price of 30 × 1.14 = 34.20 at 0 %.
        Assert.Equal((34.20m, 0m), (row.GetProperty("unitPrice").GetDecimal(), row.GetProperty("vatPercent").GetDecimal()));
        var rows = api.To(Put, "/api/ledgerreceipts/654").Single().Json.GetProperty("transactions").EnumerateArray().ToList();
        // Accounts 7300 and 7400 come from the expense type names and replace 4000. The reversing
        // row keeps 2870 and loses its vatStatus.
        Assert.Equal(["7300", "7400", "2870"], rows.Select(r => r.GetProperty("account").GetString()));
        Assert.False(rows[2].TryGetProperty("vatStatus", out _));
        var attachment = api.To(Post, "/api/attachments").Single().Body;
        Assert.Contains("\"referenceType\":\"INVOICE\",\"referenceId\":321", attachment);
        Assert.Contains("kuitti_321.pdf", attachment);
        // The gross total is 62.75 + 34.20 = 96.95, the same as the reversing row Procountor
        // returned.
        Assert.Equal((ProcountorDocumentKind.ExpenseClaim, 321, 654, 96.95m, null), (result.DocumentKind, result.InvoiceId, result.LedgerReceiptId, result.GrossTotal, result.AccountingWarning));
    }

    [Fact]
    public async Task Save_journal_keeps_the_failed_attachment_until_it_is_sent_again()
    {
        // n counts earlier attachment posts, so the first post gets a 502 and any later one gets a
        // 200.
        var api = new FakeProcountor()
            .On(Post, "/api/ledgerreceipts", """{"receiptId":700,"invoiceId":902}""")
            .On(Post, "/api/attachments", n => FakeProcountor.Reply(n == 0 ? HttpStatusCode.BadGateway : HttpStatusCode.OK, "{}"));
        var client = api.Client();
        var journal = new ProcountorSaveJournal(Path.Combine(TestFolder.Create(), ProcountorSaveJournal.FileName));
        var receipt = Receipt(SaveMode.LedgerReceipt);
        var pdfPath = Path.Combine(TestFolder.Create(), "kuitti.pdf");
        File.WriteAllBytes(pdfPath, PdfBytes);
        var sha = ProcountorSaveJournal.ComputeFileSha256(pdfPath);

        // The attempt is opened before sending and closed by Record with the same id. Both calls
        // key on the PDF's SHA-256 and the client's EnvironmentKey.
        var attempt = journal.BeginSaveAttempt(sha, receipt, 148.30m, client.EnvironmentKey, [], pdfPath);
        using var pdf = File.OpenRead(pdfPath);
        var result = await client.CreateReceiptAsync(receipt, Lines, pdf, startNewLedger: true);
        journal.Record(sha, receipt, result.GrossTotal, result, pdfPath, attemptId: attempt.Id);

        Assert.False(result.AttachmentUploaded);
        // A failed upload does not fail the save. The result keeps the receipt ids and carries an
        // error text.
        Assert.StartsWith("PDF-liitteen lähetys epäonnistui", result.AttachmentError);
        var pending = Assert.Single(journal.GetPendingAttachments(client.EnvironmentKey));
        Assert.Equal((attempt.Id, 700, 902, pdfPath), (pending.Id, pending.LedgerReceiptId, pending.AttachmentInvoiceId, pending.PdfPath));
        // The same PDF is not saved twice unless the earlier save is acknowledged.
        Assert.Throws<IOException>(() => journal.BeginSaveAttempt(sha, receipt, 148.30m, client.EnvironmentKey, [], pdfPath));

        // ToSaveResult rebuilds, from the pending entry, the ids the retry needs.
        // MarkAttachmentUploaded must follow before the entry leaves the pending list.
        await client.RetryAttachmentAsync(pending.ToSaveResult(), pdf);
        journal.MarkAttachmentUploaded(pending.Id);

        Assert.Empty(journal.GetPendingAttachments(client.EnvironmentKey));
        Assert.Equal(2, api.To(Post, "/api/attachments").Count);
        // The finished entry is still found as a duplicate by its PDF hash.
        Assert.Equal(pending.Id, Assert.Single(journal.FindDuplicates(sha, null, null, 0m)).Id);
    }

    [Fact]
    public async Task Open_fiscal_periods_are_read_and_kept_for_a_while()
    {
        var api = new FakeProcountor().On(Get, "/api/fiscalyears", """
            {"fiscalYears":[{"id":1,"startDate":"2024-01-01","endDate":"2024-12-31","status":"CLOSED"},
                            {"id":2,"startDate":"2025-01-01","endDate":"2025-12-31","status":"OPEN"}]}
            """);
        var client = api.Client();

        var periods = await client.GetFiscalPeriodsAsync();
        // The second call is served from the cache: the same object comes back and Procountor sees
        // only one request.
        var again = await client.GetFiscalPeriodsAsync();

        // Only the OPEN year becomes a period; the CLOSED year is dropped.
        Assert.Equal([new ProcountorFiscalPeriod(new DateTime(2025, 1, 1), new DateTime(2025, 12, 31))], periods.OpenPeriods);
        Assert.Same(periods, again);
        Assert.Single(api.To(Get, "/api/fiscalyears"));
    }

    [Fact]
    public async Task Exchange_rate_is_read_for_the_day_as_procountor_gives_it()
    {
        var api = new FakeProcountor().On(Get,
            "/api/currencies/exchangerate?baseCurrency=EUR&currency=USD&day=2025-03-14&rateType=ACCOUNT_CURRENCY_AVERAGE_RATE",
            """{"baseCurrency":"EUR","currency":"USD","day":"2025-03-13","rate":1.0876}""");

        // " usd " is trimmed and upper-cased, and only the date part of the timestamp goes into
        // the query.
        var rate = await api.Client().GetExchangeRateAsync(" usd ", new DateTime(2025, 3, 14, 15, 30, 0));

        // The result takes the day Procountor returned, 13 March, not the requested 14th.
        Assert.Equal(new ProcountorExchangeRate("USD", new DateTime(2025, 3, 13), 1.0876m), rate);
    }

    [Fact]
    public async Task Rejected_token_is_renewed_once_and_a_busy_read_is_repeated()
    {
        // n counts earlier fiscal-year reads, so the answers come as 401, then 503, then success.
        var api = new FakeProcountor().On(Get, "/api/fiscalyears", n => n switch
        {
            0 => FakeProcountor.Reply(HttpStatusCode.Unauthorized, """{"error":"invalid_token"}"""),
            1 => FakeProcountor.Reply(HttpStatusCode.ServiceUnavailable, "{}"),
            _ => FakeProcountor.Reply(HttpStatusCode.OK, """{"fiscalYears":[]}"""),
        });

        var periods = await api.Client().GetFiscalPeriodsAsync();

        Assert.Empty(periods.OpenPeriods);
        // The 401 makes the client fetch a second token and repeat the read. The 503 costs one
        // more read but no new token.
        Assert.Equal(2, api.To(Post, "/api/oauth/token").Count);
        Assert.Equal(3, api.To(Get, "/api/fiscalyears").Count);
    }

    [Fact]
    public async Task Save_answered_with_a_server_error_is_not_sent_again_and_its_outcome_is_unknown()
    {
        var api = new FakeProcountor().On(Post, "/api/ledgerreceipts", "{}", HttpStatusCode.InternalServerError);

        var error = await Assert.ThrowsAsync<ProcountorApiException>(
            () => api.Client().CreateReceiptAsync(Receipt(SaveMode.LedgerReceipt), Lines, Pdf(), startNewLedger: true));

        // A 500 on a POST may still have saved data, so the error is marked outcome unknown. The
        // post is not repeated and no attachment is attempted.
        Assert.True(error.OutcomeUnknown);
        Assert.StartsWith("Tositteen tallennus epäonnistui: Procountor-palvelussa oli häiriö.", error.UserMessage);
        Assert.Single(api.To(Post, "/api/ledgerreceipts"));
        Assert.Empty(api.To(Post, "/api/attachments"));
    }

    [Fact]
    public async Task Receipt_is_not_sent_to_procountor_when_the_licence_check_refuses_its_voucher()
    {
        var api = new FakeProcountor();
        // An active Free-tier licence, whose voucher service then refuses with 401
        // license_required.
        var status = new LicenseStatus(LicenseState.Active, LicenseTier.Free, LicenseTier.Free, false, null, null,
            new VoucherQuota("2026-01", 2, 0, 10, 10), [], true, DateTimeOffset.UtcNow, false, TestData.Device, "");
        var vouchers = new VoucherClient(ServiceStub.Json(HttpStatusCode.Unauthorized, """{"error":"license_required"}""").Client(),
            TestData.Device, () => status, () => "", () => "", TestData.TempFile("offline-vouchers.json"), ServiceStub.BaseUri);
        var client = new VoucherGatedProcountorClient(api.Client(), vouchers);

        await Assert.ThrowsAsync<VoucherLicenseException>(() => client.CreateReceiptAsync(Receipt(SaveMode.Memo), Lines, Pdf()));

        // The gate stops the save before the Procountor client runs, so not even a token is
        // requested.
        Assert.Empty(api.Calls);
    }
}
