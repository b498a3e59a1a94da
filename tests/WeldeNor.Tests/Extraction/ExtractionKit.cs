using System.Net;
using System.Text;

namespace WeldeNor.Tests.Extraction;

/// <summary>
/// Answers the AI services' HTTP calls in the tests: each request is recorded with its body and
/// answered by the test's own function.
/// </summary>
internal sealed class FakeService(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Calls { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        string body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Calls) Calls.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

internal static class ExtractionKit
{
    /// <summary>A one-page PDF with a line of text, its cross-reference table at the right offsets.</summary>
    public static string WritePdf(string directory, string text = "Kahvila Esimerkki 4,50 EUR")
    {
        string stream = $"BT /F1 12 Tf 72 720 Td ({text}) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        string path = Path.Combine(directory, "kuitti.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    /// <summary>The receipt as the model returns it: one Finnish line at 14 % with its printed gross.</summary>
    public const string ReceiptJson = """
        {"vendorName":"Kahvila Esimerkki","vendorCountry":"FI","purchaseDate":"2025-03-05","purchaseType":"GOODS",
         "reverseChargeMentioned":false,"paymentMethod":"CARD","currency":"EUR","cardLast4Digits":"**** 1234","notes":null,
         "printedGrossTotal":4.50,"lines":[{"description":"Kahvi ja pulla","quantity":1,"lineNetAmount":3.95,"lineGrossAmount":4.50,"vatPercent":14,"suggestedExpenseTypeCode":"6500"}],
         "summary":{"netTotal":3.95,"vatTotal":0.55,"grossTotal":4.50}}
        """;

    /// <summary>An OpenAI-style chat completion carrying <paramref name="content"/>.</summary>
    public static string ChatAnswer(string content, string finishReason = "stop", string model = "test-model") =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            model,
            choices = new[] { new { finish_reason = finishReason, message = new { role = "assistant", content } } },
            usage = new { prompt_tokens = 1200, completion_tokens = 150 },
        });
}
