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
/// The user's own key: Moonshot (upload, extracted text, chat) and the missing-key path.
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
}
