using System.Net;
using System.Text;
using WeldeNor.Core;
using WeldeNor.Core.CompanySettings;
using WeldeNor.Tests.Licensing;
using WeldeNor.Tests.Settings;

namespace WeldeNor.Tests.CompanySettings;

/// <summary>
/// Tests in the same collection do not run in parallel, so they never write user settings at the
/// same time.
/// </summary>
[Collection(UserSettingsCollection.Name)]
public class CompanySettingsTests
{
    /// <summary>
    /// An empty key set, passed as the first set argument of Apply.
    /// </summary>
    private static readonly HashSet<string> None = [];

    /// <summary>
    /// Every call sets the save mode to ExpenseClaim, so the other three values are the only
    /// differences between sender and receiver.
    /// </summary>
    private static PostingRulesConfig Rules(string suggested, bool representationEnabled, string creditCardAccount)
    {
        var rules = PostingRules.CreateDefault();
        rules.PaymentMethods.Single(p => p.PaymentMethod == "CREDIT_CARD").LiabilityAccount = creditCardAccount;
        rules.ExpenseTypeAccounts.Add(new ExpenseTypeAccountRule { AccountCode = "6300", Name = "Edustus", IsEnabled = representationEnabled });
        rules.AlwaysSuggestedExpenseAccount = suggested;
        rules.DefaultSaveMode = "ExpenseClaim";
        return rules;
    }

    [Fact]
    public void ExportedPackageIsImportedAndMergedIntoTheReceiversRules()
    {
        using var folder = new UserSettingsDirectory();
        var created = new DateTimeOffset(2026, 5, 24, 9, 0, 0, TimeSpan.Zero);
        // The issuer is padded with spaces to check that it is stored trimmed.
        var exported = CompanySettingsPackage.FromRules(Rules("6300", true, "1778"), " Tilitoimisto Oy ", "Esimerkki Oy", created);
        var bytes = exported.ToJsonBytes();
        var package = CompanySettingsPackage.Parse(bytes, out var error);
        Assert.Null(error);
        Assert.Equal("Tilitoimisto Oy", package!.Issuer);
        Assert.Equal(created, package.Created);
        // The id is 64 lowercase hexadecimal characters.
        Assert.Matches("^[0-9a-f]{64}$", CompanySettingsPackage.IdOf(bytes));

        // The receiver has changed the credit card account itself; the rest is untouched.
        var receiver = Rules("", false, "1779");
        // With no save mode of its own, the receiver takes ExpenseClaim from the package without
        // being asked.
        receiver.DefaultSaveMode = null;
        PostingRules.Save(receiver, "Esimerkki Oy");
        var config = PostingRules.Load("Esimerkki Oy");

        var plan = CompanySettingsMerger.Plan(config, package);
        // Only the card account, which the receiver holds with a different value, needs
        // confirmation. The suggested account and the 6300 enablement are applied automatically.
        Assert.Equal(["payment:CREDIT_CARD"], plan.Confirmations.Select(c => c.Key));
        Assert.Contains(plan.Automatic, c => c.Key == "suggested");
        Assert.Contains(plan.Automatic, c => c.Description == "Kulutyyppi 6300 Edustus: ei käytössä → käytössä");

        var result = CompanySettingsMerger.Apply(config, package, CompanySettingsPackage.IdOf(bytes), CompanySettingsMerger.SourceFile,
            None, new HashSet<string> { "payment:CREDIT_CARD" }, created);
        // The one key passed in the second set is counted as declined and none is pending, so the
        // receiver keeps 1779.
        Assert.Equal((1, 0), (result.Declined, result.Pending));
        PostingRules.Save(config, "Esimerkki Oy");

        var saved = PostingRules.Load("Esimerkki Oy");
        Assert.Equal("6300", saved.AlwaysSuggestedExpenseAccount);
        Assert.Equal("ExpenseClaim", saved.DefaultSaveMode);
        Assert.Equal("1779", saved.PaymentMethods.Single(p => p.PaymentMethod == "CREDIT_CARD").LiabilityAccount);
        Assert.Equal("Tilitoimisto Oy", saved.AppliedCompanySettings!.Issuer);
        // The declined value is not asked again.
        var again = CompanySettingsMerger.Plan(saved, package);
        // A new plan on the saved rules has no changes left and counts the earlier refusal
        // instead.
        Assert.Empty(again.Changes);
        Assert.Equal(1, again.PreviouslyDeclined);
    }

    [Fact]
    public async Task FetchStopsAtTheLicenceCheckWithoutAValidKey()
    {
        var service = ServiceStub.Json(HttpStatusCode.OK, "{}");
        // A unique path per run, so a file from another run cannot affect the check below.
        var cache = Path.Combine(Path.GetTempPath(), $"weldenor-cs-{Guid.NewGuid():N}.json");
        var client = new CompanySettingsClient(service.Client(), new Uri(ServiceStub.BaseUri, "api/weldenor/company-settings"),
            cache, "", "device-1");

        // The fetch stops at the licence check, so neither an HTTP call nor a cache write happens,
        // even with refresh.
        var result = await client.GetAsync("P2-EI-AVAIN", refresh: true);

        Assert.Equal(CompanySettingsFetchStatus.NoPackage, result.Status);
        Assert.Equal("lisenssiavain puuttuu", result.Problem);
        Assert.Empty(service.Calls);
        Assert.False(File.Exists(cache));
    }

    [Fact]
    public void AnswerMustEchoTheRequestAndCarryAValidSignature()
    {
        const string package = "{\"format\":\"WeldeNor-company-settings\",\"version\":1}";
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            product = "WeldeNor", device = "device-1", nonce = "0123456789abcdef0123456789abcdef",
            @checked = "2026-05-24T09:00:00Z", package, signature = Convert.ToBase64String(new byte[64])
        });

        // ParseAnswer gives null when the nonce or the device differs from the request, as the
        // next two lines check.
        var answer = CompanySettingsClient.ParseAnswer(json, "device-1", "0123456789abcdef0123456789abcdef");
        // PackageSha256 equals the id of the package string's UTF-8 bytes.
        Assert.Equal(CompanySettingsPackage.IdOf(Encoding.UTF8.GetBytes(package)), answer!.PackageSha256);
        Assert.Null(CompanySettingsClient.ParseAnswer(json, "device-1", "ffffffffffffffffffffffffffffffff"));
        Assert.Null(CompanySettingsClient.ParseAnswer(json, "device-2", "0123456789abcdef0123456789abcdef"));

        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        // The key created here never signed this answer, so Verify is false. A null signature also
        // gives false rather than an exception.
        Assert.False(CompanySettingsClient.Verify(answer, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(CompanySettingsClient.Verify(answer with { Signature = null! }, key.ExportSubjectPublicKeyInfoPem()));
    }

    /// <summary>
    /// Each case gives only part of the message, and Contains is used, so the surrounding wording
    /// may change.
    /// </summary>
    [Theory]
    [InlineData("not json", "Tiedosto ei ole WeldeNorin asetuspaketti.")]
    [InlineData("""{"format":"WeldeNor-company-settings","version":2}""", "Asetuspaketti on tehty uudemmalla")]
    [InlineData("""{"format":"WeldeNor-company-settings","version":1,"paymentAccounts":{"CARD":"1777"}}""", "maksutavan CARD")]
    [InlineData("""{"format":"WeldeNor-company-settings","version":1,"expenseTypes":[{"accountCode":"6300"},{"accountCode":" 6300"}]}""", "Kulutyyppi 6300 on asetuspaketissa kahdesti.")]
    [InlineData("""{"format":"WeldeNor-company-settings","version":1,"defaultSaveMode":"Invoice"}""", "tallennustapa Invoice")]
    public void PackageThatCannotBeMergedIsRefusedWithAReason(string json, string reason)
    {
        // The duplicate case differs only by a leading space, so codes are trimmed before they are
        // compared.
        Assert.Null(CompanySettingsPackage.Parse(Encoding.UTF8.GetBytes(json), out var error));
        Assert.Contains(reason, error);
    }

    [Fact]
    public void PaymentMethodsAreReadInCanonicalForm()
    {
        // Keys are trimmed and upper-cased, and values are trimmed, so " debit_card " becomes
        // DEBIT_CARD and " 1751 " becomes 1751.
        var json = """{"format":"WeldeNor-company-settings","version":1,"paymentAccounts":{" debit_card ":" 1751 "}}""";
        var package = CompanySettingsPackage.Parse(Encoding.UTF8.GetBytes(json), out _);
        Assert.Equal("1751", package!.PaymentAccounts["DEBIT_CARD"]);
    }
}
