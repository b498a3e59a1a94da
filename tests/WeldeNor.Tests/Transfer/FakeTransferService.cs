/*
 * Provides an in-memory HTTP handler that stands in for the transfer service. Every request body
 * is parsed as a JSON object and logged to Requests with its path and bearer token. The request is
 * then dispatched on the path alone. Entries in _stored live only as long as the handler instance,
 * so create, redeem and cancel must go through one instance to see each other's effects.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeNor.Tests.Transfer;

/// <summary>
/// The transfer endpoints as TransferClient reads them: create keeps the payload under the lookup
/// with the auth hash, redeem checks the auth against it and hands the payload out once, cancel
/// deletes with the cancel token.
/// </summary>
internal sealed class FakeTransferService : HttpMessageHandler
{
    /// <summary>
    /// Keyed by the lookup. A second create with the same lookup overwrites the entry and its
    /// cancel token.
    /// </summary>
    private readonly Dictionary<string, (string AuthHash, string Payload, string CancelToken)> _stored = new();

    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddDays(7);
    public List<(string Path, JsonObject Body, string? Bearer)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Every path, the unknown ones included, is parsed as a JSON object with a lookup before
        // the switch runs.
        var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
        Requests.Add((request.RequestUri!.AbsolutePath, body, request.Headers.Authorization?.Parameter));
        var lookup = (string)body["lookup"]!;
        switch (request.RequestUri.AbsolutePath)
        {
            case "/api/weldenor/transfer":
                var token = Guid.NewGuid().ToString("N");
                _stored[lookup] = ((string)body["authHash"]!, (string)body["payload"]!, token);
                return Json(HttpStatusCode.OK, new { expiresAt = ExpiresAt, cancelToken = token, deviceSwap = body["acceptDeviceSwap"]!.GetValue<bool>() });
            case "/api/weldenor/transfer/redeem":
                if (!_stored.TryGetValue(lookup, out var found))
                    return Json(HttpStatusCode.NotFound, new { error = "not_found" });
                // The hex auth is hashed with SHA-256 and compared as lowercase hex, so the stored
                // authHash must be exactly that form to match.
                var hash = Convert.ToHexStringLower(SHA256.HashData(Convert.FromHexString((string)body["auth"]!)));
                if (hash != found.AuthHash)
                    return Json(HttpStatusCode.Forbidden, new { error = "wrong_secret", attemptsLeft = 2 });
                // The entry is removed before the payload is returned, so a second redeem gets
                // not_found.
                _stored.Remove(lookup);
                return Json(HttpStatusCode.OK, new { payload = found.Payload, createdAt = "2026-05-25T08:00:00Z" });
            case "/api/weldenor/transfer/cancel":
                // The lookup and the matching cancel token are both needed. A wrong token answers
                // not_found, just like a missing entry, and leaves the entry stored.
                if (!_stored.TryGetValue(lookup, out var pending) || pending.CancelToken != (string)body["cancelToken"]!)
                    return Json(HttpStatusCode.NotFound, new { error = "not_found" });
                _stored.Remove(lookup);
                return Json(HttpStatusCode.OK, new { });
            default:
                return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }

    /// <summary>
    /// Serializes with default options, so property names stay as written in the anonymous objects.
    /// </summary>
    internal static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
}
