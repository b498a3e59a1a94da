/*
 * Opens a one-time connection invitation in two layers and returns a status with the prepared
 * connection. Open checks the typed license code, the connId and both base64 blobs in a fixed
 * order, so each kind of bad input maps to its own status. Unwrap then derives an AES-GCM key from
 * the canonical code and connId and decrypts the recipient key pair. Unseal uses that pair in ECDH
 * with the ephemeral point to decrypt the payload, and ParsePayload validates its JSON. Every
 * intermediate secret buffer is zeroed once its step finishes, whether it succeeded or failed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.Onboarding;

/// <summary>
/// Opening the one-time connection invitation.
/// </summary>
/// <remarks>
/// The format is ECDH P-256, HKDF-SHA256, AES-256-GCM applied to a prepared connection. The wrapped key
/// holds the recipient key pair, encrypted under a key derived from the license code and the connId; the
/// sealed payload is encrypted to that key pair. Neither part can open anything alone:
/// a leaked link is useless without the code, and a leaked code is useless without the link.
/// </remarks>
public static class ConnectionSeal
{
    public const byte FormatVersion = 1;

    /// <summary>HKDF salt string deriving the 256-bit wrapping key from the canonical license code.</summary>
    public const string KeyInfo = "WeldeNor|connection-key-v1";

    /// <summary>HKDF info string deriving the sealing key from the ECDH shared secret.</summary>
    public const string SealInfo = "WeldeNor|connection-v1";

    internal const int NonceSize = 12;
    internal const int TagSize = 16;
    internal const int PrivateKeySize = 32;
    internal const int PublicKeySize = 65;
    /// <summary>
    /// The actual byte order is version, nonce, ciphertext of d and Q (97 bytes), tag, so the tag
    /// starts at offset 110.
    /// </summary>
    internal const int WrappedKeySize = 1 + NonceSize + PrivateKeySize + TagSize + PublicKeySize;   // 126
    /// <summary>
    /// Caps the decoded sealed blob; FromBase64 also rejects text longer than twice this before
    /// decoding.
    /// </summary>
    internal const int MaxSealedSize = 16 * 1024;

    /// <summary>
    /// Exactly 32 lowercase hex characters; uppercase or surrounding whitespace is rejected, and
    /// the same string feeds the wrap key, both AADs and the fingerprint.
    /// </summary>
    private static readonly Regex ConnIdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    /// <inheritdoc cref="Open(string, string, string, string)" />
    public static ConnectionOpenResult Open(string? licenseKey, SealedConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return Open(licenseKey, connection.ConnId, connection.WrappedKey, connection.Sealed);
    }

    /// <summary>
    /// Opens a sealed connection given the code the user typed.
    /// </summary>
    /// <remarks>
    /// A wrong code and a swapped id are deliberately indistinguishable from the outside: both fail the
    /// key wrap with one result.
    /// </remarks>
    public static ConnectionOpenResult Open(string? licenseKey, string? connId, string? wrappedKey, string? sealedConnection)
    {
        if (!LicenseKey.TryNormalize(licenseKey, out var canonicalKey))
        {
            return Fail(ConnectionOpenStatus.InvalidLicenseKey);
        }

        if (connId is null || !ConnIdPattern.IsMatch(connId))
        {
            return Fail(ConnectionOpenStatus.InvalidFormat);
        }

        var wrappedBytes = FromBase64(wrappedKey);
        var sealedBytes = FromBase64(sealedConnection);
        // Null means missing, blank, oversized or non-base64 text; all of these are reported as
        // InvalidFormat.
        if (wrappedBytes is null || sealedBytes is null || sealedBytes.Length > MaxSealedSize)
        {
            return Fail(ConnectionOpenStatus.InvalidFormat);
        }

        // Guards the [0] indexing below, since an empty decoded array would otherwise throw.
        if (wrappedBytes.Length == 0 || sealedBytes.Length == 0)
        {
            return Fail(ConnectionOpenStatus.InvalidFormat);
        }

        // The version is checked before the exact sizes, so a blob from another format version
        // reports UnsupportedVersion whatever its length.
        if (wrappedBytes[0] != FormatVersion || sealedBytes[0] != FormatVersion)
        {
            return Fail(ConnectionOpenStatus.UnsupportedVersion);
        }

        // Version, ephemeral point, nonce and tag take 94 bytes, so a sealed blob under 96 bytes
        // would leave fewer than two ciphertext bytes.
        if (wrappedBytes.Length != WrappedKeySize || sealedBytes.Length < 96)
        {
            return Fail(ConnectionOpenStatus.InvalidFormat);
        }

        byte[]? concatenated = null;
        byte[]? plaintext = null;
        try
        {
            concatenated = Unwrap(canonicalKey!, connId, wrappedBytes);
            if (concatenated is null)
            {
                return Fail(ConnectionOpenStatus.WrongKey);
            }

            // Both spans view the unwrapped buffer, which the finally block zeroes; they must not
            // be used after Open returns.
            var d = concatenated.AsSpan(0, PrivateKeySize);
            var q = concatenated.AsSpan(PrivateKeySize, PublicKeySize);
            // Decryption succeeded but the public key is not an uncompressed point, so this is
            // reported the same way as a failed unwrap.
            if (q[0] != 0x04)
            {
                return Fail(ConnectionOpenStatus.WrongKey);
            }

            plaintext = Unseal(d, q, SealAad(connId), SealInfo, sealedBytes);
            if (plaintext is null)
            {
                return Fail(ConnectionOpenStatus.SealBroken);
            }

            // The fingerprint is taken from the connId and the original base64 text, not the
            // decoded bytes.
            var fingerprint = SealedConnection.FingerprintOf(connId, sealedConnection!);
            var prepared = ParsePayload(plaintext, fingerprint);
            if (prepared is null)
            {
                return Fail(ConnectionOpenStatus.InvalidPayload);
            }

            return new ConnectionOpenResult(ConnectionOpenStatus.Opened, prepared);
        }
        finally
        {
            if (concatenated is not null)
            {
                CryptographicOperations.ZeroMemory(concatenated);
            }

            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>HKDF-SHA256 of the canonical license code, with the connId as the info.</summary>
    internal static byte[] DeriveWrapKey(string canonicalKey, string connId)
    {
        var ikm = Encoding.UTF8.GetBytes(canonicalKey);
        try
        {
            // The 32-byte output length reuses PrivateKeySize, and KeyInfo is passed as the HKDF
            // salt with the connId as info, so a different connId yields an unrelated key.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, PrivateKeySize, Encoding.UTF8.GetBytes(KeyInfo), Encoding.UTF8.GetBytes(connId));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    /// <summary>HKDF-SHA256 over the ECDH shared secret, bound to both public keys and the caller-supplied info label.</summary>
    internal static byte[] DeriveSealKey(byte[] shared, ReadOnlySpan<byte> ephemeralPublic, ReadOnlySpan<byte> q, string info = SealInfo)
    {
        // The 130-byte salt is the ephemeral point followed by Q, binding the key to both public
        // keys in that order; swapping them derives a different key.
        var salt = new byte[PublicKeySize * 2];
        ephemeralPublic.CopyTo(salt);
        q.CopyTo(salt.AsSpan(PublicKeySize));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, PrivateKeySize, salt, Encoding.UTF8.GetBytes(info));
    }

    /// <summary>AAD binding the key wrap to the connId, so a wrapped key cannot be replayed with another.</summary>
    internal static byte[] KeyAad(string connId) => Encoding.UTF8.GetBytes("WeldeNor|connection-key-v1|" + connId);

    /// <summary>AAD binding the sealed connection to the connId and the format version.</summary>
    internal static byte[] SealAad(string connId) => Encoding.UTF8.GetBytes("WeldeNor|connection-v1|" + connId);

    /// <summary>
    /// Splits an uncompressed point 0x04 || X || Y into 32-byte coordinates, X at bytes 1–32 and Y
    /// at 33–64. When d is empty, D stays null and the parameters describe a public key only.
    /// </summary>
    internal static ECParameters Parameters(ReadOnlySpan<byte> q, ReadOnlySpan<byte> d = default)
    {
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = q.Slice(1, PrivateKeySize).ToArray(),
                Y = q.Slice(1 + PrivateKeySize, PrivateKeySize).ToArray(),
            },
            D = d.IsEmpty ? null : d.ToArray(),
        };
    }

    /// <summary>
    /// Returns the 97-byte d || Q buffer, which the caller must zero, or null when the code, connId
    /// or AAD does not match. A failed tag check leaves no plaintext behind.
    /// </summary>
    private static byte[]? Unwrap(string canonicalKey, string connId, byte[] wrapped)
    {
        var wrapKey = DeriveWrapKey(canonicalKey, connId);
        var plaintext = new byte[PrivateKeySize + PublicKeySize];
        try
        {
            using var aesGcm = new AesGcm(wrapKey, TagSize);
            aesGcm.Decrypt(
                wrapped.AsSpan(1, NonceSize),
                wrapped.AsSpan(1 + NonceSize, plaintext.Length),
                wrapped.AsSpan(1 + NonceSize + plaintext.Length, TagSize),
                plaintext,
                KeyAad(connId));
            return plaintext;
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>
    /// ECDH on the decoded point, HKDF and AES-GCM; null on any failure.
    /// </summary>
    internal static byte[]? Unseal(ReadOnlySpan<byte> d, ReadOnlySpan<byte> q, byte[] aad, string info, byte[] sealedBytes)
    {
        // Sealed layout: version, 65-byte ephemeral point, 12-byte nonce, ciphertext, 16-byte tag.
        var ephemeralPublic = sealedBytes.AsSpan(1, PublicKeySize);
        if (ephemeralPublic[0] != 0x04)
        {
            return null;
        }

        // Everything after the 94 fixed bytes is ciphertext; for example, a 200-byte blob gives
        // ctLen = 106.
        var ctLen = sealedBytes.Length - 1 - PublicKeySize - NonceSize - TagSize;
        byte[]? shared = null;
        byte[]? sealKey = null;
        // Kept outside the try so the finally block can zero the copy of d that Parameters made.
        ECParameters recipient = default;
        var plaintext = new byte[ctLen];
        try
        {
            recipient = Parameters(q, d);
            using var recipientDh = ECDiffieHellman.Create(recipient);
            using var ephemeralDh = ECDiffieHellman.Create(Parameters(ephemeralPublic));

            // DeriveKeyFromHash returns SHA-256 of the raw ECDH secret, which then serves as HKDF
            // input keying material.
            shared = recipientDh.DeriveKeyFromHash(ephemeralDh.PublicKey, HashAlgorithmName.SHA256);
            sealKey = DeriveSealKey(shared, ephemeralPublic, q, info);

            var offset = 1 + PublicKeySize;
            using var aesGcm = new AesGcm(sealKey, TagSize);
            aesGcm.Decrypt(
                sealedBytes.AsSpan(offset, NonceSize),
                sealedBytes.AsSpan(offset + NonceSize, ctLen),
                sealedBytes.AsSpan(offset + NonceSize + ctLen, TagSize),
                plaintext,
                aad);
            return plaintext;
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or PlatformNotSupportedException)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            return null;
        }
        finally
        {
            if (shared is not null)
            {
                CryptographicOperations.ZeroMemory(shared);
            }

            if (sealKey is not null)
            {
                CryptographicOperations.ZeroMemory(sealKey);
            }

            if (recipient.D is not null)
            {
                CryptographicOperations.ZeroMemory(recipient.D);
            }
        }
    }

    /// <summary>
    /// Returns null unless the root is an object with "v" equal to 1, an environment of
    /// "production" or "test", a positive int64 companyId and a non-blank apiKey. companyName and
    /// preparedAt are optional.
    /// </summary>
    private static PreparedConnection? ParsePayload(byte[] plaintext, string fingerprint)
    {
        try
        {
            using var document = JsonDocument.Parse(plaintext);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!document.RootElement.TryGetProperty("v", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var number)
                || number != FormatVersion)
            {
                return null;
            }

            PreparedConnectionEnvironment? environment = Text(document.RootElement, "environment") switch
            {
                "production" => PreparedConnectionEnvironment.Production,
                "test" => PreparedConnectionEnvironment.Test,
                _ => null,
            };
            if (environment is null)
            {
                return null;
            }

            if (!document.RootElement.TryGetProperty("companyId", out var id)
                || id.ValueKind != JsonValueKind.Number
                || !id.TryGetInt64(out var companyId)
                || companyId <= 0)
            {
                return null;
            }

            var apiKey = Text(document.RootElement, "apiKey")?.Trim();
            if (string.IsNullOrEmpty(apiKey))
            {
                return null;
            }

            var companyName = Text(document.RootElement, "companyName");
            // Each run of control characters becomes one space, then the result is trimmed; for
            // example, "Acme\r\nOy " becomes "Acme Oy".
            companyName = companyName is null
                ? null
                : Regex.Replace(companyName, @"\p{Cc}+", " ").Trim();
            if (companyName is { Length: > 200 })
            {
                companyName = companyName[..200];
            }

            // A missing or unparseable value yields null instead of failing the payload; a time
            // with no offset is read as UTC.
            DateTimeOffset? preparedAt = DateTimeOffset.TryParse(
                    Text(document.RootElement, "preparedAt"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsed)
                ? parsed
                : null;

            return new PreparedConnection(
                environment.Value,
                companyId,
                string.IsNullOrEmpty(companyName) ? null : companyName,
                apiKey,
                preparedAt,
                fingerprint);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static byte[]? FromBase64(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxSealedSize * 2)
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static ConnectionOpenResult Fail(ConnectionOpenStatus status)
        => new(status, null);
}
