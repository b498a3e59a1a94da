using System.Security.Cryptography;
using System.Text;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// Siirtopaketin salaus. Koodin salaisuus (15 tavua) ja salasana (PBKDF2-SHA256, 600 000 kierrosta)
/// yhdessä avaavat paketin; palvelu näkee vain tunnisteen, todisteen tiivisteen ja salatun paketin.
/// Paketti: versiotavu, 12 tavun nonce, 16 tavun tunniste ja AES-256-GCM-salattu sisältö.
/// </summary>
public static class TransferCrypto
{
    public const int MinPasswordLength = 8;
    private const int Iterations = 600_000;
    private const byte EnvelopeVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Unicode NFC and trimmed, so the same password typed differently derives the same keys.</summary>
    public static string NormalizePassword(string? password) =>
        (password ?? string.Empty).Normalize(NormalizationForm.FormC).Trim();

    public static bool IsAcceptablePassword(string? password) =>
        NormalizePassword(password).Length >= MinPasswordLength;

    /// <summary>Hidas (PBKDF2): kutsu muualta kuin käyttöliittymän säikeestä.</summary>
    public static TransferKeys DeriveKeys(string code, string password)
    {
        var secret = TransferCode.ToSecret(code);
        var stretched = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(NormalizePassword(password)), secret, Iterations, HashAlgorithmName.SHA256, 32);
        var master = secret.Concat(stretched).ToArray();
        try
        {
            var lookup = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 16, info: Encoding.UTF8.GetBytes("WeldeNor/transfer/lookup"));
            var auth = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, info: Encoding.UTF8.GetBytes("WeldeNor/transfer/auth"));
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, info: Encoding.UTF8.GetBytes("WeldeNor/transfer/key"));
            return new TransferKeys(
                Convert.ToHexStringLower(lookup),
                Convert.ToHexStringLower(auth),
                Convert.ToHexStringLower(SHA256.HashData(auth)),
                key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
            CryptographicOperations.ZeroMemory(stretched);
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>Salaa paketin; tunniste on mukana lisätietona, joten paketti aukeaa vain omalla tunnisteellaan.</summary>
    public static byte[] Seal(byte[] plaintext, TransferKeys keys)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(keys);
        var envelope = new byte[1 + NonceSize + TagSize + plaintext.Length];
        envelope[0] = EnvelopeVersion;
        var nonce = envelope.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(keys.EncryptionKey, TagSize);
        aes.Encrypt(nonce, plaintext, envelope.AsSpan(1 + NonceSize + TagSize), envelope.AsSpan(1 + NonceSize, TagSize),
            Encoding.UTF8.GetBytes(keys.Lookup));
        return envelope;
    }

    /// <summary>Avaa paketin; väärä avain, muu versio tai muutettu sisältö heittää <see cref="CryptographicException"/>.</summary>
    public static byte[] Open(byte[] envelope, TransferKeys keys)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(keys);
        if (envelope.Length < 1 + NonceSize + TagSize || envelope[0] != EnvelopeVersion)
        {
            throw new CryptographicException("Siirtopaketin muoto ei kelpaa.");
        }
        var plaintext = new byte[envelope.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(keys.EncryptionKey, TagSize);
        aes.Decrypt(envelope.AsSpan(1, NonceSize), envelope.AsSpan(1 + NonceSize + TagSize), envelope.AsSpan(1 + NonceSize, TagSize),
            plaintext, Encoding.UTF8.GetBytes(keys.Lookup));
        return plaintext;
    }
}
