/*
 * Validates and normalizes the Procountor base URL and derives identifiers from it.
 * ValidateBaseUrl is the gate the other members go through: it accepts only an absolute https
 * address on procountor.com or a subdomain, with no user info, query or fragment, and returns a
 * lowercase canonical form. GetEnvironmentName and ComputeEnvironmentKey build on that result, the
 * latter pairing the host with a short SHA-256 fingerprint of the API key so the key itself does
 * not appear in the result.
 */
using System.Security.Cryptography;
using System.Text;
using WeldeNor.Core;

namespace WeldeNor.Procountor;

/// <summary>Validates the service address and identifies the current environment.</summary>
public static class ProcountorEnvironment
{
    public const string DefaultBaseUrl = "https://api.procountor.com";
    public const string ProductionHost = "api.procountor.com";

    public const string ProductionName = "production";
    public const string TestName = "test";

    public static string ValidateBaseUrl(string? baseUrl)
    {
        // A blank setting falls back to the default address rather than failing.
        var trimmed = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !IsProcountorHost(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ProcountorConfigurationException(
                $"Procountorin osoite \"{Shorten(trimmed)}\" ei kelpaa. Osoitteen pitää alkaa https:// ja olla "
                + $"procountor.com-verkkotunnuksessa, esimerkiksi {DefaultBaseUrl}.");
        }

        var path = uri.AbsolutePath.TrimEnd('/');
        return $"{uri.Scheme.ToLowerInvariant()}://{uri.Authority.ToLowerInvariant()}{path}";
    }

    /// <summary>Exact <c>procountor.com</c> or a subdomain (<c>xxxx.procountor.com</c>). Not a prefix match.</summary>
    public static bool IsProcountorHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalized = host.Trim().ToLowerInvariant();
        // The leading dot in the suffix test rejects look-alikes such as "myprocountor.com" and
        // "procountor.com.example.org".
        return normalized == "procountor.com" || normalized.EndsWith(".procountor.com", StringComparison.Ordinal);
    }

    public static string GetEnvironmentName(string? baseUrl)
    {
        var uri = new Uri(ValidateBaseUrl(baseUrl));
        // Only the exact production host counts as production; every other accepted procountor.com
        // host is reported as test, and an invalid URL throws from ValidateBaseUrl.
        return string.Equals(uri.Host, ProductionHost, StringComparison.OrdinalIgnoreCase)
            ? ProductionName
            : TestName;
    }

    /// <summary>Lowercased host plus an opaque fingerprint of the key — matching is per company and environment, not per secret value in cleartext.</summary>
    public static string ComputeEnvironmentKey(string? baseUrl, string? apiKey)
    {
        var uri = new Uri(ValidateBaseUrl(baseUrl));
        return uri.Host.ToLowerInvariant() + "|" + HashCompanyKey(apiKey);
    }

    public static string GetCurrentEnvironmentKey()
        => ComputeEnvironmentKey(AppSettings.GetProcountorBaseUrl(), AppSettings.GetProcountorApiKey());

    internal static string? DataDirectoryOverride { get; set; }

    /// <summary>
    /// The override wins when set; otherwise a WeldeNor folder under the user's local application
    /// data.
    /// </summary>
    public static string LocalDataDirectory =>
        DataDirectoryOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeNor");

    internal static string HashCompanyKey(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return "-";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(apiKey.Trim()));
        // Keeps the first 16 hex characters (8 bytes of the hash), lowercased; the key is trimmed
        // first, so surrounding whitespace gives the same fingerprint, and a blank key maps to
        // "-". A full environment key thus looks like "api.procountor.com|" plus 16 hex
        // characters.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private static string Shorten(string value)
        => value.Length <= 80 ? value : value[..80] + "…";
}
