/*
 * Exceptions that stop a voucher from being produced, each carrying a machine-readable code, an
 * optional HTTP status and one message for the user. VoucherLicenseException covers license
 * refusals. VoucherQuotaExceededException always uses status 402 and builds its message from the
 * license tier and the last known quota.
 */
using System.Globalization;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Tositteenvaraus epäonnistui eikä tositetta ole syytä tuottaa. Virhe kantaa yhden käyttäjälle
/// näkyvän selityksen.
/// </summary>
public class VoucherException : InvalidOperationException
{
    public VoucherException(
        string code, int? statusCode, string message, Exception? inner = null) :
        base(message, inner)
    {
        Code = code;
        StatusCode = statusCode;
    }

    /// <summary>Koneluettava syykoodi.</summary>
    public string Code { get; }
    /// <summary>
    /// Null when no HTTP response caused the error, as with the offline limit and license-age
    /// errors raised by VoucherClient.
    /// </summary>
    public int? StatusCode { get; }
}

/// <summary>Lisenssi ei salli tositteen muodostusta.</summary>
public sealed class VoucherLicenseException(string code, int statusCode, string message) :
    VoucherException(code, statusCode, message);

/// <summary>Tositekiintiö on täynnä; viesti kertoo käyttäjälle syyn ja jatkovaihtoehdot.</summary>
public sealed class VoucherQuotaExceededException : VoucherException
{
    public VoucherQuotaExceededException(LicenseTier tier, VoucherQuota? quota)
        : base("voucher_quota_exceeded", 402, BuildMessage(tier, quota))
    {
        Tier = tier;
        Quota = quota;
    }

    public LicenseTier Tier { get; }
    public VoucherQuota? Quota { get; }

    public static string BuildMessage(LicenseTier tier, VoucherQuota? quota)
    {
        // The counter reads " (used/limit)" only when a limit is known: Used 5 and Limit 5 give "
        // (5/5)". With no quota or no limit it is empty.
        var counter = quota?.Limit is { } limit
            ? $" ({quota.Used.ToString(CultureInfo.InvariantCulture)}/{limit.ToString(CultureInfo.InvariantCulture)})"
            : string.Empty;

        return tier switch
        {
            LicenseTier.Free =>
                $"Ilmaisen version tositteet on käytetty: { (quota?.InitialTotal).GetValueOrDefault(10).ToString(CultureInfo.InvariantCulture) } aloitustositetta "
                    + $"ja { (quota?.Limit).GetValueOrDefault(2).ToString(CultureInfo.InvariantCulture) } tositetta kuukaudessa. "
                    + "Voit tallentaa lisää ensi kuussa tai ottaa käyttöön maksullisen version (Asetukset → Tilaus).",
            LicenseTier.Sponsored =>
                $"Tämän kuun tositteet on käytetty{ counter }. Voit tallentaa lisää ensi kuussa tai pyytää tilitoimistoasi laajentamaan lisenssiä.",
            LicenseTier.Enterprise =>
                $"Tämän kuun tositeraja on täynnä. Voit tallentaa lisää ensi kuussa tai ottaa yhteyttä tukeen (tuki@calnovan.fi).",
            _ => $"Tämän kuun tositteet on käytetty{ counter }. Voit tallentaa lisää ensi kuussa tai laajentaa tilausta.",
        };
    }
}
