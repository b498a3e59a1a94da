using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Extracts receipt information from a PDF using the Moonshot AI API.
///
/// Moonshot has no PDF document block: the file is uploaded once (<c>POST /files</c> with
/// <c>purpose=file-extract</c>, which also makes the server extract the PDF text), the extracted text is
/// fetched and the temporary file is deleted on a best-effort basis. The receipt data is then requested
/// through the OpenAI-compatible <c>/chat/completions</c> endpoint with the extracted text as the system
/// message.
/// </summary>
public sealed class MoonshotReceiptExtractor : IReceiptExtractor
{
    internal const string ProviderName = "Moonshot";
    private const string DefaultBaseUrl = "https://api.moonshot.ai/v1";
    private const string DefaultModel = "kimi-k2.6";
    /// <summary>
    /// First-attempt output ceiling; a "length" finish raises it once to the retry ceiling.
    /// </summary>
    private const int MaxCompletionTokens = 8192;

    /// <summary>
    /// Ceiling used for the second attempt after the model ran out of tokens on a very long receipt with
    /// many line items. The request starts over with more room for the answer.
    /// </summary>
    private const int RetryMaxCompletionTokens = 16_000;

    /// <summary>Timeout for the best-effort deletion, independent of how long the user allows the extraction.</summary>
    private static readonly TimeSpan DeleteTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _httpClient;
    private readonly ProviderHttpClient _http;
    private readonly string _apiKey;
    private readonly string _model;
    private readonly string _baseUrl;

    public MoonshotReceiptExtractor(HttpClient httpClient, string apiKey, string? model = null, string? baseUrl = null)
        : this(httpClient, apiKey, model, baseUrl, null)
    {
    }

    /// <summary>
    /// The optional ProviderHttpClient lets a caller inject its own sender; deletion always uses
    /// the raw HttpClient instead.
    /// </summary>
    internal MoonshotReceiptExtractor(HttpClient httpClient, string apiKey, string? model, string? baseUrl, ProviderHttpClient? http)
    {
        _httpClient = httpClient;
        _http = http ?? new ProviderHttpClient(httpClient, ProviderName);
        _apiKey = apiKey;
        // A blank model setting falls back to the default rather than sending an empty model name.
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        // Trailing slashes are trimmed because every request path starts with "/", which would
        // otherwise double the separator.
        _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
    }

    public async Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
    {
        // The PDF is loaded before anything is uploaded, so a missing or unreadable file fails
        // without any network call.
        byte[] pdfBytes = await ReceiptPdfLoader.LoadAsync(pdfPath, ProviderName, cancellationToken).ConfigureAwait(false);

        (IReadOnlyList<(string Code, string Name)> validExpenseTypes, IReadOnlySet<string> validExpenseTypeCodes) =
            ReceiptExtractionShared.PrepareExpenseTypes(expenseTypes);
        string prompt = ReceiptExtractionShared.BuildJsonOnlyPrompt(validExpenseTypes);

        // The file is needed only to get its text: upload, read, and delete right away -
        // finally so the temporary file never sticks around, even when reading fails.
        string fileId = await UploadFileAsync(pdfBytes, Path.GetFileName(pdfPath), cancellationToken).ConfigureAwait(false);
        string systemText;
        try
        {
            systemText = await GetFileContentAsync(fileId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Deletion runs even when reading fails, but only after a successful upload; a failed
            // upload leaves no id to delete.
            await TryDeleteFileAsync(fileId).ConfigureAwait(false);
        }

        int maxTokens = MaxCompletionTokens;
        // The extracted text is reused across attempts, so a retry repeats only the chat request,
        // not the upload.
        for (int attempt = 0; ; attempt++)
        {
            string requestJson = JsonSerializer.Serialize(
                new
                {
                    model = _model,
                    max_tokens = maxTokens,
                    response_format = new { type = "json_object" },
                    messages = new object[]
                    {
                        new { role = "system", content = systemText },
                        new { role = "user", content = prompt }
                    }
                },
                ReceiptExtractionShared.JsonOptions);

            // The request is built through a factory because an HttpRequestMessage can be sent
            // only once, so each send needs a fresh one.
            string responseJson = await _http.SendAsync(
                () => CreateRequest(HttpMethod.Post, "/chat/completions",
                    new StringContent(requestJson, Encoding.UTF8, "application/json")),
                "kuitin tunnistus",
                cancellationToken).ConfigureAwait(false);

            // finish_reason says why the choice ended: "stop" the model finished, "length" it ran out of
            // tokens and the listed items were probably cut off mid-receipt.
            (string? finishReason, string? responseText) = ReadChatResponse(responseJson);
            // Only the first attempt is retried: 8192 tokens becomes 16000, and a second cut-off
            // throws TRUNCATED.
            if (finishReason == "length")
            {
                if (attempt == 0)
                {
                    AppLog.Error($"[Moonshot] Vastaus katkesi (finish_reason=length, max={maxTokens}), yritetään uudelleen.");
                    maxTokens = RetryMaxCompletionTokens;
                    continue;
                }
                throw new ReceiptExtractionException(
                    "TRUNCATED",
                    "Moonshotin vastaus katkesi ennen kuin kaikki kuitin tiedot saatiin. Syötä rivit käsin tai jaa kuitti osiin.",
                    ProviderName);
            }
            // A filtered answer is reported as a refusal, not as empty, so the user knows retrying
            // is unlikely to help.
            if (finishReason == "content_filter")
            {
                throw new ReceiptExtractionException(
                    "REFUSED",
                    "Moonshot kieltäytyi käsittelemästä asiakirjaa. Syötä tiedot tarvittaessa käsin.",
                    ProviderName);
            }
            // Checked after the finish reasons so that truncation and refusal get their own
            // clearer errors even when the text is also empty.
            if (string.IsNullOrWhiteSpace(responseText))
            {
                throw new ReceiptExtractionException(
                    "EMPTY_RESULT",
                    "Moonshot ei palauttanut kuitin tietoja. Yritä uudelleen tai syötä tiedot käsin.",
                    ProviderName);
            }

            // The model's text may still wrap the JSON object, so it is extracted before parsing.
            string jsonContent = ReceiptExtractionShared.ExtractJsonFromResponse(responseText);
            return ReceiptExtractionShared.ParseReceiptData(jsonContent, validExpenseTypeCodes, ProviderName);
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, HttpContent? content = null)
        => new(method, _baseUrl + path)
        {
            Content = content,
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _apiKey) }
        };

    /// <summary>
    /// Reads the OpenAI-compatible chat completion payload: the finish reason and the assistant's text.
    /// The text is null when the model produced no string message content.
    /// </summary>
    private static (string? FinishReason, string? Text) ReadChatResponse(string responseJson)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseJson);
            // A body with no choices yields (null, null), which ends in the EMPTY_RESULT error
            // rather than a parse failure.
            if (!doc.RootElement.TryGetProperty("choices", out JsonElement choices)
                || choices.ValueKind != JsonValueKind.Array
                || choices.GetArrayLength() == 0)
            {
                return (null, null);
            }
            JsonElement choice = choices[0];
            string? finishReason = choice.TryGetProperty("finish_reason", out JsonElement fr) && fr.ValueKind == JsonValueKind.String
                ? fr.GetString()
                : null;
            string? text = null;
            if (choice.TryGetProperty("message", out JsonElement message)
                && message.ValueKind == JsonValueKind.Object
                && message.TryGetProperty("content", out JsonElement content)
                && content.ValueKind == JsonValueKind.String)
            {
                text = content.GetString();
            }
            return (finishReason, text);
        }
        catch (JsonException ex)
        {
            // Invalid JSON in the chat body is wrapped as PARSE_FAILED, keeping the original
            // exception as the inner one.
            throw new ReceiptExtractionException("PARSE_FAILED", "Moonshotin vastausta ei voitu lukea (virheellinen JSON).", ProviderName, null, false, null, null, ex);
        }
    }

    /// <summary>
    /// Uploads the PDF as a temporary <c>file-extract</c> file and returns its id. The server extracts
    /// the PDF text.
    /// </summary>
    private async Task<string> UploadFileAsync(byte[] pdfBytes, string fileName, CancellationToken cancellationToken)
    {
        string body = await _http.SendAsync(() =>
        {
            MultipartFormDataContent content = new();
            ByteArrayContent filePart = new(pdfBytes);
            filePart.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            // A blank file name is replaced so the multipart part always carries a file name.
            content.Add(filePart, "file", string.IsNullOrWhiteSpace(fileName) ? "receipt.pdf" : fileName);
            // The "file-extract" purpose is what makes the server produce the text fetched
            // afterwards.
            content.Add(new StringContent("file-extract"), "purpose");
            return CreateRequest(HttpMethod.Post, "/files", content);
        }, "tiedoston lataus", cancellationToken).ConfigureAwait(false);

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.String)
            {
                string? id = idElement.GetString();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
            }
        }
        catch (JsonException)
        {
            // fall through to the error below
        }
        // Reached both for non-JSON bodies and for a missing or blank id; the body is cut to 300
        // characters for the message.
        throw new ReceiptExtractionException(
            "PARSE_FAILED",
            "Moonshot ei palauttanut ladatun tiedoston tunnistetta. Vastaus: " + AppLog.Truncate(body, 300),
            ProviderName);
    }

    /// <summary>
    /// Fetches the text Moonshot extracted from an uploaded file (<c>GET /files/{id}/content</c>). When the
    /// body is a JSON object with a string <c>content</c>, that text is used; otherwise the whole body is.
    /// </summary>
    private async Task<string> GetFileContentAsync(string fileId, CancellationToken cancellationToken)
    {
        string body = await _http.SendAsync(
            () => CreateRequest(HttpMethod.Get, "/files/" + Uri.EscapeDataString(fileId) + "/content"),
            "tiedoston sisällön haku",
            cancellationToken).ConfigureAwait(false);

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("content", out JsonElement content)
                && content.ValueKind == JsonValueKind.String)
            {
                return content.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
            // not JSON: the body is the text itself
        }
        // Also returned for JSON that is not an object with a string "content", so a plain-text
        // body is used as is.
        return body;
    }

    /// <summary>
    /// Deletes the uploaded file (<c>DELETE /files/{id}</c>). Any failure here is only logged and never
    /// fails the extraction: the short deadline keeps a dead connection from holding up the result, and
    /// the whole cleanup is detached from the caller's cancellation.
    /// </summary>
    private async Task TryDeleteFileAsync(string fileId)
    {
        try
        {
            using CancellationTokenSource cts = new(DeleteTimeout);
            using HttpRequestMessage request = CreateRequest(HttpMethod.Delete, "/files/" + Uri.EscapeDataString(fileId));
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Error($"[Moonshot] Tiedoston {fileId} poisto palautti {(int)response.StatusCode}.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("[Moonshot] Tiedoston " + fileId + " poisto epäonnistui: " + ex.Message);
        }
    }
}
