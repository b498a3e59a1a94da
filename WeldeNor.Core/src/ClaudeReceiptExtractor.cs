/*
 * Sends a receipt PDF to the Anthropic Messages API and turns the answer into ReceiptData.
 * ExtractAsync loads the file and prepares the system prompt and expense type codes through
 * ReceiptExtractionShared, then loops. On each pass BuildRequest makes the JSON body,
 * ProviderHttpClient sends it using requests made by CreateRequest, and ReadMessage pulls out the
 * stop reason, the tool input and the text. A truncated answer is retried with a larger token
 * limit, and an answer with no data is asked again once. Each remaining outcome throws
 * ReceiptExtractionException with its own code.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Extracts receipt information from a PDF with the user's own Anthropic key (Messages API).
///
/// The PDF goes as a base64 document block; the model is asked to call the extraction tool once
/// (<c>tool_choice</c> auto, as the prompt snapshot recommends). An answer cut at
/// <c>max_tokens</c> is asked again once with more room; an answer without a tool call is read
/// from its text, or asked again once.
/// </summary>
public sealed class ClaudeReceiptExtractor : IReceiptExtractor
{
    internal const string ProviderName = "Claude";
    private const string MessagesUrl = "https://api.anthropic.com/v1/messages";
    /// <summary>
    /// Sent as the anthropic-version header on every request by CreateRequest.
    /// </summary>
    private const string AnthropicVersion = "2023-06-01";

    private readonly ProviderHttpClient _http;
    private readonly string _apiKey;
    private readonly string _model;

    public ClaudeReceiptExtractor(HttpClient httpClient, string apiKey, string? model = null)
    {
        _http = new ProviderHttpClient(httpClient, ProviderName);
        // Not checked here; it is sent unchanged as the x-api-key header.
        _apiKey = apiKey;
        // A blank model setting falls back to the recommended model.
        _model = string.IsNullOrWhiteSpace(model) ? ReceiptExtractionShared.RecommendedClaudeModel : model.Trim();
    }

    public async Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
    {
        // A missing or unreadable file fails before any network call.
        byte[] pdfBytes = await ReceiptPdfLoader.LoadAsync(pdfPath, ProviderName, cancellationToken).ConfigureAwait(false);

        (IReadOnlyList<(string Code, string Name)> list, IReadOnlySet<string> codes) =
            ReceiptExtractionShared.PrepareExpenseTypes(expenseTypes);
        // Built once and reused on every attempt. The codes set goes to ParseReceiptData with each
        // answer.
        string system = ReceiptExtractionShared.BuildClaudeSystemPrompt(list);
        // Encoded once outside the loop, since every attempt sends the same document.
        string pdfBase64 = Convert.ToBase64String(pdfBytes);

        int maxTokens = ReceiptExtractionShared.ClaudeMaxTokens;
        // Allows only one extra request for an answer with neither a tool call nor receipt JSON in
        // its text.
        bool askedAgain = false;
        while (true)
        {
            // Rebuilt each pass because maxTokens can change. With an empty expense type list, the
            // tool schema leaves out the expense type field.
            string requestJson = BuildRequest(system, list.Count > 0, pdfBase64, maxTokens).ToJsonString();
            // A factory is passed rather than a message, so every send ProviderHttpClient makes
            // gets a new HttpRequestMessage.
            string responseJson = await _http.SendAsync(
                () => CreateRequest(requestJson),
                "kuitin tunnistus",
                cancellationToken).ConfigureAwait(false);

            (string? stopReason, string? toolInput, string? text) = ReadMessage(responseJson);
            // Trace: the first request uses ClaudeMaxTokens and is cut, the second uses
            // ClaudeRetryMaxTokens, and a second cut throws Truncated. Up to three requests can
            // happen when the larger request then has no data and is asked again.
            if (stopReason == "max_tokens")
            {
                // No retry happens when ClaudeMaxTokens is already at or above
                // ClaudeRetryMaxTokens.
                if (maxTokens < ReceiptExtractionShared.ClaudeRetryMaxTokens)
                {
                    AppLog.Error($"[Claude] Vastaus katkesi (stop_reason=max_tokens, max={maxTokens}), yritetään uudelleen.");
                    maxTokens = ReceiptExtractionShared.ClaudeRetryMaxTokens;
                    continue;
                }
                throw new ReceiptExtractionException(
                    ReceiptExtractionException.Truncated,
                    "Clauden vastaus katkesi ennen kuin kaikki kuitin tiedot saatiin. Syötä rivit käsin tai jaa kuitti osiin.",
                    ProviderName);
            }
            // A refusal is never retried.
            if (stopReason == "refusal")
            {
                throw new ReceiptExtractionException(
                    ReceiptExtractionException.Refused,
                    "Claude kieltäytyi käsittelemästä asiakirjaa. Syötä tiedot tarvittaessa käsin.",
                    ProviderName);
            }

            // A tool call wins over text. The text is searched for receipt JSON only when no tool
            // call was found.
            if (toolInput != null)
                return ReceiptExtractionShared.ParseReceiptData(toolInput, codes, ProviderName);
            if (ReceiptExtractionShared.TryExtractReceiptJson(text, out string json))
                return ReceiptExtractionShared.ParseReceiptData(json, codes, ProviderName);
            if (!askedAgain)
            {
                AppLog.Error("[Claude] Vastauksessa ei ollut työkalukutsua eikä kuitin tietoja, yritetään uudelleen.");
                askedAgain = true;
                continue;
            }
            throw new ReceiptExtractionException(
                ReceiptExtractionException.EmptyResult,
                "Claude ei palauttanut kuitin tietoja. Yritä uudelleen tai syötä tiedot käsin.",
                ProviderName);
        }
    }

    /// <summary>
    /// Request layout of the prompt snapshot: system prompt, the extraction tool (without the
    /// expense type field when there are no expense types), and a user message of the document
    /// block and the instruction text.
    /// </summary>
    private JsonObject BuildRequest(string system, bool includeExpenseType, string pdfBase64, int maxTokens) => new()
    {
        ["model"] = _model,
        ["max_tokens"] = maxTokens,
        ["system"] = system,
        ["tools"] = new JsonArray(ReceiptExtractionShared.BuildClaudeToolSchema(includeExpenseType)),
        ["tool_choice"] = new JsonObject { ["type"] = "auto" },
        ["messages"] = new JsonArray(new JsonObject
        {
            ["role"] = "user",
            ["content"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "document",
                    ["source"] = new JsonObject
                    {
                        ["type"] = "base64",
                        ["media_type"] = "application/pdf",
                        ["data"] = pdfBase64,
                    },
                },
                new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = ReceiptExtractionShared.UserMessageText,
                }),
        }),
    };

    private HttpRequestMessage CreateRequest(string requestJson)
    {
        HttpRequestMessage request = new(HttpMethod.Post, MessagesUrl)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("x-api-key", _apiKey);
        request.Headers.Add("anthropic-version", AnthropicVersion);
        return request;
    }

    /// <summary>
    /// The stop reason, the input of the extraction tool call (raw JSON) and the joined text
    /// blocks of a Messages API answer.
    /// </summary>
    private static (string? StopReason, string? ToolInput, string? Text) ReadMessage(string responseJson)
    {
        // A root that is not an object gives all nulls, which leads ExtractAsync to the ask-again
        // path and then to EmptyResult.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseJson);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, null, null);
            string? stopReason = root.TryGetProperty("stop_reason", out JsonElement sr) && sr.ValueKind == JsonValueKind.String
                ? sr.GetString()
                : null;
            string? toolInput = null;
            StringBuilder text = new();
            if (root.TryGetProperty("content", out JsonElement content) && content.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement block in content.EnumerateArray())
                {
                    if (block.ValueKind != JsonValueKind.Object || !block.TryGetProperty("type", out JsonElement type))
                        continue;
                    if (type.ValueEquals("tool_use")
                        && block.TryGetProperty("name", out JsonElement name) && name.ValueEquals(ReceiptExtractionShared.ToolName)
                        && block.TryGetProperty("input", out JsonElement input) && input.ValueKind == JsonValueKind.Object)
                    {
                        // ??= keeps the first tool_use block with the extraction tool's name. Tool
                        // calls with other names are ignored.
                        toolInput ??= input.GetRawText();
                    }
                    else if (type.ValueEquals("text") && block.TryGetProperty("text", out JsonElement t) && t.ValueKind == JsonValueKind.String)
                    {
                        // Text blocks are joined, each followed by a newline.
                        text.Append(t.GetString()).Append('\n');
                    }
                }
            }
            // No text blocks gives null text rather than an empty string.
            return (stopReason, toolInput, text.Length == 0 ? null : text.ToString());
        }
        catch (JsonException ex)
        {
            // Invalid JSON throws ParseFailed straight away; this path is never retried.
            throw new ReceiptExtractionException(ReceiptExtractionException.ParseFailed, "Clauden vastausta ei voitu lukea (virheellinen JSON).", ProviderName, null, false, null, null, ex);
        }
    }
}
