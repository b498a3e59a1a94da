using System.Security.Cryptography;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// Siirtokoodista ja salasanasta johdetut avaimet (<see cref="TransferCrypto.DeriveKeys"/>).
/// Palvelulle lähtevät vain <see cref="Lookup"/> ja <see cref="AuthHash"/> (luonti) tai
/// <see cref="Auth"/> (nouto); salausavain pysyy koneella ja nollataan, kun avaimet hävitetään.
/// </summary>
public sealed class TransferKeys : IDisposable
{
    private readonly byte[] _encryptionKey;

    internal TransferKeys(string lookup, string auth, string authHash, byte[] encryptionKey)
    {
        Lookup = lookup;
        Auth = auth;
        AuthHash = authHash;
        _encryptionKey = encryptionKey;
    }

    /// <summary>Siirron tunniste palvelussa; johdetaan pelkästä koodista.</summary>
    public string Lookup { get; }

    /// <summary>Noudon todiste; johdetaan koodista ja salasanasta.</summary>
    public string Auth { get; }

    /// <summary>SHA-256 of <see cref="Auth"/>: the service stores this and checks the redeem against it.</summary>
    public string AuthHash { get; }

    internal byte[] EncryptionKey => _encryptionKey;

    public void Dispose() => CryptographicOperations.ZeroMemory(_encryptionKey);
}
