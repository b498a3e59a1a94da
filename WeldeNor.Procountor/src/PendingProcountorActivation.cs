using System.Globalization;
using System.Text.Json;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Procountor;

public sealed partial record PendingProcountorActivation
{
    /// <summary>
    /// Reads what <see cref="Serialize"/> wrote. Null for an empty value and for one that is not of
    /// that form, including a link that is not a Procountor address.
    /// </summary>
    public static PendingProcountorActivation? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Only version 1 is read; a missing or different version gives null, so another format
            // is never misread as this one.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var number)
                || number != 1)
            {
                return null;
            }

            string? Text(string name) =>
                root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

            // Each required field must be present and non-empty, so one bad field discards the
            // whole stored link.
            if (Text("activationId") is not { Length: > 0 } activationId
                || Text("pollSecret") is not { Length: > 0 } pollSecret
                || !GartaRoProcountorActivationClient.TryParseActivationUrl(Text("activationUrl"), out var activationUrl)
                || !DateTimeOffset.TryParse(Text("expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiresAt)
                || Text("privateKey") is not { Length: > 0 } privateKey
                || Text("publicKey") is not { Length: > 0 } publicKey)
            {
                return null;
            }

            // A missing or unreadable receipt time becomes null instead of failing the parse;
            // staleness then counts from the link's expiry.
            DateTimeOffset? receivedAt =
                DateTimeOffset.TryParse(Text("receivedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var received)
                    ? received
                    : null;
            var start = new ProcountorActivationStart(
                activationId, pollSecret, activationUrl, expiresAt, new ActivationKeyPair(privateKey, publicKey), Text("environment"));

            // requestApproval is true only for a JSON true; a missing or other value reads as
            // false.
            return new PendingProcountorActivation(
                start,
                root.TryGetProperty("requestApproval", out var approval) && approval.ValueKind == JsonValueKind.True,
                Text("sealed"),
                receivedAt);
        }
        catch (JsonException)
        {
            // Malformed JSON reads as no pending link instead of throwing.
            return null;
        }
    }
}
