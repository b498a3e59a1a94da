/*
 * Maps each Procountor VAT status to a VatStatusKind by keyword and regex matching over its
 * lower-cased name and description, in English, Finnish and Swedish, then picks a status id for a
 * purchase line from the vendor country, VAT percent and goods/service type. The five Resolve
 * methods all call RequireDomestic first, so a config whose domestic id is 0 throws
 * ProcountorConfigurationException before any lookup. Kinds are recomputed by Classify on every
 * comparison rather than cached. Where several statuses qualify, the first one in cfg.Statuses
 * wins, so list order decides ties. NamedRate and AllowsPercent supply the rate checks that the
 * resolvers filter on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

// Classifies a VAT status from its configured (Procountor) name/description and
// chooses the status to use for a given GL line based on VAT%, direction and
// whether it is a good or a service.

internal static class ProcountorVatStatusResolver
{
    /// <summary>
    /// FI is not in the set; callers return the domestic status for FI before consulting it. GR and
    /// EL are both listed, so either code counts as EU.
    /// </summary>
    internal static readonly HashSet<string> EuCountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FR", "DE", "GR", "EL", "HU", "IE", "IT",
        "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE"
    };

    public static VatStatusKind Classify(ProcountorVatStatusItem status)
    {
        if (status is null) return VatStatusKind.Unknown;
        // A null Description concatenates as empty, and lower-casing makes every keyword test
        // below case-insensitive.
        var raw = (status.Name + " " + status.Description).ToLowerInvariant();
        var isProduct = raw.Contains("product") || raw.Contains("goods") || raw.Contains("tuote") || raw.Contains("tavara");
        var isService = raw.Contains("service") || raw.Contains("palvelu");

        // The checks run in order and the first match wins. Reverse-charge statuses that mention
        // construction or scrap become Unknown here, so the next rule never treats them as
        // international services.
        if ((raw.Contains("reversed tax liability") || raw.Contains("reverse charge")
                || raw.Contains("käännetty verovelvollisuus") || raw.Contains("omvänd skattskyldighet"))
            && (raw.Contains("construction") || raw.Contains("rakennus")
                || raw.Contains("scrap") || raw.Contains("romu")))
        {
            return VatStatusKind.Unknown;
        }

        // Reverse charge counts as international services only when the text names no product and
        // no import, and has no standalone "eu" unless it also says outside or non-EU.
        if ((raw.Contains("reversed tax liability") || raw.Contains("reverse charge")
                || raw.Contains("käännetty verovelvollisuus") || raw.Contains("omvänd skattskyldighet"))
            && !isProduct && !ImportToken.IsMatch(raw) && !raw.Contains("tuonti") && (!EuToken.IsMatch(raw)
                || raw.Contains("outside") || raw.Contains("ulkopuol") || raw.Contains("non-eu")))
        {
            return VatStatusKind.InternationalServicesReverseCharge;
        }

        // This must run before the EU test at 305: "Outside of the EU" contains the "eu" token and
        // would otherwise become EuGeneric.
        if (raw.Contains("outside of the eu") || raw.Contains("outside the eu") || raw.Contains("outside eu")
            || raw.Contains("eu:n ulkopuol") || raw.Contains("non-eu") || raw.Contains("third countr")
            || raw.Contains("kolmas maa") || raw.Contains("kolmannet maat") || raw.Contains("kolmansista maista"))
        {
            return VatStatusKind.OutsideEu;
        }
        // "EU, non-community purchase" also contains "eu", so it has to be caught here before the
        // EU branch.
        if (raw.Contains("non-community") || raw.Contains("non community") || raw.Contains("yhteisön ulkopuol") || raw.Contains("ei yhteisöhankinta"))
        {
            return VatStatusKind.EuNonCommunity;
        }

        if (ImportToken.IsMatch(raw) || raw.Contains("tuonti"))
        {
            if (isProduct) return VatStatusKind.ImportGoods;
            if (isService) return VatStatusKind.ImportServices;
            return VatStatusKind.ImportGeneric;
        }

        // Trace "EU 25,5% (service)": no reverse-charge, outside, non-community or import text
        // applies, EuToken matches, and isService gives EuServices.
        if (EuToken.IsMatch(raw) || raw.Contains("community") || raw.Contains("yhteisö"))
        {
            if (isProduct) return VatStatusKind.EuGoods;
            if (isService) return VatStatusKind.EuServices;
            return VatStatusKind.EuGeneric;
        }

        if (raw.Contains("domestic") || raw.Contains("kotimaa")) return VatStatusKind.Domestic;
        if (raw.Contains("no vat") || raw.Contains("ei alv")) return VatStatusKind.NoVatRegistration;
        return VatStatusKind.Unknown;
    }

    // Match the whole-word "eu" token (avoids "europalet" etc.).
    private static readonly Regex EuToken = new(@"(?<![a-z])eu(?![a-z])", RegexOptions.Compiled);
    /// <summary>
    /// Only the left side is anchored, so "imports" and "importing" still match.
    /// </summary>
    private static readonly Regex ImportToken = new(@"(?<![a-z])import", RegexOptions.Compiled);

    // === presets / resolution ================================================

    public static VatStatusKind ClassifyId(ProcountorVatStatusConfig cfg, int statusId)
    {
        var s = cfg.Statuses.FirstOrDefault(x => x.Id == statusId);
        // An id missing from Statuses is still recognised as Domestic when it equals the domestic
        // id, so a config with an empty status list can classify it.
        return s is null
            ? (statusId == cfg.DomesticVatStatusId ? VatStatusKind.Domestic : VatStatusKind.Unknown)
            : Classify(s);
    }

    public static bool IsEuReverseChargeKind(VatStatusKind kind) =>
        kind == VatStatusKind.EuGoods
        || kind == VatStatusKind.EuServices
        || kind == VatStatusKind.EuGeneric;

    public static bool IsReverseChargeKind(VatStatusKind kind) =>
        IsEuReverseChargeKind(kind)
        || kind == VatStatusKind.InternationalServicesReverseCharge;

    // Resolves the international-services reverse-charge status whose name or
    // description carries the given Finnish VAT rate. Throws when Domestic is
    // missing (RequireDomestic) or when no such status exists.
    public static int ResolveInternationalServiceReverseCharge(ProcountorVatStatusConfig cfg, decimal finnishRate)
    {
        RequireDomestic(cfg);
        var status = cfg.Statuses.FirstOrDefault(s =>
            Classify(s) == VatStatusKind.InternationalServicesReverseCharge
            && NamedRate(s) is decimal rate
            && Math.Abs(rate - finnishRate) < 0.005m);
        return (status ?? throw new ProcountorConfigurationException(
            "Procountorista puuttuu kansainvälisen palvelukaupan Käännetty verovelvollisuus "
            + finnishRate.ToString("0.##", CultureInfo.GetCultureInfo("fi-FI"))
            + "% -status. Hae ALV-statukset asetuksista ja tarkista käytettävät ostojen statukset Procountorissa.")).Id;
    }

    public static bool IsImportKind(VatStatusKind kind) =>
        kind == VatStatusKind.ImportGoods || kind == VatStatusKind.ImportServices || kind == VatStatusKind.ImportGeneric;

    public static bool AllowsPercent(ProcountorVatStatusConfig cfg, int statusId, decimal vatPercent)
    {
        // The domestic status accepts any percent.
        if (statusId == cfg.DomesticVatStatusId)
        {
            return true;
        }

        var s = cfg.Statuses.FirstOrDefault(x => x.Id == statusId);
        if (s is null) return false;
        if (IsReverseChargeKind(Classify(s)))
        {
            // Reverse-charge statuses only accept 0 %.
            return vatPercent == 0m;
        }
        // A status whose text names a rate allows only that rate, within 0.005. One with no named
        // rate allows only 0 %. Example: "Import 24 %" allows 24 but not 25.5.
        var rate = NamedRate(s);
        if (rate is null) return vatPercent == 0m;
        return Math.Abs(rate.Value - vatPercent) < 0.005m;
    }

    public static decimal? NamedRate(ProcountorVatStatusItem status)
    {
        // The first digits followed by % win, and Name comes before Description. Example: "EU
        // 25,5% (product)" gives "25,5", which parses as 25.5 once the comma becomes a dot.
        var m = RateInName.Match(status.Name + " " + status.Description);
        return m.Success && decimal.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : null;
    }

    private static readonly Regex RateInName = new(@"(\d+(?:[.,]\d+)?)\s*%", RegexOptions.Compiled);

    public static int RequireDomestic(ProcountorVatStatusConfig cfg)
    {
        // Zero means no statuses were fetched, as in the empty per-environment config.
        if (cfg.DomesticVatStatusId == 0)
        {
            throw new ProcountorConfigurationException(
                "Procountorin ALV-statuksia ei ole haettu. Avaa asetukset ja valitse \"Hae ALV-statukset nykyisestä ympäristöstä\" ennen tallennusta.");
        }
        return cfg.DomesticVatStatusId;
    }

    public static int ResolveAuto(ProcountorVatStatusConfig cfg, string? vendorCountry, decimal vatPercent)
    {
        var domestic = RequireDomestic(cfg);
        // Trimming and upper-casing let " fi " match "FI".
        var country = vendorCountry?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(country) || country == "FI") return domestic;

        var isEu = EuCountryCodes.Contains(country);
        // A non-EU vendor with no VAT goes straight to the outside-EU status.
        if (!isEu && vatPercent <= 0m) return ResolveOutsideEu(cfg);

        var marked = isEu ? cfg.EuVatStatusId : cfg.ImportVatStatusId;
        // If no EU or import status is marked, the domestic status is used.
        if (marked == 0)
        {
            return domestic;
        }

        // Trace the default config, vendor "US" at 24 %: marked is 100 ("Import 0 %"), whose named
        // rate of 0 rejects 24, so the loop runs.
        if (vatPercent <= 0m || AllowsPercent(cfg, marked, vatPercent)) return marked;

        // marked status doesn't allow this percent → prefer a same-geography status that does
        foreach (var s in cfg.Statuses)
        {
            if (s.Id == marked) continue;
            var k = Classify(s);
            // Continuing the trace, 3 is OutsideEu with no named rate, so 24 is rejected. Then 103
            // "Import 24 %" is ImportGeneric with rate 24, so it is returned.
            if ((isEu ? IsEuReverseChargeKind(k) : IsImportKind(k) || k == VatStatusKind.OutsideEu) && AllowsPercent(cfg, s.Id, vatPercent))
            {
                return s.Id;
            }
        }
        return domestic;
    }

    public static int ResolveEuReverseCharge(
        ProcountorVatStatusConfig cfg,
        decimal finnishRate,
        ReceiptPurchaseType purchaseType = default)
    {
        RequireDomestic(cfg);
        // The default purchaseType selects services; only Good selects goods.
        var wantedKind = purchaseType == ReceiptPurchaseType.Good
            ? VatStatusKind.EuGoods
            : VatStatusKind.EuServices;
        // allowUnnamed decides whether a status with no rate in its text passes. A status with a
        // named rate passes only if that rate matches finnishRate.
        bool NamedOrUnnamedWhenEmpty(ProcountorVatStatusItem s, bool allowUnnamed)
        {
            var named = NamedRate(s);
            if (named is not decimal rate)
            {
                return allowUnnamed;
            }

            return Math.Abs(rate - finnishRate) < 0.005m;
        }
        int? Find(VatStatusKind kind, bool allowUnnamed) =>
            cfg.Statuses
                .Where(s => Classify(s) == kind && NamedOrUnnamedWhenEmpty(s, allowUnnamed))
                .Select(s => (int?)s.Id)
                .FirstOrDefault();
        // Only the first status with the marked id is considered, and only if it is the wanted
        // kind or EuGeneric.
        var marked = cfg.EuVatStatusId == 0
            ? null
            : cfg.Statuses
                .Where(s => s.Id == cfg.EuVatStatusId)
                .Take(1)
                .Where(s => (Classify(s) == wantedKind || Classify(s) == VatStatusKind.EuGeneric)
                    && NamedOrUnnamedWhenEmpty(s, true))
                .Select(s => (int?)s.Id)
                .FirstOrDefault();
        // Preference order: a wanted-kind status naming the rate, then an EuGeneric status naming
        // it, then the marked status, then wanted-kind or EuGeneric statuses without a rate. With
        // the defaults, Good at 24 % finds nothing: 6 names 0 and 104 names 25.5, so the code
        // throws.
        var resolved = Find(wantedKind, false)
            ?? Find(VatStatusKind.EuGeneric, false)
            ?? marked
            ?? Find(wantedKind, true)
            ?? Find(VatStatusKind.EuGeneric, true);

        if (resolved is null)
        {
            // The fi-FI format writes 25.5 as "25,5" and 24 as "24".
            var rateText = finnishRate.ToString("0.##", CultureInfo.GetCultureInfo("fi-FI"));
            var kind = purchaseType == ReceiptPurchaseType.Good ? "tavara" : "palvelu";
            throw new ProcountorConfigurationException(
                "Procountorin ALV-statuksista ei löydy statusta EU "
                + rateText + " % (" + kind + "), joten EU-ostoa ei voi kirjata käännetyllä verovelvollisuudella. "
                + "Hae ALV-statukset asetuksista uudelleen ja tarkista Procountorin käytettävät ostojen ALV-statukset.");
        }
        return resolved.Value;
    }

    public static int ResolveForeignVatNonDeductible(ProcountorVatStatusConfig cfg, string? vendorCountry)
    {
        // Foreign VAT that is not deductible: no reverse charge.
        var domestic = RequireDomestic(cfg);
        var country = vendorCountry?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(country) || country == "FI")
        {
            return domestic;
        }

        if (EuCountryCodes.Contains(country))
        {
            // With the defaults, "DE" resolves to 10: it is EuNonCommunity, and having no named
            // rate it allows 0 %.
            return FirstOfKind(cfg, VatStatusKind.EuNonCommunity, requireRate: 0m) ?? domestic;
        }

        return ResolveOutsideEu(cfg);
    }

    public static int ResolveOutsideEu(ProcountorVatStatusConfig cfg)
    {
        var domestic = RequireDomestic(cfg);
        // With the defaults this is 3, "Outside of the EU".
        return FirstOfKind(cfg, VatStatusKind.OutsideEu, requireRate: 0m) ?? domestic;
    }

    private static int? FirstOfKind(ProcountorVatStatusConfig cfg, VatStatusKind kind, decimal? requireRate = null)
    {
        foreach (var s in cfg.Statuses)
        {
            if (Classify(s) != kind) continue;
            // AllowsPercent accepts any rate for the domestic id, so a domestic status of this
            // kind passes the rate filter.
            if (requireRate is null || AllowsPercent(cfg, s.Id, requireRate.Value)) return s.Id;
        }
        return null;
    }
}
