using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Koneen WeldeNor-lisenssi Windowsin rekisterissä (<c>HKLM</c>, 64-bittinen näkymä).
/// Avain tallennetaan <see cref="ProtectedData"/>-DPAPIlla koneen laajuudessa salattuna,
/// joten rekisteristä kopioitu arvo ei kelpaa toisella koneella.
/// </summary>
public static class MachineLicense
{
    /// <summary>Rekisteriavain ohjelman omassa alikansiossa.</summary>
    public const string RegistryPath = @"SOFTWARE\WeldeNor";

    /// <summary>Arvon nimi alikansiossa.</summary>
    public const string ValueName = "LicenseKey";

    /// <summary>Salatun arvon etuliite.</summary>
    public const string Prefix = "dpapim:";

    /// <summary>Y-tunnuksen arvon nimi alikansiossa.</summary>
    public const string BusinessIdValueName = "LicenseBusinessId";

    /// <summary>DPAPIn lisäentropia.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldeNor/machine-license/v1");

    /// <summary>Normalisoi avaimen ja salaa sen tallennettavaan muotoon.</summary>
    [SupportedOSPlatform("windows")]
    public static string Protect(string licenseKey)
    {
        // Only the canonical form is encrypted, so Unprotect returns the same spelling whatever
        // the user typed.
        string canonical = LicenseKey.Normalize(licenseKey)
            ?? throw new ArgumentException("Lisenssiavain ei ole oikeaa muotoa.", nameof(licenseKey));
        // LocalMachine scope lets any account on this machine decrypt the value. The entropy must
        // match in Unprotect, or decryption fails.
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(canonical), Entropy,
            DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// <see cref="Protect"/>n käänteinen: palauttaa normalisoidun avaimen, tai <c>null</c>,
    /// jos arvoa ei ole, sen etuliite puuttuu tai sitä ei voi purkaa.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? Unprotect(string? stored)
    {
        // Values without the prefix, such as plain text, are treated as missing and are never
        // decrypted.
        if (stored is null || !stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            byte[] cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            // Decrypted text is checked again, so a key that fails its checksum still gives null.
            return LicenseKey.Normalize(Encoding.UTF8.GetString(plain));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Tallentaa avaimen ilman Y-tunnusta.</summary>
    [SupportedOSPlatform("windows")]
    public static void Write(string licenseKey)
    {
        Write(licenseKey, null);
    }

    /// <summary>Tallentaa salatun avaimen ja kelvollisen Y-tunnuksen; muuten Y-tunnus poistetaan.</summary>
    [SupportedOSPlatform("windows")]
    public static void Write(string licenseKey, string? businessId)
    {
        // Protect runs before the registry is opened, so an invalid key throws without writing
        // anything.
        string stored = Protect(licenseKey);
        using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey key = hive.CreateSubKey(RegistryPath, writable: true);
        key.SetValue(ValueName, stored, RegistryValueKind.String);
        // An invalid or missing business ID removes any stored one, so the stored ID never belongs
        // to an earlier key.
        if (BusinessId.TryNormalize(businessId, out string? canonical))
        {
            key.SetValue(BusinessIdValueName, canonical, RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue(BusinessIdValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>Lukee tallennetun Y-tunnuksen, tai <c>null</c>, jos sitä ei ole tai sitä ei voi lukea.</summary>
    public static string? ReadBusinessId()
    {
        // A runtime check instead of SupportedOSPlatform, so callers can use it on any OS and get
        // null.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(RegistryPath);
            return BusinessId.Normalize(key?.GetValue(BusinessIdValueName) as string);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lukee koneen lisenssiavaimen. <c>null</c> merkitsee, ettei koneella ole luettavaa avainta.
    /// </summary>
    public static string? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(RegistryPath);
            // A value of any non-string registry type becomes null through "as" and is handled as
            // missing.
            return Unprotect(key?.GetValue(ValueName) as string);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tuodaanko koneen avain: avain on olemassa ja sen sormenjälki poikkeaa jo tuodusta.
    /// </summary>
    public static bool ShouldImport(string? machineKey, string? importedFingerprint) =>
        machineKey is not null
        && !string.Equals(LicenseKey.Fingerprint(machineKey), importedFingerprint, StringComparison.Ordinal);
}
