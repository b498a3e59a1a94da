using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core;

/// <summary>
/// Koneen lisenssiavaimen pysyvä tallennus HKLM-rekisteriin (ADR 0070).
/// Avain tallennetaan DPAPI:lla (LocalMachine) — arvo ei toimi muilla tietokoneilla kopioituna.
/// </summary>
public static class MachineLicense
{
    /// <summary>
    /// The key is read and written through the 64-bit registry view, so 32-bit and 64-bit processes
    /// see the same value.
    /// </summary>
    public const string RegistryPath = @"SOFTWARE\WeldeNor";
    public const string ValueName = "LicenseKey";
    /// <summary>
    /// Marks a DPAPI machine-scope value; Unprotect rejects any stored value without this prefix.
    /// </summary>
    public const string Prefix = "dpapim:";
    /// <summary>Valittu yritystilin y-tunniste (ADR 0074), tallennetaan ilman DPAPI-suojausta.</summary>
    public const string BusinessIdValueName = "LicenseBusinessId";

    // Kiinteä entropia erottaa arvon muiden sovellusten DPAPI-tiedoista; se ei ole salaisuus.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldeNor/machine-license/v1");

    [SupportedOSPlatform("windows")]
    public static string Protect(string licenseKey)
    {
        // The key is normalized before encryption so Unprotect returns the same canonical form; a
        // key that fails normalization throws instead of being stored.
        var normalized = LicenseKey.Normalize(licenseKey)
            ?? throw new ArgumentException("Lisenssiavain ei ole oikeaa muotoa.", nameof(licenseKey));
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(normalized), Entropy, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>Purkaa rekisteriarvon; <c>null</c>, jos arvo puuttuu tai sitä ei voi purkaa.</summary>
    [SupportedOSPlatform("windows")]
    public static string? Unprotect(string? stored)
    {
        // A missing or unprefixed value is treated as no key rather than as an error.
        if (stored == null || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            var cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            // The decrypted text is normalized again, so a value that decrypts but is not a valid
            // key also yields null.
            return LicenseKey.Normalize(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Bad Base64 or a value that fails DPAPI decryption, for example one copied from
            // another machine, reads as no key.
            return null;
        }
    }

    /// <summary>Tallentaa koneen lisenssiavaimen ja poistaa tallennetun y-tunnisteen.</summary>
    [SupportedOSPlatform("windows")]
    public static void Write(string licenseKey) =>
        Write(licenseKey, businessId: null);

    /// <summary>Tallentaa koneen lisenssiavaimen sekä valitun yritystilin y-tunnisteen.</summary>
    [SupportedOSPlatform("windows")]
    public static void Write(string licenseKey, string? businessId)
    {
        var cipher = Protect(licenseKey);
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Requires write access to HKLM; the calling process must have administrator rights or
        // this throws.
        using var key = baseKey.CreateSubKey(RegistryPath, writable: true)!;
        key.SetValue(ValueName, cipher, RegistryValueKind.String);
        // ADR 0074: valittu yritystili y-tunnisteella — DPAPI-suojaamaton (eri arvonimi),
        // jotta sen voi lukea ilman purkua.
        if (BusinessId.TryNormalize(businessId, out var normalized))
            key.SetValue(BusinessIdValueName, normalized, RegistryValueKind.String);
        else
            key.DeleteValue(BusinessIdValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Lukee valitun yritystilin y-tunnisteen (ADR 0074).
    /// <c>null</c>, jos yritystiliä ei ole valittu tai arvoa ei voi lukea.
    /// </summary>
    public static string? ReadBusinessId()
    {
        // The registry exists only on Windows; elsewhere there is never a stored business ID.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(RegistryPath);
            return BusinessId.Normalize(key?.GetValue(BusinessIdValueName) as string);
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>Koneen lisenssiavain, tai <c>null</c> jos yhtään avainta ei ole asennettu koneelle.</summary>
    public static string? Read()
    {
        // Access and I/O errors are reported as null, the same result as no installed key.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(RegistryPath);
            return Unprotect(key?.GetValue(ValueName) as string);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>Tuodaanko koneen avain? Vain, kun avain on olemassa ja sen sormenjälki eroaa
    /// jo tuodusta.</summary>
    public static bool ShouldImport(string? machineKey, string? importedFingerprint) =>
        machineKey != null && !string.Equals(
            LicenseKey.Fingerprint(machineKey), importedFingerprint, StringComparison.Ordinal);
}
