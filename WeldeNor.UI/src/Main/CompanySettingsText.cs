using System;
using System.Collections.Generic;
using System.Linq;
using WeldeNor.Core;
using WeldeNor.Core.CompanySettings;

namespace WeldeNor.UI.Main;

/// <summary>
/// The user-facing words for the company settings package. Kept here, away from
/// <see cref="MainPage"/>, so they can be exercised without driving the window.
/// </summary>
public static class CompanySettingsText
{
    /// <summary>Where promoted settings might already be waiting for the user.</summary>
    public const string SettingsPath = "Asetukset → Ylläpito";

    /// <summary>Why an import is refused while another company operation is running.</summary>
    public const string BusyMessage = "Odota, että käynnissä oleva toiminto päättyy, ja yritä sitten uudelleen.";

    /// <summary>Why a fetch is deferred until unsaved settings changes are handled.</summary>
    public const string UnsavedChangesMessage =
        "Tallenna tai peru ensin muut asetusmuutokset. Asetusten käyttöönotto lataa asetusikkunan uudelleen.";

    /// <summary>The pending changes changed while the dialog was open.</summary>
    public const string PendingChangedMessage =
        "Tilitoimiston tai yrityksen muutokset päivittyivät sillä välin. Tarkista valinnat ja yritä uudelleen.";

    /// <summary>
    /// RemovePendingNotice finds the waiting line by this exact fragment, so it must stay identical
    /// to the wording Notice produces; rewording one without the other leaves the line in place.
    /// </summary>
    private const string PendingMarker = " odottaa vahvistustasi kohdassa " + SettingsPath;

    /// <summary>"2 muutosta" / "1 muutos".</summary>
    public static string Changes(int count) =>
        count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (count == 1 ? " muutos" : " muutosta");

    /// <summary>"Olet aiemmin hylännyt …" — null when there is nothing to say.</summary>
    public static string? PreviouslyDeclined(int count)
    {
        // Zero and negative counts give null so callers can drop the sentence; the singular case
        // spells out "muutoksen" because Changes would give the nominative "muutos".
        return count switch
        {
            <= 0 => null,
            1 => "Olet aiemmin hylännyt 1 muutoksen tästä paketista; sitä ei kysytä uudelleen.",
            _ => "Olet aiemmin hylännyt " + Changes(count) + " tästä paketista; niitä ei kysytä uudelleen.",
        };
    }

    /// <summary>
    /// What is in an exported package, in words that do not leak internal mechanics.
    /// </summary>
    public static string ExportSummary(CompanySettingsPackage package, string fileName)
    {
        // Only enabled expense types are counted, so a package with three types of which one is
        // disabled reports "2 kulutyyppiä käytössä".
        int types = package.ExpenseTypes.Count(e => e.Enabled);

        // The expense-type part is always present, even at zero, so the summary never ends in an
        // empty list.
        var parts = new List<string>
        {
            types == 1
                ? "1 kulutyyppi käytössä"
                : types.ToString(System.Globalization.CultureInfo.InvariantCulture) + " kulutyyppiä käytössä"
        };

        int paymentAccounts = package.PaymentAccounts.Count;
        // Payment accounts are mentioned only when there are some; a package without them reads
        // "…: 1 kulutyyppi käytössä.".
        if (paymentAccounts > 0)
            parts.Add(paymentAccounts == 1
                ? "vastatili 1 maksutavalle"
                : "vastatilit " + paymentAccounts.ToString(System.Globalization.CultureInfo.InvariantCulture) + " maksutavalle");

        return $"Tallennettiin tiedostoon {fileName}: {string.Join(", ", parts)}. " +
               $"Anna tiedosto käyttäjille; he valitsevat {SettingsPath} → Tuo asetukset tiedostosta. " +
               "Kululaskun saaja, IBAN ja kortit eivät ole tiedostossa.";
    }

    /// <summary>Who sent the settings: the issuer's name, or a generic name when the package omits it.</summary>
    public static string IssuerName(string? issuer) =>
        string.IsNullOrWhiteSpace(issuer) ? "Yrityksen asetuspaketti" : issuer.Trim();

    /// <summary>The sentence shown after settings were promoted or received.</summary>
    /// <remarks>
    /// Headed by the issuer's name, so the note says which system changed the settings.
    /// </remarks>
    public static string? Notice(string? issuer, int applied, int pending)
    {
        // A pending count takes precedence over applied: when both are positive only the waiting
        // changes are reported, and with neither the result is null.
        string name = IssuerName(issuer);
        if (pending > 0)
            return $"{name} päivitti yrityksen asetuksia. {Changes(pending)} odottaa vahvistustasi kohdassa {SettingsPath}, " +
                "koska olet muuttanut " + (pending == 1 ? "asetusta" : "asetuksia") + " itse.";
        return applied > 0 ? $"{name} päivitti yrityksen asetuksia ({Changes(applied)})." : null;
    }

    /// <summary>
    /// The standing notice minus its settings-waiting line; <paramref name="whenEmpty"/> when
    /// nothing else remains.
    /// </summary>
    public static string? RemovePendingNotice(string? text, string whenEmpty)
    {
        // Null becomes an empty string while an empty string is returned as is; whenEmpty applies
        // only when removing the line leaves nothing.
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // Both CRLF and LF are split on, but the result is rejoined with Environment.NewLine, so
        // line endings may change whenever a line is removed.
        string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var kept = lines.Where(l => !l.Contains(PendingMarker, StringComparison.Ordinal)).ToList();
        // Nothing matched: the original text is returned untouched, keeping its own line endings.
        if (kept.Count == lines.Length)
            return text;

        return kept.All(string.IsNullOrWhiteSpace) ? whenEmpty : string.Join(Environment.NewLine, kept);
    }

    /// <summary>What an import did, in user words.</summary>
    public static string Result(CompanySettingsApplyResult result)
    {
        var parts = new List<string>();
        parts.Add(result.Applied > 0
            ? "Otettiin käyttöön " + Changes(result.Applied) + "."
            : "Asetuksiin ei tullut muutoksia.");
        if (result.Declined > 0)
            parts.Add(result.Declined == 1
                ? "1 muutos hylättiin, ja oma asetuksesi säilyi."
                : Changes(result.Declined) + " hylättiin, ja omat asetuksesi säilyivät.");
        if (result.Pending > 0)
            parts.Add(Changes(result.Pending) + " odottaa yhä vahvistustasi.");
        return string.Join(" ", parts);
    }

    /// <summary>The dialog's standing status line: what is in force right now.</summary>
    public static string Status(AppliedCompanySettings? applied)
    {
        // Without an application time or with no values, nothing is treated as in force, whatever
        // else the record holds.
        if (applied is not { AppliedAt: { } appliedAt } || applied.Values.Count == 0)
            return "Tilitoimiston tai yrityksen asetuksia ei ole otettu käyttöön tällä koneella.";

        // Only this exact source string reads as automatically fetched; every other source,
        // including null, is described as imported from a file.
        string how = applied.Source == "valtenor.ai" ? "haettu automaattisesti" : "tuotu tiedostosta";
        string issuer = string.IsNullOrWhiteSpace(applied.Issuer) ? "Yrityksen asetuspaketti" : applied.Issuer.Trim() + ":n asetukset";
        // The stored instant is shown as the local calendar day, so an application late in the
        // evening UTC can show the next day's date.
        string when = TimeZoneInfo.ConvertTime(appliedAt, TimeZoneInfo.Local)
            .ToString("d.M.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return $"Käytössä: {issuer} {when} ({how}).";
    }

    /// <summary>Who sent a package, for which company, and when.</summary>
    public static string Source(CompanySettingsPackage package)
    {
        string date = package.Created is { } created
            ? ", " + TimeZoneInfo.ConvertTime(created, TimeZoneInfo.Local)
                .ToString("d.M.yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        string account = string.IsNullOrWhiteSpace(package.Issuer) ? "Yrityksen asetuspaketti" : package.Issuer.Trim();
        string company = package.Company;
        // The company is appended only when non-empty; the result is e.g. "Issuer, yritykselle X,
        // 25.5.2026."
        if (!string.IsNullOrEmpty(company))
            account += ", yritykselle " + company;
        return account + date + ".";
    }

    /// <summary>
    /// Warns when a package names a different company than the one it would be applied to.
    /// Settings carry company-specific values, so applying another company's settings by
    /// accident is worth a warning.
    /// </summary>
    public static string? CompanyMismatch(CompanySettingsPackage package, string? currentCompany)
    {
        string? packageCompany = package.Company;
        // Either name missing means no warning, since there is nothing to compare.
        if (string.IsNullOrEmpty(packageCompany) || string.IsNullOrWhiteSpace(currentCompany))
            return null;
        // The comparison ignores case and surrounding spaces, so " Oy Abc " and "OY ABC" count as
        // the same company.
        if (string.Equals(packageCompany.Trim(), currentCompany.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        return $"Asetuspaketti on tehty yritykselle {packageCompany}, mutta ohjelma tallentaa yritykselle {currentCompany.Trim()}. " +
            "Tarkista, että paketti on tarkoitettu tälle yritykselle.";
    }
}
