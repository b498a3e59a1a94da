using System.Net;
using System.Text.Json.Nodes;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Models;
using WeldeNor.Tests.Licensing;
using WeldeNor.Tests.Settings;
using static WeldeNor.Tests.Extraction.ExtractionKit;
using Xunit;

namespace WeldeNor.Tests.Extraction;

/// <summary>
/// The user's own key: Moonshot (upload, extracted text, chat), Claude, the missing-key path and the
/// choice between the services.
/// </summary>
[Collection(UserSettingsCollection.Name)]
public class OwnKeyExtractionTests
{
    private static ServiceStub Moonshot(string answerContent, List<string>? deleted = null) =>
        new((request, _) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/v1/files") => ServiceStub.Reply(HttpStatusCode.OK, """{"id":"file-7","object":"file"}"""),
            ("GET", "/v1/files/file-7/content") => ServiceStub.Reply(HttpStatusCode.OK, """{"content":"Kahvila Esimerkki Oy\nKahvi ja pulla 4,50\nALV 14 %"}"""),
            ("DELETE", "/v1/files/file-7") => Record(deleted, "file-7"),
            ("POST", "/v1/chat/completions") => ServiceStub.Reply(HttpStatusCode.OK, ChatAnswer(answerContent)),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });

    private static HttpResponseMessage Record(List<string>? list, string id)
    {
        list?.Add(id);
        return ServiceStub.Reply(HttpStatusCode.OK, """{"deleted":true}""");
    }

    [Fact]
    public async Task Moonshot_reads_the_uploaded_pdf_text_and_deletes_the_file()
    {
        using var dir = new UserSettingsDirectory();
        var deleted = new List<string>();
        var service = Moonshot(ReceiptJson, deleted);
        var extractor = new MoonshotReceiptExtractor(new HttpClient(service), "sk-test");

        ReceiptData receipt = await new ReceiptProcessingService(extractor).LoadAndExtractAsync(WritePdf(dir.Path));

        Assert.Equal("Kahvila Esimerkki", receipt.VendorName);
        Assert.Equal(ReceiptVatTreatment.Domestic, receipt.VatTreatment);
        Assert.Equal(new DateTime(2025, 3, 5), receipt.PurchaseDate);
        Assert.Equal(4.50m, ReceiptRounding.GrossTotal(receipt.Lines, receipt.VatTreatment));
        Assert.Equal(["file-7"], deleted);
        var chat = JsonNode.Parse(service.Calls.Single(c => c.Request.RequestUri!.AbsolutePath.EndsWith("/chat/completions")).Body)!;
        Assert.Contains("Kahvi ja pulla 4,50", (string)chat["messages"]![0]!["content"]!);
        Assert.All(service.Calls, c => Assert.Equal("Bearer sk-test", c.Request.Headers.Authorization!.ToString()));
    }

    [Fact]
    public async Task Claude_reads_the_tool_call_after_one_longer_try()
    {
        using var dir = new UserSettingsDirectory();
        int calls = 0;
        var service = new ServiceStub((_, _) => ServiceStub.Reply(HttpStatusCode.OK, ++calls == 1
            ? """{"stop_reason":"max_tokens","content":[{"type":"text","text":"{\"vendorName\":"}]}"""
            : """{"stop_reason":"tool_use","content":[{"type":"text","text":"Luen kuitin."},{"type":"tool_use","id":"t1","name":"extract_receipt_data","input":"""
              + ReceiptJson + "}]}"));

        ReceiptData receipt = await new ClaudeReceiptExtractor(new HttpClient(service), "sk-ant-test", null).ExtractAsync(WritePdf(dir.Path));

        Assert.Equal("Kahvila Esimerkki", receipt.VendorName);
        var requests = service.Calls.Select(c => JsonNode.Parse(c.Body)!).ToList();
        Assert.Equal([8192, 16000], requests.Select(r => (int)r["max_tokens"]!));
        Assert.Equal("document", (string)requests[0]["messages"]![0]!["content"]![0]!["type"]!);
        Assert.Equal("sk-ant-test", service.Calls[0].Request.Headers.GetValues("x-api-key").Single());
    }

    [Fact]
    public async Task Lenient_answer_is_read_from_prose_with_numbers_as_text()
    {
        using var dir = new UserSettingsDirectory();
        const string answer = """
            Tässä kuitin tiedot:
            {"vendorName":"Verkkokauppa","vendorCountry":"Suomi","purchaseDate":"5.3.2025.","paymentMethod":"visa",
             "currency":"€","cardLast4Digits":4321,"printedGrossTotal":"1 254,99 €",
             "lines":[{"description":"Näyttö","quantity":"1","lineNetAmount":"999,99","lineGrossAmount":"1 254,99 €","vatPercent":"25,5",},
                      {"description":"Alennus","quantity":1,"lineNetAmount":"(5,00)","lineGrossAmount":null,"vatPercent":[25.5]}],
             /* model comment */ "summary":{"netTotal":true}}
            Toivottavasti tämä auttaa!
            """;
        var extractor = new MoonshotReceiptExtractor(new HttpClient(Moonshot(answer)), "sk-test");

        ReceiptData receipt = await extractor.ExtractAsync(WritePdf(dir.Path));

        Assert.Equal(("FI", "EUR", "OTHER", "4321"), (receipt.VendorCountry, receipt.Currency, receipt.PaymentMethod, receipt.CardLast4Digits));
        Assert.Equal(new DateTime(2025, 3, 5), receipt.PurchaseDate);
        Assert.Equal(1254.99m, receipt.PrintedGrossTotal);
        Assert.Equal([(999.99m, 25.5m), (-5.00m, 0m)], receipt.Lines.Select(l => (l.Amount, l.VatPercent)));
    }

    [Fact]
    public async Task Without_a_key_extraction_asks_for_one()
    {
        using var settings = new UserSettingsDirectory();
        var plan = ExtractorPlanner.Choose(LicenseTier.Basic, "Claude", hasClaudeKey: false, hasMoonshotKey: false, allowFallback: true);
        Assert.Equal((ExtractorKind.None, (ExtractorKind?)null), (plan.Primary, plan.Fallback));
        Assert.Contains("Asetukset → Tekoäly", plan.Warning);

        var processing = new ReceiptProcessingService(new SwitchableReceiptExtractor(new MissingApiKeyReceiptExtractor()));
        var ex = await Assert.ThrowsAsync<ReceiptExtractionException>(() => processing.LoadAndExtractAsync("kuitti.pdf"));
        Assert.Equal(ReceiptExtractionException.ApiKeyMissing, ex.ErrorCode);
    }

    [Theory]
    [InlineData(LicenseTier.Free, "Moonshot", true, true, true, ExtractorKind.GartaRo, ExtractorKind.Moonshot)]
    [InlineData(LicenseTier.Free, null, true, false, false, ExtractorKind.GartaRo, null)]
    [InlineData(LicenseTier.AiIncluded, "Claude", true, true, true, ExtractorKind.GartaRo, null)]
    [InlineData(LicenseTier.Basic, "Moonshot", true, false, true, ExtractorKind.Claude, null)]
    [InlineData(LicenseTier.Basic, "Moonshot", true, true, true, ExtractorKind.Moonshot, null)]
    public void Plan_follows_the_tier_the_keys_and_the_fallback_permission(
        LicenseTier tier, string? provider, bool claude, bool moonshot, bool allowFallback, ExtractorKind primary, ExtractorKind? fallback)
    {
        var plan = ExtractorPlanner.Choose(tier, provider, claude, moonshot, allowFallback);
        Assert.Equal((primary, fallback), (plan.Primary, plan.Fallback));
    }

    [Fact]
    public async Task Fallback_takes_over_when_the_service_cannot_answer_but_not_on_a_licence_refusal()
    {
        var receipt = new ReceiptData { VendorName = "Varapalvelu" };
        IReceiptExtractor Fails(Exception ex) => new Throwing(ex);
        var backup = new Throwing(null, receipt);

        var read = await new FallbackReceiptExtractor(Fails(new GartaRoExtractionException("ai_unavailable")), backup, "valtenor.ai", "Claude")
            .ExtractAsync("kuitti.pdf");
        Assert.Same(receipt, read);

        await Assert.ThrowsAsync<GartaRoLicenseException>(() =>
            new FallbackReceiptExtractor(Fails(new GartaRoLicenseException("device_limit", 403, "Laiteraja")), backup, "valtenor.ai", "Claude")
                .ExtractAsync("kuitti.pdf"));
        await Assert.ThrowsAsync<ReceiptExtractionException>(() =>
            new FallbackReceiptExtractor(Fails(new ReceiptExtractionException(ReceiptExtractionException.PdfInvalid, "x", "-")), backup, "valtenor.ai", "Claude")
                .ExtractAsync("kuitti.pdf"));
        Assert.Equal(1, backup.Calls);
    }

    private sealed class Throwing(Exception? error, ReceiptData? result = null) : IReceiptExtractor
    {
        public int Calls { get; private set; }

        public Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
        {
            Calls++;
            return error is null ? Task.FromResult(result!) : Task.FromException<ReceiptData>(error);
        }
    }
}
