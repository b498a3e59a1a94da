using System.Text;

namespace WeldeNor.Tests.Extraction;

internal static class ExtractionKit
{
    /// <summary>A one-page PDF with a line of text, its cross-reference table at the right offsets.</summary>
    public static string WritePdf(string directory)
    {
        // ASCII only, so the string length used for /Length equals the byte count.
        const string stream = "BT /F1 12 Tf 72 720 Td (Kahvila Esimerkki 4,50 EUR) Tj ET";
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
        // Object numbers start at 1, because entry 0 of the xref table is the free entry.
        for (int i = 0; i < objects.Length; i++)
        {
            // Character counts equal byte offsets because the file is written as ASCII with single
            // \n line ends.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, a flag, a space and a newline.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        // /Size includes the free entry, so five objects give /Size 6. startxref holds the offset
        // of the xref keyword.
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
    public static string ChatAnswer(string content, string model = "test-model") =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            model,
            choices = new[] { new { finish_reason = "stop", message = new { role = "assistant", content } } },
            usage = new { prompt_tokens = 1200, completion_tokens = 150 },
        });
}
