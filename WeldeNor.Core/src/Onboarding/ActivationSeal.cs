using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WeldeNor.Core.Onboarding;

/// <summary>
/// One Procountor activation's own key pair: the P-256 private scalar (32 bytes) and the
/// uncompressed public point (65 bytes), both Base64. Only the public key leaves the device.
/// </summary>
public sealed record ActivationKeyPair(string PrivateKey, string PublicKey)
{
    /// <summary>
    /// Leaves out the private key, so logging the pair never writes it.
    /// </summary>
    public override string ToString() => "ActivationKeyPair { PublicKey = " + PublicKey + " }";
}

/// <summary>
/// The sealed answer of a Procountor activation: the service encrypts the approved companies and
/// their API keys to the device's one-time public key, in the format of <see cref="ConnectionSeal"/>
/// (ECDH P-256, HKDF-SHA256, AES-256-GCM) under its own labels, so only this device can open it.
/// </summary>
public static class ActivationSeal
{
    public const byte FormatVersion = 1;

    /// <summary>HKDF info string deriving the sealing key from the ECDH shared secret.</summary>
    public const string SealInfo = "WeldeNor|procountor-activation-v1";

    /// <summary>A fresh key pair for one activation.</summary>
    public static ActivationKeyPair GenerateKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var parameters = ecdh.ExportParameters(includePrivateParameters: true);
        try
        {
            var q = new byte[ConnectionSeal.PublicKeySize];
            q[0] = 0x04;
            parameters.Q.X!.CopyTo(q, 1);
            parameters.Q.Y!.CopyTo(q, 1 + ConnectionSeal.PrivateKeySize);
            return new ActivationKeyPair(Convert.ToBase64String(parameters.D!), Convert.ToBase64String(q));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(parameters.D);
        }
    }

    /// <summary>
    /// Opens a sealed result with the activation's keys. Null when the keys or the seal are not of
    /// the format, the seal was made for another activation or key, or the payload names no
    /// usable company.
    /// </summary>
    public static OpenedActivation? Open(ActivationKeyPair keys, string activationId, string sealedResult)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var d = FromBase64(keys.PrivateKey, ConnectionSeal.PrivateKeySize);
        var q = FromBase64(keys.PublicKey, ConnectionSeal.PublicKeySize);
        var sealedBytes = FromBase64(sealedResult?.Trim(), null);
        // The same minimum as ConnectionSeal.Open: version byte, ephemeral point, nonce and tag
        // with at least a byte of ciphertext.
        if (d is null || q is null || q[0] != 0x04 || string.IsNullOrEmpty(activationId)
            || sealedBytes is null || sealedBytes.Length < 96 || sealedBytes.Length > ConnectionSeal.MaxSealedSize
            || sealedBytes[0] != FormatVersion)
        {
            return null;
        }

        byte[]? plaintext = null;
        try
        {
            plaintext = ConnectionSeal.Unseal(d, q, Encoding.UTF8.GetBytes(SealInfo + "|" + activationId), SealInfo, sealedBytes);
            return plaintext is null ? null : ParsePayload(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(d);
            // The payload holds the API keys, so it is wiped once read.
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>
    /// {"v":1,"environment":"production"|"test","companies":[{"companyId":..,"companyName":..,"apiKey":..}]}.
    /// Companies without a positive id or a key are dropped.
    /// </summary>
    private static OpenedActivation? ParsePayload(byte[] plaintext)
    {
        try
        {
            using var document = JsonDocument.Parse(plaintext);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var number) || number != FormatVersion
                || Text(root, "environment") is not ("production" or "test")
                || !root.TryGetProperty("companies", out var companies) || companies.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var list = new List<ActivatedCompanyKey>();
            foreach (var company in companies.EnumerateArray())
            {
                if (company.ValueKind == JsonValueKind.Object
                    && company.TryGetProperty("companyId", out var id) && id.ValueKind == JsonValueKind.Number
                    && id.TryGetInt64(out var companyId) && companyId > 0
                    && Text(company, "apiKey")?.Trim() is { Length: > 0 } apiKey)
                {
                    var name = Text(company, "companyName")?.Trim();
                    list.Add(new ActivatedCompanyKey(companyId, string.IsNullOrEmpty(name) ? null : name, apiKey));
                }
            }

            return list.Count == 0 ? null : new OpenedActivation(Text(root, "environment")!, list);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static byte[]? FromBase64(string? text, int? length)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > ConnectionSeal.MaxSealedSize * 2)
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(text);
            return length is null || bytes.Length == length ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>What a sealed activation result holds: the environment it was made for and the companies.</summary>
public sealed record OpenedActivation(string Environment, IReadOnlyList<ActivatedCompanyKey> Companies)
{
    public override string ToString() => $"OpenedActivation {{ Environment = {Environment}, Companies = {Companies.Count} }}";
}

/// <summary>One approved company and its API key.</summary>
public sealed record ActivatedCompanyKey(long CompanyId, string? CompanyName, string ApiKey)
{
    /// <summary>Only the id is printed; the API key stays out of text output.</summary>
    public override string ToString() => $"ActivatedCompanyKey {{ CompanyId = {CompanyId} }}";
}
