using System.Globalization;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// Siirtokoodin sähköpostiviesti. Viestissä on koodi ja ohje, ei koskaan salasanaa.
/// </summary>
public static class TransferEmail
{
    public const string Subject = "WeldeNor: siirtokoodi toiselle koneelle";

    /// <summary>"24.5.2026 klo 14.05" in the given zone (local when <c>null</c>).</summary>
    public static string FormatExpiry(DateTimeOffset expiresAt, TimeZoneInfo? timeZone = null) =>
        TimeZoneInfo.ConvertTime(expiresAt, timeZone ?? TimeZoneInfo.Local)
            .ToString("d.M.yyyy 'klo' H.mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The mode changes only step 3. The body carries the code and the expiry, never the password.
    /// </summary>
    public static string Body(string code, DateTimeOffset expiresAt, TransferMode mode, TimeZoneInfo? timeZone)
    {
        // Environment.NewLine differs by platform. MailtoUri turns the line endings into CRLF
        // before escaping.
        var nl = Environment.NewLine;
        return "Siirtokoodi: " + code + nl + nl
            + "Koodi on voimassa " + FormatExpiry(expiresAt, timeZone) + " asti ja toimii kerran." + nl + nl
            + "Näin otat asetukset käyttöön:" + nl
            + "1. Avaa WeldeNor ja valitse Asetukset → Ylläpito." + nl
            + "2. Liitä tämä viesti tai siirtokoodi kohtaan Siirtokoodi." + nl
            + (mode == TransferMode.Colleague
                ? "3. Kirjoita salasana, jonka lähettäjä kertoi sinulle muuta kautta kuin sähköpostilla."
                : "3. Kirjoita salasana, jonka valitsit siirtoa tehdessä.") + nl
            + "4. Valitse Hae asetukset, tarkista asetukset ja valitse Ota käyttöön." + nl + nl
            + "Salasana ei ole tässä viestissä.";
    }

    /// <summary>
    /// A null time zone makes the expiry use the local zone. Subject and body are fully
    /// percent-escaped, so the code and the Finnish characters survive in the URI.
    /// </summary>
    public static Uri MailtoUri(string code, DateTimeOffset expiresAt, TransferMode mode) =>
        new("mailto:?subject=" + Uri.EscapeDataString(Subject)
            + "&body=" + Uri.EscapeDataString(Body(code, expiresAt, mode, timeZone: null).ReplaceLineEndings("\r\n")));
}
