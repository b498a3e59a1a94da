/*
 * Checks the rules ProcountorClient and its helpers apply before and during posting, mostly
 * without sending anything. This covers how rows get their VAT status, rate, account and
 * numbering, and which receipts are refused. It also covers how Procountor's VAT statuses are
 * classified and chosen, and how error answers become Finnish messages and codes. Statuses is the
 * default VAT status config, and every status number asserted comes from it. German is the shared
 * memo receipt from a German vendor, paid by credit card.
 */
using System.Net;
using WeldeNor.Core;
using WeldeNor.Models;
using WeldeNor.Procountor;

namespace WeldeNor.Tests.Procountor;

public class ProcountorRulesTests
{
    private static readonly ProcountorVatStatusConfig Statuses = ProcountorVatStatusConfigProvider.CreateDefaultConfig();

    private static readonly ReceiptData German = ProcountorClientTests.Receipt(SaveMode.Memo) with
    {
        VendorName = "Vendor GmbH",
        VendorCountry = "DE",
        PaymentMethod = "CREDIT_CARD",
    };

    [Theory]
    [InlineData(ReceiptVatTreatment.Domestic, 25.5, 1, 25.5, 125.50)]
    [InlineData(ReceiptVatTreatment.Auto, 0, 6, 0, 100.00)]
    // A zero line on reverse charge takes the general rate of the purchase date; the VAT is not paid.
    [InlineData(ReceiptVatTreatment.EuReverseCharge, 0, 107, 0, 100.00)]
    [InlineData(ReceiptVatTreatment.ForeignNonDeductible, 0, 10, 0, 100.00)]
    [InlineData(ReceiptVatTreatment.OutsideEu, 0, 3, 0, 100.00)]
    public void Memo_row_gets_the_status_and_rate_of_the_receipts_vat_treatment(
        ReceiptVatTreatment treatment, decimal linePercent, int status, decimal percent, decimal gross)
    {
        // BuildTransactionsForReceipt only builds rows. The fake is needed to construct the client
        // but receives no requests.
        var rows = new FakeProcountor().Client().BuildTransactionsForReceipt(
            German with { VatTreatment = treatment }, [new ReceiptLine { Amount = 100m, VatPercent = linePercent }]);

        Assert.Equal((status, percent), (rows[0].VatStatus, rows[0].VatPercent));
        // The reversing row balances the gross: 100 at 25.5 % gives −125.50, and at 0 % it gives
        // −100. It goes to 1777 without a VAT status.
        Assert.Equal(("REVERSING_ENTRY", "1777", -gross, null), (rows[1].TransactionType, rows[1].Account, rows[1].AccountingValue, rows[1].VatStatus));
    }

    [Fact]
    public void Memo_rows_continue_the_numbering_and_mark_non_deductible_vat()
    {
        var rules = PostingRules.CreateDefault();
        rules.ExpenseTypeAccounts.Add(new ExpenseTypeAccountRule { AccountCode = "7400", Name = "Edustus", IsEnabled = true, VatNonDeductible = true });
        // startLineNumber 8 makes the first row 008 and the next one 009.
        var rows = new FakeProcountor().Client(rules).BuildTransactionsForReceipt(
            ProcountorClientTests.Receipt(SaveMode.Memo),
            [new ReceiptLine { Amount = 40m, VatPercent = 25.5m, ExpenseTypeName = "Edustus 7400" }, ProcountorClientTests.Lines[0]],
            startLineNumber: 8);

        // "Edustus 7400" matches the 7400 rule even with the name before the code. With no line
        // description the text is just the vendor, and the deduction percent is 0.
        Assert.Equal(("008 Kahvila Oy", "7400", 0m), (rows[0].Description, rows[0].Account, rows[0].VatDeductionPercent));
        Assert.Equal(("009 Kahvila Oy: Junaliput", null), (rows[1].Description, rows[1].VatDeductionPercent));
        // 40 × 1.255 = 50.20, plus 100 × 1.255 = 125.50, gives −175.70.
        Assert.Equal(-175.70m, rows[2].AccountingValue);
    }

    /// <summary>
    /// Each case changes one thing on German, and its message must begin the error text. For
    /// example, " card " is refused as a payment method, 24 % is refused for a purchase on
    /// 14.3.2025, and an expense claim is refused while the default partner is unset.
    /// </summary>
    public static TheoryData<ReceiptData, decimal, string> Refused => new()
    {
        { German with { Currency = "usd" }, 25.5m, "Kuitti on valuutassa USD." },
        { German with { VatTreatment = ReceiptVatTreatment.Domestic }, 24m, "ALV-kanta 24 % ei ole voimassa ostopäivänä 14.3.2025. Sallitut: 0 %, 10 %, 14 %, 25,5 %." },
        { German with { PaymentMethod = " card " }, 25.5m, "Valitse maksutavaksi yrityksen debitkortti tai luottokortti." },
        { German with { VatTreatment = ReceiptVatTreatment.OutsideEu }, 24m, "EU:n ulkopuolinen ostos kirjataan ilman Suomen ALV:tä (ALV 0 %)." },
        { German with { OverridePeriodYear = 2025 }, 25.5m, "Valittu kausi ei kelpaa." },
        { German with { SaveMode = SaveMode.ExpenseClaim, VatTreatment = ReceiptVatTreatment.EuReverseCharge }, 0m, "Käännetyn verovelvollisuuden ostoa ei voi tallentaa kululaskuna" },
        { German with { SaveMode = SaveMode.ExpenseClaim }, 0m, "Valitse kululaskun saaja (työntekijä) asetuksista" },
        { German with { VatTreatment = ReceiptVatTreatment.InternationalServiceReverseCharge }, 0m, "Procountorista puuttuu kansainvälisen palvelukaupan Käännetty verovelvollisuus 25,5% -status." },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task Receipt_that_cannot_be_posted_is_refused_before_anything_is_sent(ReceiptData receipt, decimal linePercent, string message)
    {
        var api = new FakeProcountor();

        var error = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => api.Client().CreateReceiptAsync(
            receipt, [new ReceiptLine { Amount = 10m, VatPercent = linePercent }], new MemoryStream([1])));

        // Both exception kinds pass ThrowsAnyAsync, so both derive from InvalidOperationException.
        // An empty Calls list shows that no token was requested either.
        Assert.True(error is ProcountorValidationException or ProcountorConfigurationException);
        Assert.StartsWith(message, error.Message);
        Assert.Empty(api.Calls);
    }

    [Theory]
    [InlineData("Domestic", "Kotimaa", "Domestic")]
    [InlineData("EU 25,5% (service)", "EU 25,5 % (palvelu)", "EuServices")]
    [InlineData("Import 24 %", "Tuonti 24 %", "ImportGeneric")]
    [InlineData("Outside of the EU", null, "OutsideEu")]
    [InlineData("EU, non-community purchase", null, "EuNonCommunity")]
    [InlineData("Reverse charge, services from outside the EU 25,5 %", null, "InternationalServicesReverseCharge")]
    [InlineData("Käännetty verovelvollisuus, rakennuspalvelut", null, "Unknown")]
    [InlineData("Europalet rental", null, "Unknown")]
    public void Status_kind_is_read_from_its_name_and_description(string name, string? description, string kind)
    {
        // "Europalet rental" starts with "Eu" but must stay Unknown, as must reverse charge for
        // construction services.
        Assert.Equal(Enum.Parse<VatStatusKind>(kind),
            ProcountorVatStatusResolver.Classify(new ProcountorVatStatusItem { Name = name, Description = description }));
    }

    [Theory]
    [InlineData("fi", 14, 1)]
    [InlineData("DE", 0, 6)]
    [InlineData("DE", 25.5, 1)]
    [InlineData("US", 0, 3)]
    [InlineData("CN", 24, 103)]
    public void Automatic_status_follows_the_vendor_country_and_the_rate(string? country, decimal percent, int status)
    {
        // Country matching ignores case. The status depends on country and rate together, so DE at
        // 25.5 % gets status 1, the same as a domestic row.
        Assert.Equal(status, ProcountorVatStatusResolver.ResolveAuto(Statuses, country, percent));
    }

    [Theory]
    [InlineData(25.5, ReceiptPurchaseType.Goods, 104)]
    [InlineData(25.5, ReceiptPurchaseType.Services, 107)]
    [InlineData(14, ReceiptPurchaseType.Services, 0)]
    public void Eu_reverse_charge_status_must_name_the_rate(decimal rate, ReceiptPurchaseType purchase, int status)
    {
        // A status of 0 in the data marks a rate that no configured status names, which must throw
        // a configuration error.
        if (status == 0)
        {
            Assert.Throws<ProcountorConfigurationException>(() => ProcountorVatStatusResolver.ResolveEuReverseCharge(Statuses, rate, purchase));
            return;
        }

        Assert.Equal(status, ProcountorVatStatusResolver.ResolveEuReverseCharge(Statuses, rate, purchase));
    }

    [Fact]
    public void Statuses_not_yet_fetched_refuse_every_resolution()
    {
        // An empty config stands for statuses that have not yet been fetched.
        var empty = new ProcountorVatStatusConfig();

        Assert.Throws<ProcountorConfigurationException>(() => ProcountorVatStatusResolver.ResolveAuto(empty, "FI", 25.5m));
        Assert.Throws<ProcountorConfigurationException>(() => ProcountorVatStatusResolver.ResolveOutsideEu(empty));
    }

    [Theory]
    [InlineData("POST", 401, "", "Procountor ei hyväksynyt kirjautumista.")]
    [InlineData("POST", 400, """{"error":"invalid_grant","error_description":"bad key"}""", "Procountor ei hyväksynyt kirjautumista.")]
    [InlineData("PUT", 400, """{"errors":[{"code":"PERIOD_CLOSED","message":"x"}]}""", "Kirjanpitokausi on lukittu")]
    [InlineData("PUT", 409, "", "Tositetta on muokattu Procountorissa samaan aikaan.")]
    [InlineData("POST", 400, """{"errors":[{"field":"transactions[0].vatStatus","message":"invalid"}]}""", "Procountor ei hyväksynyt ALV-tietoja")]
    [InlineData("POST", 400, """{"errors":[{"field":"paymentInfo.bankAccount.accountNumber","message":"x"}]}""", "Kululaskun pankkitili (IBAN) ei kelpaa.")]
    [InlineData("POST", 400, """{"errors":[{"field":"invoiceRows[].account","message":"x"}]}""", "Procountor ei tunnista kirjanpitotiliä.")]
    [InlineData("POST", 422, """[{"message":"Something odd","field":"name"}]""", "Procountor hylkäsi pyynnön. Procountorin ilmoitus: Something odd (kenttä name).")]
    [InlineData("POST", 418, "not json", "Procountor hylkäsi pyynnön (virhekoodi 418).")]
    [InlineData("POST", 502, "", "Procountor-palvelussa oli häiriö. Tarkista Procountorista, tallentuiko tieto")]
    [InlineData("GET", 502, "", "Procountor-palvelussa on tilapäinen häiriö.")]
    [InlineData("GET", 404, "", "Tietoa ei löytynyt Procountorista.")]
    public void Procountor_error_becomes_a_finnish_message_naming_the_operation(string method, int status, string body, string reason)
    {
        // The user message starts with the operation name passed here.
        var error = ProcountorErrorParser.CreateException("Tositteen tallennus", new HttpMethod(method), (HttpStatusCode)status, body);

        Assert.StartsWith("Tositteen tallennus epäonnistui: " + reason, error.UserMessage);
        // Outcome is unknown only when a non-GET request gets a status of 500 or above. A GET with
        // 502 is just a temporary fault.
        Assert.Equal(method != "GET" && status >= 500, error.OutcomeUnknown);
        Assert.Equal(body, error.RawBody);
    }

    [Theory]
    [InlineData("""{"errors":[{"code":"X_1","message":"VAT_STATUS bad"}]}""", "X_1")]
    [InlineData("""{"errors":[{"message":"Field VATSTATUS_INVALID and ACCOUNT_MISSING"},{"message":"INVALID"}]}""", "VATSTATUS_INVALID,ACCOUNT_MISSING,INVALID")]
    [InlineData("""{"code":"LOCKED_PERIOD","message":"x"}""", "LOCKED_PERIOD")]
    [InlineData("not json", "")]
    public void Error_codes_come_from_the_code_field_or_from_upper_snake_words(string body, string codes)
    {
        // A code field wins over words in the message. Without one, upper-case words are collected
        // from every message in order. Text that is not JSON yields no codes.
        Assert.Equal(codes, string.Join(",", ProcountorErrorParser.ExtractCodes(ProcountorErrorParser.Parse(body))));
    }

    [Theory]
    [InlineData(409, "", false, true)]
    [InlineData(400, """{"errors":[{"code":"VERSION_MISMATCH"}]}""", false, true)]
    [InlineData(400, """{"errors":[{"code":"INVERSION"}]}""", false, false)]
    [InlineData(409, """{"errors":[{"message":"Period is closed"}]}""", false, false)]
    [InlineData(409, "", true, false)]
    [InlineData(403, """{"errors":[{"code":"VERSION_MISMATCH"}]}""", false, false)]
    public void Only_a_known_version_conflict_sends_the_memo_again(int status, string body, bool outcomeUnknown, bool conflict)
    {
        var error = ProcountorErrorParser.CreateException("Tositteen tallennus", HttpMethod.Put, (HttpStatusCode)status, body);

        // Only a 409 with no body, or a 400 with the VERSION_MISMATCH code, counts as a conflict.
        // INVERSION, which merely contains the word, does not count, and neither does a 403
        // carrying the code.
        Assert.Equal(conflict, ProcountorClient.IsVersionConflict(outcomeUnknown
            ? new ProcountorApiException(error.UserMessage, error.StatusCode, outcomeUnknown: true)
            : error));
    }
}
