using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeNor.Core;
using WeldeNor.Tests.Licensing;
using WeldeNor.Tests.Settings;
using static WeldeNor.Tests.Extraction.ExtractionKit;
using Xunit;

namespace WeldeNor.Tests.Extraction;

/// <summary>
/// valtenor.ai's path: a token and route from the service, the PDF to OpenRouter, the result
/// reported back. Both services are answered here.
/// </summary>
[Collection(UserSettingsCollection.Name)]
public class GartaRoExtractionTests
{
    private static readonly Uri TokenEndpoint = new("https://valtenor.ai/api/weldenor/ai-token");

    private const string EuRoute = """
        {"baseUrl":"https://eu.openrouter.ai/api/v1","model":"anthropic/claude-sonnet","maxTokens":8000,
         "provider":{"zdr":true,"data_collection":"deny","allow_fallbacks":false}}
        """;

    private static string Grant(string nonce, string token, string route = EuRoute) =>
        $$$"""
        {"token":"{{{token}}}","reservation":"{{{nonce}}}","expiresAt":"{{{DateTimeOffset.UtcNow.AddMinutes(10):O}}}",
         "openRouter":{{{route}}},"quota":{"period":"2025-03","limit":20,"used":3}}
        """;

    private static string Nonce(string body) => JsonDocument.Parse(body).RootElement.GetProperty("requestNonce").GetString()!;

    private static GartaRoReceiptExtractor Extractor(ServiceStub service, string? licenseKey = null) =>
        new(new HttpClient(service), "device-hash", licenseKey, TokenEndpoint, retryBaseDelay: TimeSpan.Zero);

    [Fact]
    public async Task Pdf_is_read_through_the_granted_route_and_the_result_is_reported()
    {
        using var settings = new UserSettingsDirectory();
        AppSettings.SetProcountorCompanyName("Esimerkki Oy");
        PostingRules.Save(new PostingRulesConfig
        {
            ExpenseTypeAccounts =
            [
                new ExpenseTypeAccountRule { AccountCode = "6500", Name = "Markkinointikulut", IsEnabled = true },
                new ExpenseTypeAccountRule { AccountCode = "7680", Name = "Polttoaineet", IsEnabled = false },
            ],
        }, "Esimerkki Oy");
        string pdf = WritePdf(settings.Path);
        var service = new ServiceStub((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/weldenor/ai-token" => ServiceStub.Reply(HttpStatusCode.OK, Grant(Nonce(body), "tok-1")),
            "/api/v1/chat/completions" => ServiceStub.Reply(HttpStatusCode.OK, ChatAnswer("```json\n" + ReceiptJson + "\n```", model: "anthropic/claude-sonnet-x")),
            "/api/weldenor/ai-token/result" => ServiceStub.Reply(HttpStatusCode.OK, """{"quota":{"period":"2025-03","limit":20,"used":4}}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var extractor = Extractor(service);

        var receipt = await new ReceiptProcessingService(extractor).LoadAndExtractAsync(pdf);

        Assert.Equal("Kahvila Esimerkki", receipt.VendorName);
        var line = Assert.Single(receipt.Lines);
        Assert.Equal((3.95m, 14m, "6500"), (line.Amount, line.VatPercent, line.ExpenseTypeName));
        Assert.Equal("1234", receipt.CardLast4Digits);
        Assert.Equal("anthropic/claude-sonnet-x", extractor.LastModel);
        Assert.Equal(4, extractor.LastQuota!.Used);

        var (chat, chatBody) = service.Calls.Single(c => c.Request.RequestUri!.Host == "eu.openrouter.ai");
        Assert.Equal("Bearer tok-1", chat.Headers.Authorization!.ToString());
        var sent = JsonNode.Parse(chatBody)!;
        Assert.Equal("anthropic/claude-sonnet", (string)sent["model"]!);
        Assert.True((bool)sent["provider"]!["zdr"]!);
        // Only the company's enabled expense types are offered.
        string system = (string)sent["messages"]![0]!["content"]!;
        Assert.Contains("[6500 Markkinointikulut]", system);
        Assert.DoesNotContain("7680", system);
        string fileData = (string)sent["messages"]![1]!["content"]![0]!["file"]!["file_data"]!;
        Assert.Equal(File.ReadAllBytes(pdf), Convert.FromBase64String(fileData["data:application/pdf;base64,".Length..]));

        var report = JsonNode.Parse(service.Calls.Single(c => c.Request.RequestUri!.AbsolutePath.EndsWith("/result")).Body)!;
        Assert.Equal(("ok", 1200, 150), ((string)report["result"]!, (int)report["inputTokens"]!, (int)report["outputTokens"]!));
    }

    [Fact]
    public async Task Rejected_token_is_renewed_once_and_transient_and_unreadable_answers_are_retried()
    {
        using var dir = new UserSettingsDirectory();
        int tokens = 0, chats = 0;
        var service = new ServiceStub((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/weldenor/ai-token" => ServiceStub.Reply(HttpStatusCode.OK, Grant(Nonce(body), "tok-" + ++tokens)),
            "/api/v1/chat/completions" => ++chats switch
            {
                1 => ServiceStub.Reply(HttpStatusCode.Unauthorized, """{"error":{"code":401,"message":"expired"}}"""),
                2 => ServiceStub.Reply(HttpStatusCode.TooManyRequests, """{"error":{"code":429,"message":"slow down"}}"""),
                3 => ServiceStub.Reply(HttpStatusCode.OK, ChatAnswer("Sorry, I could not find a receipt.")),
                _ => ServiceStub.Reply(HttpStatusCode.OK, ChatAnswer(ReceiptJson)),
            },
            _ => ServiceStub.Reply(HttpStatusCode.OK, "{}"),
        });

        var receipt = await Extractor(service).ExtractAsync(WritePdf(dir.Path));

        Assert.Equal("Kahvila Esimerkki", receipt.VendorName);
        Assert.Equal((2, 4), (tokens, chats));
        var reports = service.Calls.Where(c => c.Request.RequestUri!.AbsolutePath.EndsWith("/result"))
            .Select(c => JsonNode.Parse(c.Body)!).ToList();
        Assert.Equal(["failed", "ok"], reports.Select(r => (string)r["result"]!));
        Assert.Equal("token_rejected", (string)reports[0]["error"]!);
        // The second grant's answers both used tokens: the unreadable one counts too.
        Assert.Equal(2400, (int)reports[1]["inputTokens"]!);
    }

    [Fact]
    public async Task Licence_refusal_stops_before_the_receipt_leaves_the_machine()
    {
        using var dir = new UserSettingsDirectory();
        var service = new ServiceStub((_, _) => ServiceStub.Reply(HttpStatusCode.Forbidden,
            """{"error":"license_inactive","message":"License is not active"}"""));

        var ex = await Assert.ThrowsAsync<GartaRoLicenseException>(
            () => Extractor(service, "WN-TEST-0000-0000").ExtractAsync(WritePdf(dir.Path)));

        Assert.Equal("license_inactive", ex.Code);
        Assert.Contains("Lisenssi ei ole voimassa", ex.Message);
        Assert.StartsWith("Bearer ", service.Calls.Single().Request.Headers.Authorization!.ToString());
        Assert.DoesNotContain(service.Calls, c => c.Request.RequestUri!.Host.EndsWith("openrouter.ai"));
    }

    [Theory]
    [InlineData("""{"baseUrl":"https://openrouter.example/api/v1","model":"m","provider":{"zdr":true,"data_collection":"deny","allow_fallbacks":false}}""")]
    [InlineData("""{"baseUrl":"https://openrouter.ai/api/v1","model":"m","provider":{"zdr":true,"data_collection":"deny","allow_fallbacks":false}}""")]
    [InlineData("""{"baseUrl":"https://openrouter.ai/api/v1","model":"m","provider":{"zdr":true,"data_collection":"deny","allow_fallbacks":false,"only":["google-vertex/us"]}}""")]
    [InlineData("""{"baseUrl":"https://eu.openrouter.ai/api/v1","model":"m","provider":{"zdr":true,"data_collection":"allow","allow_fallbacks":false}}""")]
    public async Task Route_without_the_privacy_terms_never_receives_the_receipt(string route)
    {
        using var dir = new UserSettingsDirectory();
        var service = new ServiceStub((request, body) => request.RequestUri!.AbsolutePath == "/api/weldenor/ai-token"
            ? ServiceStub.Reply(HttpStatusCode.OK, Grant(Nonce(body), "tok", route))
            : ServiceStub.Reply(HttpStatusCode.OK, "{}"));

        var ex = await Assert.ThrowsAsync<GartaRoExtractionException>(() => Extractor(service).ExtractAsync(WritePdf(dir.Path)));

        Assert.Equal("invalid_response", ex.Code);
        Assert.DoesNotContain(service.Calls, c => c.Request.RequestUri!.Host.EndsWith("openrouter.ai"));
    }

    [Fact]
    public async Task Quota_that_is_not_a_number_is_ignored()
    {
        using var dir = new UserSettingsDirectory();
        var service = new ServiceStub((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/weldenor/ai-token" => ServiceStub.Reply(HttpStatusCode.OK, Grant(Nonce(body), "tok-1").Replace("\"limit\":20", "\"limit\":null")),
            "/api/v1/chat/completions" => ServiceStub.Reply(HttpStatusCode.OK, ChatAnswer(ReceiptJson)),
            _ => ServiceStub.Reply(HttpStatusCode.OK, "{}"),
        });
        var extractor = Extractor(service);

        var receipt = await extractor.ExtractAsync(WritePdf(dir.Path));

        Assert.Equal("Kahvila Esimerkki", receipt.VendorName);
        Assert.Null(extractor.LastQuota);
    }

    [Fact]
    public async Task Spent_quota_is_refused_with_the_counter()
    {
        using var dir = new UserSettingsDirectory();
        var service = new ServiceStub((_, _) => ServiceStub.Reply(HttpStatusCode.PaymentRequired,
            """{"error":"quota_exceeded","tier":"free","quota":{"period":"2025-03","limit":5,"used":5}}"""));
        var extractor = Extractor(service);

        var ex = await Assert.ThrowsAsync<AiQuotaExceededException>(() => extractor.ExtractAsync(WritePdf(dir.Path)));

        Assert.Equal((5, 5), (ex.Used, ex.Limit));
        Assert.Contains("(5/5)", ex.Message);
        Assert.True(extractor.LastQuota!.IsExhausted);
    }
}
