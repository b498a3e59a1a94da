using System.Globalization;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core;

/// <summary>
/// valtenor.ai:n kautta tehty tunnistus epäonnistui. <see cref="Code"/> on koneluettava syy ja
/// viesti käyttäjälle näytettävä ohje; palvelun oma rivi kulkee mukana <see cref="Detail"/>issa.
/// </summary>
public sealed class GartaRoExtractionException(
    string code,
    int? statusCode = null,
    string? userMessage = null,
    string? detail = null,
    Exception? innerException = null)
    : Exception(userMessage ?? "Tekoälytunnistus epäonnistui. Täytä kuitin tiedot käsin.", innerException)
{
    public string Code { get; } = code;

    /// <summary>Null when no HTTP answer caused the failure (network, local checks).</summary>
    public int? StatusCode { get; } = statusCode;

    /// <summary>The service's or provider's own message, for the log; never shown as such.</summary>
    public string? Detail { get; } = detail;
}

/// <summary>
/// valtenor.ai refused the extraction for a licence reason (401/403); the message is the guidance
/// line for the user.
/// </summary>
public sealed class GartaRoLicenseException(string code, int statusCode, string message, string? detail = null)
    : Exception(message)
{
    public string Code { get; } = code;

    public int StatusCode { get; } = statusCode;

    public string? Detail { get; } = detail;
}

/// <summary>
/// Tekoälyn kuukausikiintiö on käytetty; palvelu kieltäytyi tunnistuksesta (402 tai
/// <c>quota_exceeded</c>).
/// </summary>
public sealed class AiQuotaExceededException(string period, int limit, int used, LicenseTier tier, string? detail = null)
    : Exception(BuildMessage(limit, used))
{
    public string Period { get; } = period;

    public int Limit { get; } = limit;

    public int Used { get; } = used;

    public LicenseTier Tier { get; } = tier;

    public string? Detail { get; } = detail;

    /// <summary>
    /// The counter is shown only when the service named a limit; e.g. used 5 of 5 gives " (5/5)".
    /// </summary>
    private static string BuildMessage(int limit, int used) =>
        "Tämän kuun tekoälytunnistukset on käytetty"
        + (limit > 0 ? " (" + used.ToString(CultureInfo.InvariantCulture) + "/" + limit.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty)
        + ". Täytä kuitin tiedot käsin.";
}
