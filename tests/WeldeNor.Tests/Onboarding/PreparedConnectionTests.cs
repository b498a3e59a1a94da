/*
 * Tests the prepared-connection fetch and the sealed-connection opener without a real service or
 * valid sealed data. Client points a PreparedConnectionClient at a ServiceStub route with the
 * built-in public key. Answer builds a stub that reads the nonce from the posted JSON and replies
 * with a connection payload. Unopenable supplies pieces that parse but stay closed. The fetch
 * tests check the status, the problem text and the body the stub last received, and the last test
 * steps ConnectionSeal.Open through each failure status in turn.
 */
using System.Net;
using System.Text.Json;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Tests.Licensing;

namespace WeldeNor.Tests.Onboarding;

public class PreparedConnectionTests
{
    /// <summary>
    /// Generated once for the whole class, so every test fetches and opens with the same key.
    /// </summary>
    private static readonly string Key = LicenseKey.Generate();
    private const string ConnId = "0123456789abcdef0123456789abcdef";

    /// <summary>Well-formed pieces that no licence key opens.</summary>
    internal static SealedConnection Unopenable(byte version = 1)
    {
        var wrapped = new byte[126];
        var sealedBytes = new byte[120];
        // Only the first byte of each piece is set. It carries the version that Open compares, so
        // passing 2 gives UnsupportedVersion.
        wrapped[0] = sealedBytes[0] = version;
        return new SealedConnection(ConnId, Convert.ToBase64String(wrapped), Convert.ToBase64String(sealedBytes), null);
    }

    private static PreparedConnectionClient Client(ServiceStub service) =>
        new(service.Client(), new Uri(ServiceStub.BaseUri, "api/weldenor/connection"), PreparedConnectionClient.PublicKeyPem, TestData.Device);

    /// <summary>The proxy's answer for this request, with a signature the baked-in key does not accept.</summary>
    private static ServiceStub Answer(bool sameNonce = true) => new((_, body) =>
    {
        // Reads the nonce the client sent so the reply can echo it back. With sameNonce false, a
        // fresh nonce is returned instead.
        var nonce = JsonDocument.Parse(body).RootElement.GetProperty("nonce").GetString();
        var connection = Unopenable();
        return ServiceStub.Reply(HttpStatusCode.OK, JsonSerializer.Serialize(new
        {
            device = TestData.Device,
            nonce = sameNonce ? nonce : GartaRo.NewNonce(),
            connection = new { connId = connection.ConnId, wrappedKey = connection.WrappedKey, @sealed = connection.Sealed },
            expected = true,
            @checked = "2026-01-15T10:00:00Z",
            signature = Convert.ToBase64String(new byte[64]),
        }));
    });

    [Theory]
    [InlineData(true, "valtenor.ai:n vastausta ei voitu varmentaa")]
    [InlineData(false, "valtenor.ai:n vastausta ei voitu lukea")]
    public async Task Connection_answer_that_does_not_verify_is_not_used(bool sameNonce, string problem)
    {
        var service = Answer(sameNonce);

        var result = await Client(service).FetchAsync(Key);

        Assert.Equal(PreparedConnectionFetchStatus.Unavailable, result.Status);
        Assert.Null(result.Connection);
        // A mismatched nonce and a rejected signature give different problem texts. Both leave the
        // status Unavailable and the connection null.
        Assert.Equal(problem, result.Problem);
        var sent = JsonDocument.Parse(service.LastBody).RootElement;
        // The request carries the licence key in its normalized form, not as it was generated.
        Assert.Equal(LicenseKey.Normalize(Key), sent.GetProperty("license").GetString());
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, PreparedConnectionFetchStatus.None)]
    [InlineData(HttpStatusCode.BadGateway, PreparedConnectionFetchStatus.Unavailable)]
    public async Task Service_refusals_map_to_fetch_status(HttpStatusCode status, PreparedConnectionFetchStatus expected)
    {
        // A 404 maps to None, meaning nothing is prepared. A 502 maps to Unavailable, meaning the
        // fetch could not be done.
        Assert.Equal(expected, (await Client(ServiceStub.Json(status, "")).FetchAsync(Key)).Status);
    }

    [Fact]
    public void Sealed_connection_opens_only_with_its_key()
    {
        Assert.Equal(ConnectionOpenStatus.WrongKey, ConnectionSeal.Open(Key, Unopenable()).Status);
        Assert.Equal(ConnectionOpenStatus.InvalidLicenseKey, ConnectionSeal.Open("P2A-1", Unopenable()).Status);
        Assert.Equal(ConnectionOpenStatus.UnsupportedVersion, ConnectionSeal.Open(Key, Unopenable(version: 2)).Status);
        // Each with-copy changes one field, so each InvalidFormat result comes from that field
        // alone.
        Assert.Equal(ConnectionOpenStatus.InvalidFormat, ConnectionSeal.Open(Key, Unopenable() with { ConnId = "ABC" }).Status);
        Assert.Equal(ConnectionOpenStatus.InvalidFormat, ConnectionSeal.Open(Key, Unopenable() with { Sealed = "not base64!" }).Status);
        Assert.Null(ConnectionSeal.Open(Key, Unopenable()).Connection);
    }
}
