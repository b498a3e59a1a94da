using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// One accepted OpenRouter answer: the receipt, the model OpenRouter reported and the tokens used
/// (summed over the local retries; null when OpenRouter reported none).
/// </summary>
internal sealed record OpenRouterExtraction(
    ReceiptData Receipt,
    string? Model,
    int? PromptTokens,
    int? CompletionTokens);
