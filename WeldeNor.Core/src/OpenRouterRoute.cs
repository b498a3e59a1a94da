using System.Text.Json.Nodes;

namespace WeldeNor.Core;

/// <summary>Resolved OpenRouter endpoint: base URL, model, <c>provider</c> override and output token limit.</summary>
public sealed record OpenRouterRoute(Uri BaseUrl, string Model, JsonObject Provider, int MaxTokens);
