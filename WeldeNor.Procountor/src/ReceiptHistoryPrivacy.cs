using System.Security.Cryptography;
using System.Text;

namespace WeldeNor.Procountor;

/// <summary>
/// Kuittihistorian oma avain. Historia tallentaa kuiteista vain avaimellisia sormenjälkiä
/// (HMAC-SHA256), ja liitteiden palautustiedot sekä suojatut kopiot salataan (AES-256-GCM).
/// Avain on tietokannan vieressä (".key"), Windowsissa käyttäjän DPAPI-suojaamana.
/// </summary>
sealed class ReceiptHistoryPrivacy
{
    private const byte FormatVersion = 1;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // Kiinteä entropia erottaa avaimen muiden sovellusten DPAPI-tiedoista; se ei ole salaisuus.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldeNor/receipt-history/v1");

    private readonly string _keyPath;
    private readonly object _lock = new();
    private byte[]? _macKey;
    private byte[]? _encryptionKey;

    internal ReceiptHistoryPrivacy(string databasePath)
    {
        _keyPath = databasePath + ".key";
    }

    /// <summary>
    /// Loads the key, creating it when requireExisting is false and there is none yet. A history
    /// that already exists can only be checked with its own key, so then a missing key blocks
    /// saving instead of starting over with a new one.
    /// </summary>
    internal void Open(bool requireExisting)
    {
        lock (_lock)
        {
            if (_macKey is not null)
                return;

            byte[] secret;
            if (File.Exists(_keyPath))
            {
                secret = Unprotect(File.ReadAllBytes(_keyPath));
            }
            else if (requireExisting)
            {
                throw new IOException("Kuittihistorian avain puuttuu. Tallennus estettiin, jotta kuittia ei kirjata kahdesti.");
            }
            else
            {
                secret = RandomNumberGenerator.GetBytes(KeySize);
                DurableWrite(_keyPath, Protect(secret));
            }

            try
            {
                // Separate keys for fingerprints and for encryption, both from the one secret.
                _macKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, KeySize, info: Encoding.UTF8.GetBytes("WeldeNor|receipt-history-mac-v1"));
                _encryptionKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, KeySize, info: Encoding.UTF8.GetBytes("WeldeNor|receipt-history-encryption-v1"));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(secret);
            }
        }
    }

    /// <summary>
    /// Keyed fingerprint of a value, as 64 lower-case hex characters. The purpose keeps equal
    /// values of different kinds apart.
    /// </summary>
    internal string Token(string purpose, string value)
    {
        Open(requireExisting: true);
        var mac = HMACSHA256.HashData(_macKey!, Encoding.UTF8.GetBytes(purpose + "\n" + value));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>Fingerprint of a PDF's SHA-256, or null without one.</summary>
    internal string? Pdf(string? sha256)
        => ReceiptHistoryDatabase.NormalizeSha(sha256) is { } sha ? Token("pdf", sha) : null;

    /// <summary>
    /// Fingerprint of the receipt details: vendor, date and total, and the currency unless loose.
    /// Null when the vendor or the date is missing, since such details identify nothing.
    /// </summary>
    internal string? Details(string? vendor, string? date, decimal total, string? currency, bool loose)
    {
        var normalizedVendor = ReceiptHistoryDatabase.NormalizeVendor(vendor);
        if (normalizedVendor is null || string.IsNullOrWhiteSpace(date))
            return null;

        var details = normalizedVendor + "|" + date.Trim() + "|" + ReceiptHistoryDatabase.TotalKey(total);
        return loose
            ? Token("details-any-currency", details)
            : Token("details", details + "|" + (ReceiptHistoryDatabase.NormalizeCurrency(currency) ?? "-"));
    }

    /// <summary>
    /// AES-256-GCM: version byte, 12-byte nonce, ciphertext, 16-byte tag. The context is the
    /// associated data, so data encrypted for one entry does not open as another's.
    /// </summary>
    internal byte[] Encrypt(byte[] plaintext, string context)
    {
        Open(requireExisting: true);
        var output = new byte[1 + NonceSize + plaintext.Length + TagSize];
        output[0] = FormatVersion;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_encryptionKey!, TagSize);
        aes.Encrypt(nonce, plaintext, output.AsSpan(1 + NonceSize, plaintext.Length), output.AsSpan(1 + NonceSize + plaintext.Length, TagSize), Encoding.UTF8.GetBytes(context));
        return output;
    }

    internal byte[] Decrypt(byte[] data, string context)
    {
        Open(requireExisting: true);
        if (data.Length < 1 + NonceSize + TagSize || data[0] != FormatVersion)
            throw new IOException("Kuittihistorian suojattu tieto on vioittunut. Tallennus estettiin.");

        var length = data.Length - 1 - NonceSize - TagSize;
        var plaintext = new byte[length];
        try
        {
            using var aes = new AesGcm(_encryptionKey!, TagSize);
            aes.Decrypt(data.AsSpan(1, NonceSize), data.AsSpan(1 + NonceSize, length), data.AsSpan(1 + NonceSize + length, TagSize), plaintext, Encoding.UTF8.GetBytes(context));
            return plaintext;
        }
        catch (CryptographicException exception)
        {
            throw new IOException("Kuittihistorian suojattua tietoa ei voitu avata. Tallennus estettiin.", exception);
        }
    }

    /// <summary>Writes through <see cref="AtomicFile"/>, so a crash leaves either the old or the new file.</summary>
    internal static void DurableWrite(string path, byte[] contents) => AtomicFile.WriteAllBytes(path, contents);

    private static byte[] Protect(byte[] secret)
        => OperatingSystem.IsWindows()
            ? ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser)
            : (byte[])secret.Clone();

    private byte[] Unprotect(byte[] stored)
    {
        byte[] secret;
        try
        {
            secret = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser)
                : (byte[])stored.Clone();
        }
        catch (CryptographicException exception)
        {
            // DPAPI opens the key only for the Windows user who made it.
            throw new IOException("Kuittihistorian avainta ei voitu avata tällä Windows-käyttäjällä. Tallennus estettiin.", exception);
        }

        if (secret.Length != KeySize)
            throw new IOException("Kuittihistorian avain on vioittunut. Tallennus estettiin.");
        return secret;
    }
}
