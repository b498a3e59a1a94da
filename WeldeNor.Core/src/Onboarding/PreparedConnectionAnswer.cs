using System.Globalization;
using System.Text.Json;

namespace WeldeNor.Core.Onboarding;

public sealed partial class PreparedConnectionClient
{
    /// <summary>
    /// Reads the proxy's answer. The answer must be for this device and this request's nonce, and a
    /// connection in it must have a well-formed id and strictly base64 pieces; anything else is
    /// <c>null</c>. The signature is checked afterwards by <see cref="Verify"/>.
    /// </summary>
    internal static Answer? ParseAnswer(string text, string deviceHash, string nonce)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var device = Text(root, "device");
            var answerNonce = Text(root, "nonce");
            var checkedText = Text(root, "checked");
            var signature = Text(root, "signature");
            if (device != deviceHash || answerNonce != nonce || checkedText is null || signature is null) return null;

            // "expected" says the sponsor has started a preparation; a missing value reads as false.
            var expected = root.TryGetProperty("expected", out var e) && e.ValueKind == JsonValueKind.True;

            SealedConnection? connection = null;
            if (root.TryGetProperty("connection", out var c) && c.ValueKind != JsonValueKind.Null)
            {
                if (c.ValueKind != JsonValueKind.Object) return null;
                var connId = Text(c, "connId");
                var wrappedKey = Text(c, "wrappedKey");
                var sealedText = Text(c, "sealed");
                if (connId is null || !ConnIdPattern.IsMatch(connId)
                    || wrappedKey is null || !Base64Pattern.IsMatch(wrappedKey)
                    || sealedText is null || !Base64Pattern.IsMatch(sealedText))
                {
                    return null;
                }

                DateTimeOffset? preparedAt = DateTimeOffset.TryParse(
                    Text(c, "preparedAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed
                    : null;
                connection = new SealedConnection(connId, wrappedKey, sealedText, preparedAt);
            }

            return new Answer(device, answerNonce, connection!, expected, checkedText, signature);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
