using System.Security.Cryptography;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Tilitoimiston logo paikallisena tiedostona. Logo ladataan valtenor.ai:sta ja hyväksytään vain,
/// kun sen SHA-256 on sama kuin lisenssivastauksessa.
/// </summary>
public sealed class SponsorLogoCache
{
    /// <summary>Suurin hyväksytty logo.</summary>
    public const int MaxBytes = 512 * 1024;

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    private readonly HttpClient _http;
    private readonly string _file;
    private readonly Uri? _baseUri;

    /// <param name="file">Logon tiedosto.</param>
    /// <param name="baseUri">Palvelimen osoite, jonka logolinkit hyväksytään; oletuksena <see cref="GartaRo.BaseUri"/>.</param>
    public SponsorLogoCache(HttpClient http, string file, Uri? baseUri = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _baseUri = baseUri;
    }

    /// <summary>Oletustiedosto, sama hakemisto kuin lisenssitiedostoilla.</summary>
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WeldeNor",
        "sponsor-logo.png");

    /// <summary>Tallennetun logon polku, jos sen tiiviste on <paramref name="sha256"/>; muuten <c>null</c>.</summary>
    public string? GetCached(string? sha256)
    {
        if (string.IsNullOrEmpty(sha256)) return null;
        try
        {
            return File.Exists(_file) && Matches(File.ReadAllBytes(_file), sha256) ? _file : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lataa tilitoimiston logon, jos tallennettu ei ole sama. Palauttaa polun tai <c>null</c>, kun
    /// logoa ei saatu tai se ei vastannut tiivistettä. Ei heitä peruutusta lukuun ottamatta.
    /// </summary>
    public async Task<string?> EnsureAsync(LicenseSponsor sponsor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sponsor);
        if (GetCached(sponsor.LogoSha256) is { } cached) return cached;
        if (string.IsNullOrEmpty(sponsor.LogoSha256) || !GartaRo.IsServiceUrl(sponsor.LogoUrl, _baseUri)) return null;

        try
        {
            using var response = await _http.GetAsync(sponsor.LogoUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes) return null;
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (bytes.Length > MaxBytes || !bytes.AsSpan().StartsWith(PngSignature) || !Matches(bytes, sponsor.LogoSha256))
            {
                AppLog.Error("[SponsorLogo] Logo hylättiin: se ei vastannut lisenssin tietoja.");
                return null;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var temporary = _file + ".tmp";
            await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
            File.Move(temporary, _file, overwrite: true);
            return _file;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            AppLog.Error("[SponsorLogo] Logoa ei voitu ladata: " + ex.GetType().Name);
            return null;
        }
    }

    private static bool Matches(byte[] bytes, string sha256) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase);
}
