/*
 * Keeps per-user settings and secrets as named strings. On Windows they are values under the
 * current user's registry key; elsewhere they are a JSON dictionary in a settings file, rewritten
 * under SettingsFileStore's lock. Every getter and setter goes through ReadValue and WriteValue,
 * which treat null or whitespace as unset, so a blank write deletes the value. Secrets also pass
 * through ReadSecret and WriteSecret, which store DPAPI current-user ciphertext as the prefix plus
 * base64. Off Windows a non-blank secret cannot be written and every secret reads as null. ReadAll
 * feeds the backup helpers, which use SecretNames to split plain settings from still-encrypted
 * secrets.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core;

/// <summary>
/// Ohjelman käyttäjäkohtaiset asetukset ja avaimet. Windowsissa arvot ovat rekisterissä
/// (HKCU\Software\WeldeNor), muualla asetustiedostossa settings.json. Avaimet (lisenssi,
/// Procountor, tekoäly) tallennetaan DPAPI:lla (CurrentUser): arvo ei aukea toisella
/// käyttäjällä tai koneella, eikä sitä tallenneta lainkaan ilman Windowsia.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER. Backups are subkeys below it, so ReadAll, which lists only
    /// this key's own values, never sees them.
    /// </summary>
    public const string RegistryPath = @"Software\WeldeNor";
    private const string BackupsKey = "Backups";
    private const string FileName = "settings.json";
    private const string DisplayName = "Asetustiedosto";

    /// <summary>Marks a DPAPI user-scope value; a stored secret without it reads as missing.</summary>
    private const string Prefix = "dpapi:";

    /// <summary>
    /// Returned by GetProcountorBaseUrl whenever no override value is stored.
    /// </summary>
    private const string DefaultProcountorBaseUrl = "https://api.procountor.com";

    // Kiinteä entropia erottaa arvot muiden sovellusten DPAPI-tiedoista; se ei ole salaisuus.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldeNor/app-settings/v1");

    private const string LicenseKeyName = "LicenseKey";
    private const string LicenseBusinessIdName = "LicenseBusinessId";
    private const string ProcountorApiKeyName = "ProcountorApiKey";
    private const string ProcountorBaseUrlName = "ProcountorBaseUrl";
    private const string ProcountorCompanyNameName = "ProcountorCompanyName";
    private const string ProcountorClientIdName = "ProcountorClientId";
    private const string ProcountorClientSecretName = "ProcountorClientSecret";
    private const string ProcountorRedirectUriName = "ProcountorRedirectUri";
    private const string ProcountorDefaultAccountName = "ProcountorDefaultAccount";
    private const string ProcountorPendingActivationName = "ProcountorPendingActivation";
    private const string ReceiptExtractorProviderName = "ReceiptExtractorProvider";
    private const string ClaudeApiKeyName = "ClaudeApiKey";
    private const string ClaudeModelName = "ClaudeModel";
    private const string MoonshotApiKeyName = "MoonshotApiKey";
    private const string AllowAiFallbackName = "AllowAiFallback";
    private const string PrivacyNoticeAcceptedVersionName = "PrivacyNoticeAcceptedVersion";
    private const string AppliedPreparedConnectionName = "AppliedPreparedConnection";
    /// <summary>Fingerprint of the machine key last taken over, so the same key is not imported twice.</summary>
    private const string ImportedMachineLicenseName = "ImportedMachineLicense";

    /// <summary>
    /// Settings stored as ciphertext. ReadRawValuesForBackup leaves these names out and
    /// BackupSecrets copies only these, so a new secret setting must be listed here to be kept out
    /// of the plain backup.
    /// </summary>
    private static readonly string[] SecretNames =
    [
        LicenseKeyName, ProcountorApiKeyName, ProcountorClientSecretName, ClaudeApiKeyName, MoonshotApiKeyName, ProcountorPendingActivationName
    ];

    /// <summary>
    /// Evaluated on each access, so it uses SettingsFileStore.UserDirectory as it is at the time of
    /// the call.
    /// </summary>
    private static string FilePath => Path.Combine(SettingsFileStore.UserDirectory, FileName);

    // --- Lisenssi ---

    public static string? GetLicenseKey() => ReadSecret(LicenseKeyName);
    public static void SetLicenseKey(string? value) => WriteSecret(LicenseKeyName, value);
    /// <summary>
    /// ReadSecret returns null on a failed decryption and off Windows, so this is false in those
    /// cases too, not only when nothing is stored.
    /// </summary>
    public static bool HasLicenseKey() => GetLicenseKey() is not null;

    /// <summary>
    /// Ottaa asennuksessa koneelle tallennetun lisenssiavaimen (<see cref="MachineLicense"/>) ja sen
    /// y-tunnuksen tämän käyttäjän avaimeksi, kun koneen avain on uusi. <c>true</c>, kun avain otettiin käyttöön.
    /// </summary>
    public static bool ImportMachineLicense()
    {
        var machineKey = MachineLicense.Read();
        // Returns false without writing anything when the machine has no key or ShouldImport
        // rejects it against the fingerprint recorded by an earlier import.
        if (machineKey is null || !MachineLicense.ShouldImport(machineKey, ReadValue(ImportedMachineLicenseName)))
        {
            return false;
        }
        // Key and business id are written before the fingerprint. If one of these writes throws,
        // no fingerprint is recorded and the next call tries the import again.
        SetLicenseKey(machineKey);
        // A null or blank business id from the machine removes any stored one, because WriteValue
        // deletes on blank.
        SetLicenseBusinessId(MachineLicense.ReadBusinessId());
        // The fingerprint is stored as a plain value. Later calls hand it to ShouldImport, so the
        // same machine key is not imported twice.
        WriteValue(ImportedMachineLicenseName, LicenseKey.Fingerprint(machineKey));
        return true;
    }

    public static string? GetLicenseBusinessId() => ReadValue(LicenseBusinessIdName);
    public static void SetLicenseBusinessId(string? value) => WriteValue(LicenseBusinessIdName, value);

    // --- Procountor ---

    public static string? GetProcountorApiKey() => ReadSecret(ProcountorApiKeyName);
    public static void SetProcountorApiKey(string? value) => WriteSecret(ProcountorApiKeyName, value);
    public static bool HasProcountorApiKey() => GetProcountorApiKey() is not null;

    /// <summary>The configured address, or production when none is stored. Not validated here.</summary>
    public static string GetProcountorBaseUrl() => GetProcountorBaseUrlOverride() ?? DefaultProcountorBaseUrl;

    /// <summary>The stored address only; <c>null</c> means production.</summary>
    public static string? GetProcountorBaseUrlOverride() => ReadValue(ProcountorBaseUrlName);
    public static void SetProcountorBaseUrl(string? value) => WriteValue(ProcountorBaseUrlName, value);

    public static string? GetProcountorCompanyName() => ReadValue(ProcountorCompanyNameName);
    public static void SetProcountorCompanyName(string? value) => WriteValue(ProcountorCompanyNameName, value);

    public static string? GetProcountorClientId() => ReadValue(ProcountorClientIdName);
    public static void SetProcountorClientId(string? value) => WriteValue(ProcountorClientIdName, value);
    public static bool HasProcountorClientId() => GetProcountorClientId() is not null;

    public static string? GetProcountorClientSecret() => ReadSecret(ProcountorClientSecretName);
    public static void SetProcountorClientSecret(string? value) => WriteSecret(ProcountorClientSecretName, value);
    public static bool HasProcountorClientSecret() => GetProcountorClientSecret() is not null;

    public static string? GetProcountorRedirectUri() => ReadValue(ProcountorRedirectUriName);
    public static void SetProcountorRedirectUri(string? value) => WriteValue(ProcountorRedirectUriName, value);

    public static string? GetProcountorDefaultAccount() => ReadValue(ProcountorDefaultAccountName);
    public static void SetProcountorDefaultAccount(string? value) => WriteValue(ProcountorDefaultAccountName, value);

    public static string? GetProcountorPendingActivation() => ReadSecret(ProcountorPendingActivationName);
    public static void SetProcountorPendingActivation(string? value) => WriteSecret(ProcountorPendingActivationName, value);

    // --- Tekoäly ---

    public static string? GetReceiptExtractorProvider() => ReadValue(ReceiptExtractorProviderName);
    public static void SetReceiptExtractorProvider(string? value) => WriteValue(ReceiptExtractorProviderName, value);

    public static string? GetClaudeApiKey() => ReadSecret(ClaudeApiKeyName);
    public static void SetClaudeApiKey(string? value) => WriteSecret(ClaudeApiKeyName, value);
    public static bool HasClaudeApiKey() => GetClaudeApiKey() is not null;

    public static string? GetClaudeModel() => ReadValue(ClaudeModelName);
    public static void SetClaudeModel(string? value) => WriteValue(ClaudeModelName, value);

    public static string? GetMoonshotApiKey() => ReadSecret(MoonshotApiKeyName);
    public static void SetMoonshotApiKey(string? value) => WriteSecret(MoonshotApiKeyName, value);
    public static bool HasMoonshotApiKey() => GetMoonshotApiKey() is not null;

    /// <summary>Saako tunnistus siirtyä toiseen palveluun, kun ensisijainen ei vastaa. Oletus: ei.</summary>
    public static bool GetAllowAiFallback() =>
        bool.TryParse(ReadValue(AllowAiFallbackName), out var allow) && allow;
    /// <summary>
    /// False is stored as removal, so unset and false read back alike. The getter accepts any text
    /// bool.TryParse takes, such as "True".
    /// </summary>
    public static void SetAllowAiFallback(bool value) => WriteValue(AllowAiFallbackName, value ? "true" : null);

    // --- Tietosuoja ja käyttöönotto ---

    /// <summary><c>null</c> when never answered; 0 means declined.</summary>
    public static int? GetPrivacyNoticeAcceptedVersion() =>
        int.TryParse(ReadValue(PrivacyNoticeAcceptedVersionName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version)
            ? version
            : null;

    /// <summary>
    /// Invariant culture on both sides keeps the round trip exact: 3 is stored as "3". A 0 becomes
    /// "0", which is not blank, so it is kept and reads back as declined rather than unset.
    /// </summary>
    public static void SetPrivacyNoticeAcceptedVersion(int version) =>
        WriteValue(PrivacyNoticeAcceptedVersionName, version.ToString(CultureInfo.InvariantCulture));

    public static string? GetAppliedPreparedConnection() => ReadValue(AppliedPreparedConnectionName);
    public static void SetAppliedPreparedConnection(string? value) => WriteValue(AppliedPreparedConnectionName, value);

    // --- Varmuuskopio ---

    /// <summary>Kaikki tallennetut arvot avaimia lukuun ottamatta, sellaisinaan.</summary>
    public static IReadOnlyDictionary<string, string> ReadRawValuesForBackup() =>
        ReadAll().Where(v => !SecretNames.Contains(v.Key, StringComparer.Ordinal))
            .ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);

    /// <summary>
    /// Kopioi tallennetut avaimet salattuina nimettyyn varmuuskopioon (HKCU\Software\WeldeNor\Backups).
    /// Palauttaa varmuuskopion sijainnin, tai <c>null</c>, kun kopioitavaa ei ole.
    /// </summary>
    public static string? BackupSecrets(string name)
    {
        // The name is checked before the platform, so a blank name throws even off Windows.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        // ReadAll returns the stored strings, prefix and ciphertext included, so the backup holds
        // the same DPAPI values and opens only for the same Windows user.
        var secrets = ReadAll().Where(v => SecretNames.Contains(v.Key, StringComparer.Ordinal)).ToList();
        if (secrets.Count == 0)
        {
            return null;
        }
        // CreateSubKey opens an existing backup of the same name. Its values are overwritten one
        // by one, and secrets not present now stay from before.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath + @"\" + BackupsKey + @"\" + name, writable: true);
        foreach (var (valueName, stored) in secrets)
        {
            key.SetValue(valueName, stored, RegistryValueKind.String);
        }
        // The returned path includes the HKCU\ hive prefix, which the registry calls above do not
        // use.
        return @"HKCU\" + RegistryPath + @"\" + BackupsKey + @"\" + name;
    }

    private static string? ReadSecret(string name)
    {
        var stored = ReadValue(name);
        // A value without the prefix, for example one written by hand, reads as no secret rather
        // than as plain text.
        if (stored is null || !OperatingSystem.IsWindows() || !stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            // Strips the prefix and base64-decodes the rest, then decrypts with the same entropy
            // and scope WriteSecret uses. A decrypted blank reads as null.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored[Prefix.Length..]), Entropy, DataProtectionScope.CurrentUser);
            return NullIfBlank(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Another user's or machine's value (copied settings) reads as no key.
            AppLog.Error($"[AppSettings] {name}: tallennettua avainta ei voitu purkaa ({ex.GetType().Name}).");
            return null;
        }
    }

    private static void WriteSecret(string name, string? value)
    {
        // Clearing goes through WriteValue on every platform; only storing a non-blank secret
        // needs Windows.
        value = NullIfBlank(value);
        if (value is null)
        {
            WriteValue(name, null);
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Avaimia voi tallentaa vain Windowsissa.");
        }
        // Entropy and scope here must match those in ReadSecret, or stored values stop decrypting.
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        WriteValue(name, Prefix + Convert.ToBase64String(cipher));
    }

    private static string? ReadValue(string name)
    {
        if (OperatingSystem.IsWindows())
        {
            // OpenSubKey returns null when the key does not exist yet. A value that is not a
            // string, such as a DWORD, reads as null here, although ReadAll turns it into text.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return NullIfBlank(key?.GetValue(name) as string);
        }
        return ReadFile().TryGetValue(name, out var value) ? NullIfBlank(value) : null;
    }

    /// <summary>A null or blank value removes the setting, so it reads back as unset.</summary>
    private static void WriteValue(string name, string? value)
    {
        value = NullIfBlank(value);
        if (OperatingSystem.IsWindows())
        {
            // CreateSubKey creates the key on the first write. With throwOnMissingValue false,
            // clearing an unset value does nothing.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
            if (value is null)
            {
                key.DeleteValue(name, throwOnMissingValue: false);
            }
            else
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
            return;
        }

        // Reading the file, changing one entry and writing it back all happen inside one WithLock
        // call.
        SettingsFileStore.WithLock(() =>
        {
            // ReadFile throws when the file could not be read or kept. That ends the write before
            // WriteAtomic can replace settings that were never loaded.
            var values = ReadFile();
            if (value is null)
            {
                values.Remove(name);
            }
            else
            {
                values[name] = value;
            }
            // The whole dictionary is serialized and written back with WriteAtomic, not just the
            // changed entry.
            SettingsFileStore.WriteAtomic(FilePath, System.Text.Json.JsonSerializer.Serialize(values, SettingsFileStore.JsonOptions));
        });
    }

    private static Dictionary<string, string> ReadAll()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ReadFile();
        }
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in key?.GetValueNames() ?? [])
        {
            // key! holds because the loop has names to visit only when key is not null.
            if (key!.GetValue(name) is { } value)
            {
                // Non-string registry values become invariant text, so a DWORD 1 becomes "1".
                // Unlike ReadValue, blank strings are kept here.
                values[name] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
        return values;
    }

    /// <summary>
    /// The settings file; a missing one is empty. One that could not be read, or is corrupt and could
    /// not be copied aside, throws, so a write never replaces settings it could not keep.
    /// </summary>
    private static Dictionary<string, string> ReadFile()
    {
        var result = SettingsFileStore.WithLock(() => SettingsFileStore.Read<Dictionary<string, string>>(FilePath, DisplayName));
        // Ok with a null value (a file of JSON null), Missing, and Corrupt with a backup copy all
        // give an empty dictionary; any other result throws IOException with the store's message.
        // Results are copied into a fresh ordinal dictionary that callers may change.
        return result.Status switch
        {
            SettingsFileStore.ReadStatus.Ok when result.Value is not null => new Dictionary<string, string>(result.Value, StringComparer.Ordinal),
            SettingsFileStore.ReadStatus.Ok or SettingsFileStore.ReadStatus.Missing => new Dictionary<string, string>(StringComparer.Ordinal),
            // The corrupt content was copied aside, so starting over loses nothing.
            SettingsFileStore.ReadStatus.Corrupt when result.BackupPath is not null => new Dictionary<string, string>(StringComparer.Ordinal),
            _ => throw new IOException(result.Error)
        };
    }

    /// <summary>
    /// Returns the value untrimmed; only an all-whitespace value becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
