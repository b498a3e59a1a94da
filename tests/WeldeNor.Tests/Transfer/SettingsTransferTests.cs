/*
 * Exercises the settings transfer end to end and at its edges. A SettingsBundle built from the
 * current settings is sealed with keys derived from a generated code and password and sent through
 * TransferClient. On a second settings folder it is redeemed, opened, previewed and applied. Other
 * tests map service status codes and error bodies to outcome enums, cover an unreachable service
 * and an oversized payload, refuse a Procountor address off the allowed host, and check that a
 * colleague bundle drops personal details. The tests share the user settings collection because
 * several of them swap the process-wide settings folder.
 */
using System.Net;
using WeldeNor.Core;
using WeldeNor.Core.Transfer;
using WeldeNor.Tests.Licensing;
using WeldeNor.Tests.Settings;

namespace WeldeNor.Tests.Transfer;

[Collection(UserSettingsCollection.Name)]
public class SettingsTransferTests
{
    /// <summary>
    /// The fake and the stub dispatch on the request path, so this host never has to resolve.
    /// </summary>
    private static readonly Uri Service = new("https://transfer.test/");
    /// <summary>
    /// Read once for the class, so every test passes the same instant to Build, Apply and
    /// PendingTransfer.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// All five sections are switched on. The colleague test shows that the mode can still drop
    /// personal data.
    /// </summary>
    private static readonly TransferContents Everything = new(license: true, procountor: true, ai: true, rules: true, personal: true);

    /// <summary>
    /// Each call builds a new client over the given handler. All transfer state lives in the
    /// handler, so clients can be discarded between steps.
    /// </summary>
    private static TransferClient Client(HttpMessageHandler handler) => new(new HttpClient(handler), Service, "device-1", "2026.10.17");

    /// <summary>
    /// Generates a fresh code, derives keys from it and the password, seals the bundle's JSON bytes
    /// and posts them. The code and the Lookup are returned because the keys are disposed on
    /// return, and callers need them later to redeem or cancel.
    /// </summary>
    private static async Task<(string Code, TransferCreateResult Result, string Lookup)> CreateAsync(
        FakeTransferService service, SettingsBundle bundle, string password, string? swapKey = null)
    {
        var code = TransferCode.Generate();
        using var keys = TransferCrypto.DeriveKeys(code, password);
        var result = await Client(service).CreateAsync(keys, TransferCrypto.Seal(bundle.ToJsonBytes(), keys), swapKey);
        return (code, result, keys.Lookup);
    }

    [Fact]
    public async Task CodeCreatedOnOneMachineIsRedeemedAndAppliedOnAnother()
    {
        var service = new FakeTransferService();
        string code;
        // This folder acts as the sending machine. It is deleted before the second block, so
        // anything found afterwards must have come through the transfer.
        using (new UserSettingsDirectory())
        {
            AppSettings.SetProcountorCompanyName("Esimerkki Oy");
            var rules = PostingRules.CreateDefault();
            rules.DefaultExpenseBankAccount = "FI2112345600000785";
            rules.ExpenseTypeAccounts.Add(new ExpenseTypeAccountRule { AccountCode = "6300", Name = "Edustus", IsEnabled = true });
            PostingRules.Save(rules, "Esimerkki Oy");
            SavedCards.Save(new SavedCardsConfig { Cards = [new SavedCardEntry { Last4Digits = "1234", PaymentMethod = "CREDIT_CARD" }] });

            var bundle = SettingsBundle.Build(SettingsTransfer.ReadCurrent("production"), TransferMode.OwnDevice, Everything, Now);
            var created = await CreateAsync(service, bundle, "kesä salasana");
            code = created.Code;
            Assert.Equal(TransferCreateOutcome.Created, created.Result.Outcome);
            // Records the transfer the way a sender would, with its cancel token, expiry and mode.
            // Assert.Single then checks that exactly one pending entry exists and that it has the
            // same lookup.
            PendingTransferStore.Default.Add(new PendingTransfer(created.Lookup, created.Result.CancelToken!, Now,
                created.Result.ExpiresAt!.Value, TransferMode.OwnDevice, created.Result.DeviceSwap));
            Assert.Equal(created.Lookup, Assert.Single(PendingTransferStore.Default.Load()).Lookup);
        }
        // The code and password only leave the machine as derived keys.
        Assert.DoesNotContain(service.Requests, r => r.Body.ToJsonString().Contains(code[4..9]) || r.Body.ToJsonString().Contains("salasana"));

        // A fresh folder acts as the receiving machine and starts with no settings.
        using (new UserSettingsDirectory())
        {
            // Typed in lower case without hyphens, the password with stray spaces: same keys.
            using var keys = TransferCrypto.DeriveKeys(code.ToLowerInvariant().Replace('-', ' '), "  kesä salasana ");
            var redeemed = await Client(service).RedeemAsync(keys);
            Assert.True(redeemed.IsSuccess);
            // ForImport runs before Preview and Apply. The import tests show that it is where a
            // refused Procountor section is dropped.
            var bundle = SettingsBundle.FromJsonBytes(TransferCrypto.Open(redeemed.Payload!, keys)).ForImport();

            var preview = SettingsTransfer.Preview(bundle, null, null);
            Assert.Contains("Tunnetut kortit: 1", preview.Lines);
            // The saved account appears masked, with only its last two digits, 85, left readable.
            Assert.Contains(preview.Lines, l => l.StartsWith("Kululaskut: tili FI** •••• •••• •••• 85 (Esimerkki Oy)"));

            // Apply returns the applied section names, any errors and a backup folder. The
            // settings.json check shows that the backup is written into that folder.
            var report = SettingsTransfer.Apply(bundle, Now);
            // Only posting rules and a card were set up on the sender, and only those two sections
            // are expected as applied.
            Assert.Equal(["Tiliöintiasetukset", "Tunnetut kortit"], report.Applied);
            Assert.Empty(report.Errors);
            Assert.True(File.Exists(Path.Combine(report.BackupDirectory!, "settings.json")));
            var applied = PostingRules.Load("Esimerkki Oy");
            Assert.Equal("FI2112345600000785", applied.DefaultExpenseBankAccount);
            Assert.Contains(applied.ExpenseTypeAccounts, a => a.AccountCode == "6300" && a.IsEnabled);
            // The masked form "**** 1234" still finds the card saved with Last4Digits "1234".
            Assert.NotNull(SavedCards.FindByLast4(SavedCards.Load(), "**** 1234"));

            // A transfer is handed out once.
            Assert.Equal(TransferRedeemOutcome.NotFound, (await Client(service).RedeemAsync(keys)).Outcome);
        }
    }

    [Fact]
    public async Task WrongPasswordLeavesTheTransferAndCancelRemovesIt()
    {
        // A fresh fake per test keeps stored transfers from carrying over between tests.
        var service = new FakeTransferService();
        var bundle = new SettingsBundle { Company = new BundleCompany(new PostingRulesRoot()) };
        // The swap key goes out as the bearer token on create, and the fake echoes
        // acceptDeviceSwap back as deviceSwap.
        var (code, created, lookup) = await CreateAsync(service, bundle, "oikea salasana", swapKey: "swap-key");
        Assert.True(created.DeviceSwap);
        Assert.Equal("swap-key", service.Requests[0].Bearer);

        // A wrong password keeps the lookup but changes the auth hash. The fake therefore finds
        // the entry, answers wrong_secret with 2 attempts left, and the client reports
        // CannotOpenYet.
        using (var wrong = TransferCrypto.DeriveKeys(code, "väärä salasana"))
        {
            var refused = await Client(service).RedeemAsync(wrong);
            Assert.Equal(TransferRedeemOutcome.CannotOpenYet, refused.Outcome);
            Assert.Equal(2, refused.AttemptsLeft);
            Assert.Null(service.Requests[^1].Bearer);
        }

        // The first cancel succeeding proves the wrong attempt left the entry in place. The second
        // cancel gets not_found, reported as AlreadyGone, and a later redeem with the right
        // password finds nothing.
        Assert.Equal(TransferCancelOutcome.Cancelled, await Client(service).CancelAsync(lookup, created.CancelToken!));
        Assert.Equal(TransferCancelOutcome.AlreadyGone, await Client(service).CancelAsync(lookup, created.CancelToken!));
        using var right = TransferCrypto.DeriveKeys(code, "oikea salasana");
        Assert.Equal(TransferRedeemOutcome.NotFound, (await Client(service).RedeemAsync(right)).Outcome);
    }

    /// <summary>
    /// Both the status and the error code decide the outcome. 429 with too_many_pending is
    /// TooManyPending but RateLimited with an empty body, and 400 is TooLarge or InvalidRequest the
    /// same way. A 200 without a cancel token and a 502 with non-JSON content are both Unavailable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"payload_too_large"}""", TransferCreateOutcome.TooLarge)]
    [InlineData(HttpStatusCode.TooManyRequests, """{"error":"too_many_pending"}""", TransferCreateOutcome.TooManyPending)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"license_inactive"}""", TransferCreateOutcome.LicenseInactive)]
    [InlineData(HttpStatusCode.TooManyRequests, "", TransferCreateOutcome.RateLimited)]
    [InlineData(HttpStatusCode.BadRequest, "", TransferCreateOutcome.InvalidRequest)]
    [InlineData(HttpStatusCode.OK, """{"expiresAt":"2026-06-01T00:00:00Z"}""", TransferCreateOutcome.Unavailable)]
    [InlineData(HttpStatusCode.BadGateway, "<html>", TransferCreateOutcome.Unavailable)]
    public async Task CreateAnswersMapToOutcomes(HttpStatusCode status, string body, TransferCreateOutcome expected)
    {
        using var keys = TransferCrypto.DeriveKeys(TransferCode.Generate(), "salasana1");
        // The payload bytes play no part here; only the stubbed answer decides the outcome.
        var result = await Client(ServiceStub.Json(status, body)).CreateAsync(keys, [1, 2, 3], null);
        Assert.Equal(expected, result.Outcome);
        Assert.False(result.IsSuccess);
    }

    /// <summary>
    /// The same app_too_old code gives NotFound under 404 and TooNew under 400. wrong_secret with 0
    /// attempts left is WrongCode rather than CannotOpenYet. A 200 whose payload is not base64 is
    /// Unavailable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"error":"app_too_old"}""", TransferRedeemOutcome.NotFound)]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"app_too_old"}""", TransferRedeemOutcome.TooNew)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"wrong_secret","attemptsLeft":0}""", TransferRedeemOutcome.WrongCode)]
    [InlineData(HttpStatusCode.OK, """{"payload":"not base64!"}""", TransferRedeemOutcome.Unavailable)]
    public async Task RedeemAnswersMapToOutcomes(HttpStatusCode status, string body, TransferRedeemOutcome expected)
    {
        using var keys = TransferCrypto.DeriveKeys(TransferCode.Generate(), "salasana1");
        var result = await Client(ServiceStub.Json(status, body)).RedeemAsync(keys);
        Assert.Equal(expected, result.Outcome);
        Assert.False(result.IsSuccess);
    }

    [Fact]
    public async Task UnreachableServiceAndOversizedPayloadAreReportedWithoutAResult()
    {
        using var keys = TransferCrypto.DeriveKeys(TransferCode.Generate(), "salasana1");
        // Create, redeem and cancel against an unreachable service each return Unavailable instead
        // of throwing.
        var down = Client(ServiceStub.Offline());
        Assert.Equal(TransferCreateOutcome.Unavailable, (await down.CreateAsync(keys, [1], null)).Outcome);
        Assert.Equal(TransferRedeemOutcome.Unavailable, (await down.RedeemAsync(keys)).Outcome);
        Assert.Equal(TransferCancelOutcome.Unavailable, await down.CancelAsync(keys.Lookup, "token"));

        var service = new FakeTransferService();
        // One byte over MaxPayloadBytes gives TooLarge, and the fake records no request, so the
        // size check runs in the client before anything is sent.
        var tooLarge = await Client(service).CreateAsync(keys, new byte[TransferClient.MaxPayloadBytes + 1], null);
        Assert.Equal(TransferCreateOutcome.TooLarge, tooLarge.Outcome);
        Assert.Empty(service.Requests);
    }

    /// <summary>
    /// The refused rows cover another host, plain http, the allowed name used as the start of a
    /// longer host, and user info before the host. An https test host and a missing address pass.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example", true)]
    [InlineData("http://api.procountor.com", true)]
    [InlineData("https://api.procountor.com.evil.example", true)]
    [InlineData("https://user@api.procountor.com", true)]
    [InlineData("https://api-test.procountor.com", false)]
    [InlineData(null, false)]
    public void ImportRefusesAProcountorAddressOutsideProcountor(string? baseUrl, bool rejected)
    {
        // ForImport sets ProcountorRejected and clears Procountor together, so a refused section
        // cannot be read afterwards.
        var bundle = new SettingsBundle { Procountor = new BundleProcountor(baseUrl, "api-key", "Oy", null, null, null) }.ForImport();
        Assert.Equal(rejected, bundle.ProcountorRejected);
        Assert.Equal(rejected, bundle.Procountor is null);
    }

    [Fact]
    public void RejectedProcountorSectionIsReportedAndNothingOfItWritten()
    {
        // Apply gets the bundle without ForImport and still refuses the section, leaving the base
        // URL override unset.
        using var folder = new UserSettingsDirectory();
        var bundle = new SettingsBundle { Procountor = new BundleProcountor("https://evil.example", "api-key", "Oy", null, null, null) };
        var report = SettingsTransfer.Apply(bundle, Now);
        Assert.Empty(report.Applied);
        Assert.Contains(report.Errors, e => e.StartsWith("Procountor-yhteys: paketin Procountor-osoite ei kelpaa"));
        Assert.Null(AppSettings.GetProcountorBaseUrlOverride());
        Assert.Contains("Procountor-yhteys ohitetaan", SettingsTransfer.Preview(bundle.ForImport(), null, null).Lines[0]);
    }

    [Fact]
    public void ColleagueBundleCarriesNoPersonalDetailsAndKeepsTheReceiversOwn()
    {
        var sender = new PostingRulesRoot
        {
            DefaultExpenseBankAccount = "FI2112345600000785",
            ExpenseTypeAccounts = [new ExpenseTypeAccountRule { AccountCode = "6300", Name = "Edustus", IsEnabled = true }],
        };
        var inputs = new TransferInputs { PostingRules = sender, SavedCards = new SavedCardsConfig { Cards = [new SavedCardEntry { Last4Digits = "1234" }] } };
        // Round-trips through JSON bytes, as a real transfer would.
        var bundle = SettingsBundle.FromJsonBytes(SettingsBundle.Build(inputs, TransferMode.Colleague, Everything, Now).ToJsonBytes()).ForImport();

        Assert.Null(bundle.Personal);
        // Colleague mode leaves out Personal and the sender's bank account, although Everything
        // asks for personal data.
        Assert.Null(bundle.Company!.PostingRules!.DefaultExpenseBankAccount);
        // The merge keeps the receiver's account and partner id and takes the expense type
        // accounts from the bundle.
        var merged = SettingsTransfer.MergeRules(bundle, new PostingRulesRoot { DefaultExpenseBankAccount = "FI4950009420028730", DefaultExpensePartnerId = 7 });
        Assert.Equal("FI4950009420028730", merged.DefaultExpenseBankAccount);
        Assert.Equal(7, merged.DefaultExpensePartnerId);
        Assert.Equal("6300", Assert.Single(merged.ExpenseTypeAccounts).AccountCode);
        // The sender's object keeps its account, so the stripping happens on a copy.
        Assert.Equal("FI2112345600000785", sender.DefaultExpenseBankAccount);
    }
}
