/*
 * Builds the Finnish privacy notice as a vertical panel of section headers and bullets, and shows
 * it in a modal dialog that turns the user's choice into a three-way answer. BuildContent reads
 * two local settings when it runs: whether a fallback service is allowed, and whether both own
 * client credentials are stored. Each read goes through Safe, so a settings read that throws gives
 * false and the notice is still built. The licence tier chooses which recognition bullets and
 * which tier-specific bullets appear. ShowDialogAsync wraps a freshly built panel in a
 * height-limited ScrollArea and maps the dialog result to true, false or null.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;

namespace WeldeNor.UI.Settings;

/// <summary>
/// "Mitä tietoja koneeltani lähtee?" -ilmoitus. Sisältö riippuu tilaustasosta: tunnistetaanko kuitti
/// valtenor.ai:n kautta vai käyttäjän omalla tekoälyavaimella.
/// </summary>
internal static class PrivacyNotice
{
    /// <summary>
    /// Besides being public, this text is the heading of the dialog built in ShowDialogAsync.
    /// </summary>
    public const string Title = "Tietosuoja: mitä tietoja koneeltasi lähtee";

    /// <param name="tier">Tilaustaso; <c>null</c> näyttää molemmat tunnistustavat.</param>
    public static StackPanel BuildContent(LicenseTier? tier)
    {
        // The method group is called inside Safe's try block, so a throwing read yields false and
        // selects the "fallback is off" wording; that bullet only appears for a null or Free tier.
        bool allowAltService = Safe(AppSettings.GetAllowAiFallback, fallback: false);
        // Both the client id and the secret must exist for the user's own key to count. If either
        // is missing, or the read throws, the bullet about the API key passing through valtenor.ai
        // is shown.
        bool hasOwnProcountorKey = Safe(() => AppSettings.HasProcountorClientId()
                                             && AppSettings.HasProcountorClientSecret(), fallback: false);

        // Children are added strictly in display order, so the order of the Add calls below is the
        // order the user reads; Spacing puts 6 units between every header and bullet.
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(SettingsUi.Body(
            "WeldeNor lukee kuitin tekoälyn avulla ja tallentaa sen Procountoriin. "
            + "Näin tietosi kulkevat:"));

        body.Children.Add(SettingsUi.SectionHeader("Kun kuitti tunnistetaan"));

        // A null tier is the unknown case: both recognition descriptions are shown, each prefixed
        // with the situation it applies to, so the notice holds whichever way the receipt is read.
        if (tier == null)
        {
            body.Children.Add(SettingsUi.Bullet(
                "Kun tekoäly sisältyy ohjelmaan: Kuitin PDF lähetetään koneeltasi suoraan tekoälypalvelu "
                + "OpenRouterin EU-alueelle (OpenRouter, Inc., Yhdysvallat), ja se käsitellään Anthropicin "
                + "Claude-mallilla Google Cloudin palvelimilla EU:ssa. Kuittia ei säilytetä käsittelyn jälkeen "
                + "eikä käytetä tekoälyn kouluttamiseen. valtenor.ai (Calnovan Oy) ei näe kuittia: se antaa vain "
                + "kuittikohtaisen, 15 minuuttia voimassa olevan käyttöoikeuden ja laskee kiintiön."));
            body.Children.Add(SettingsUi.Bullet(
                "Kun käytät omaa tekoälyavaintasi: Kuitin PDF lähetetään suoraan valitsemallesi tekoälypalvelulle "
                + "omalla avaimellasi: Claude (Anthropic, Yhdysvallat) tai Moonshot (palvelin Kiinassa). "
                + "Kuitti ei kulje valtenor.ai:n kautta."));
        }
        else if (tier.Value.UsesGartaRoExtraction())
        {
            // Tiers for which UsesGartaRoExtraction returns true get only the first of the two
            // null-tier texts, without its prefix.
            body.Children.Add(SettingsUi.Bullet(
                "Kuitin PDF lähetetään koneeltasi suoraan tekoälypalvelu OpenRouterin EU-alueelle "
                + "(OpenRouter, Inc., Yhdysvallat), ja se käsitellään Anthropicin Claude-mallilla Google Cloudin "
                + "palvelimilla EU:ssa. Kuittia ei säilytetä käsittelyn jälkeen eikä käytetä tekoälyn "
                + "kouluttamiseen. valtenor.ai (Calnovan Oy) ei näe kuittia: se antaa vain kuittikohtaisen, "
                + "15 minuuttia voimassa olevan käyttöoikeuden ja laskee kiintiön."));
        }
        else
        {
            // Every other non-null tier gets only the own-key text, again without the prefix used
            // in the null case.
            body.Children.Add(SettingsUi.Bullet(
                "Kuitin PDF lähetetään suoraan valitsemallesi tekoälypalvelulle omalla avaimellasi: "
                + "Claude (Anthropic, Yhdysvallat) tai Moonshot (palvelin Kiinassa). Kuitti ei kulje valtenor.ai:n kautta."));
        }

        // The fallback sentence exists only for a null or Free tier; any other tier shows neither
        // variant. Example: tier Free with the setting true shows the "fallback allowed" text, and
        // with the read throwing shows the "off" text.
        if (tier == null || tier == LicenseTier.Free)
        {
            body.Children.Add(SettingsUi.Bullet(allowAltService
                ? "Varapalvelu on sallittu: jos valittu palvelu ei vastaa, kuitti lähetetään toiseen palveluun."
                : "Kuittia ei lähetetä toiseen palveluun ilman lupaasi (varapalvelu on pois päältä)."));
        }

        // Added for every tier, so it always closes the recognition section whichever branch ran
        // above.
        body.Children.Add(
            SettingsUi.Bullet(
                "Kuitissa voi olla henkilötietoja, kuten nimi, osoite tai kortin loppunumerot."));

        body.Children.Add(SettingsUi.SectionHeader("Kun kuitti tallennetaan"));

        body.Children.Add(SettingsUi.Bullet(
            "Tosite ja kuitin PDF lähetetään Procountoriin yrityksesi kirjanpitoon."));
        body.Children.Add(SettingsUi.Bullet(
            "Tilauksen tositekiintiötä varten valtenor.ai:lle lähtee tieto jokaisesta tallennetusta tositteesta "
            + "(vain lukumäärä, ei tositteen sisältöä). Jos tallennus epäonnistuu, mukana on virheen "
            + "laji, esimerkiksi Procountorin virhekoodi."));
        // The negation matters: a stored pair of own credentials hides this bullet, and every
        // bullet after it up to the next header is unconditional.
        if (!hasOwnProcountorKey)
        {
            body.Children.Add(SettingsUi.Bullet(
                "Procountor-kirjautumisessa API-avaimesi kulkee valtenor.ai:n kautta Procountoriin. "
                + "valtenor.ai ei tallenna avainta eikä näe kirjanpitoasi."));
        }
        body.Children.Add(SettingsUi.Bullet(
            "Jos yhdistät Procountoriin itse (Asetukset → Procountor: Olen pääkäyttäjä tai En ole pääkäyttäjä), "
            + "Procountor luovuttaa yrityksesi API-avaimen valtenor.ai:lle. valtenor.ai salaa avaimen heti tämän koneen "
            + "WeldeNorin luomalle avaimelle, eikä pysty avaamaan sitä. Salattu avain odottaa valtenor.ai:ssa, "
            + "kunnes ohjelma noutaa sen, enintään 48 tuntia yhdistämisen aloittamisesta, ja se poistetaan "
            + "viimeistään 15 minuutin kuluttua noudosta. Yhteys otetaan käyttöön vasta, kun hyväksyt sen ohjelmassa."));
        body.Children.Add(SettingsUi.Bullet(
            "Jos tilitoimistosi on valmistellut Procountor-yhteyden, yrityksesi Procountor API -avain säilytetään "
            + "valtenor.ai:ssa salattuna. Kun lisenssi on otettu käyttöön, avaimen voi avata vain käyttöönottoavaimellasi "
            + "(lisenssiavaimella), eikä valtenor.ai pysty avaamaan sitä. Ohjelma hakee yhteyden valtenor.ai:sta "
            + "lisenssiavaimella, testaa sen Procountorista ja tallentaa avaimen tälle koneelle salattuna."));

        body.Children.Add(SettingsUi.SectionHeader("Lisäksi"));

        body.Children.Add(SettingsUi.Bullet(
            "Tilauksen ja kiintiöiden tarkistusta varten valtenor.ai:lle lähtee laitetunnisteen tiiviste, ohjelman versio ja lisenssiavain, jos sinulla on sellainen."));
        body.Children.Add(SettingsUi.Bullet(
            "Kun otat lisenssiavaimen käyttöön asennuksessa tai asetuksissa, valtenor.ai:lle lähtevät yrityksesi "
            + "Y-tunnus ja avaimen ensimmäisessä käyttöönotossa myös yrityksen nimi, osoite, sähköpostiosoite ja "
            + "puhelinnumero. Calnovan Oy tallentaa ne asiakastietoihin lisenssin ja laskutuksen hoitamista varten."));
        body.Children.Add(SettingsUi.Bullet(
            "Kun käyttöönottoavain tarkistetaan ja otetaan käyttöön asennuksessa tai asetuksissa, "
            + "valtenor.ai:lle lähtevät avain, käyttöönottokoodi (jos tilitoimistosi antoi sellaisen) ja laitetunnisteen "
            + "tiiviste. Jos tilitoimistosi on valmistellut ohjelman, valtenor.ai kertoo yrityksen, jolle se on "
            + "valmisteltu, eikä yrityksen tietoja kysytä."));
        body.Children.Add(SettingsUi.Bullet(
            "Lisenssiavaimella haetaan valtenor.ai:sta myös tilitoimistosi tai yrityksesi asetuspaketti "
            + "(kulutyypit ja tiliöintiasetukset). Sitä varten koneelta ei lähde muuta tietoa."));
        body.Children.Add(SettingsUi.Bullet(
            "Ilmaisen version kiintiö on Procountor-yrityskohtainen: kun yhdistät Procountoriin, valtenor.ai tallentaa "
            + "yrityksen tunnisteesta lasketun tiivisteen. Yrityksen nimeä tai tunnistetta ei tallenneta."));
        // The success and token-count report is described only where valtenor.ai does the
        // recognition, or where the tier is unknown. Own-key tiers never see it.
        if (tier == null || tier.Value.UsesGartaRoExtraction())
        {
            body.Children.Add(SettingsUi.Bullet(
                "Tekoälytunnistuksen jälkeen valtenor.ai:lle lähtee tieto siitä, onnistuiko tunnistus, ja käytettyjen "
                + "tekoälytokenien määrä, jotta epäonnistunut tunnistus palautuu kiintiöön. Kuitin sisältöä ei lähetetä."));
        }
        // Unlike the report above, this usage-statistics bullet is added for all tiers, including
        // own-key ones.
        body.Children.Add(SettingsUi.Bullet(
            "Käyttötilastoa varten valtenor.ai:lle lähtee tieto ohjelman käynnistyksestä ja jokaisesta kuitin "
            + "luvusta (onnistuiko luku ja virheen laji) sekä ohjelman versio ja tilaustaso. Ne tallennetaan vain "
            + "päiväkohtaisina lukumäärinä, ilman laitetunnistetta ja kuitin tietoja."));

        body.Children.Add(SettingsUi.SectionHeader("Kun siirrät asetukset toiselle koneelle"));

        body.Children.Add(SettingsUi.Bullet(
            "Asetusten siirto (Asetukset → Ylläpito) salaa valitsemasi asetukset koneellasi "
            + "siirtokoodilla ja salasanalla. Paketissa voi olla avaimia ja henkilötietoja, kuten kululaskujen saaja ja IBAN. "
            + "valtenor.ai säilyttää salattua pakettia enintään 7 vuorokautta, kunnes se noudetaan toiselle koneelle, "
            + "eikä Calnovan Oy pysty avaamaan sitä."));

        body.Children.Add(SettingsUi.SectionHeader("Mitä koneellesi jää"));

        body.Children.Add(SettingsUi.Bullet("Asetukset, salatut avaimet ja ohjelman lokit."));

        // Takes a label and a target address; how SettingsUi.Link renders them is decided inside
        // that helper.
        body.Children.Add(SettingsUi.Link("Lue tietosuojaseloste", "https://valtenor.ai/weldenor/tietosuoja"));

        // The hint is the last child and tells the user that declining still leaves manual entry,
        // which matches the false result returned by ShowDialogAsync.
        body.Children.Add(SettingsUi.Hint(
            "Jos et hyväksy, voit silti käyttää ohjelmaa ja täyttää kuitit käsin. "
            + "Voit hyväksyä ilmoituksen myöhemmin kohdassa Asetukset → Tietoja."));
        // Each call returns a new panel built from the settings as read right now, so a changed
        // setting shows up the next time the notice is built.
        return body;
    }

    /// <returns>true, kun tiedot hyväksyttiin; false, kun hylättiin; null, jos ikkuna suljettiin muuten.</returns>
    public static async Task<bool?> ShowDialogAsync(XamlRoot xamlRoot, LicenseTier? tier)
    {
        // The height follows the window but never drops under 240: an 800-tall root gives 580,
        // while a 400-tall root gives 180, which is raised to 240.
        var scroll = new ScrollArea(BuildContent(tier))
        {
            MaxHeight = Math.Max(240, xamlRoot.Size.Height - 220),
        };
        // Adds 12 units of padding on the right edge of the scroll viewer, between the text and
        // the edge.
        scroll.Viewer.Padding = new Thickness(0, 0, 12, 0);

        // DefaultButton Primary makes the Enter key accept. No close button text is set, so the
        // only way to a None result is dismissing the dialog some other way.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = Title,
            Content = scroll,
            PrimaryButtonText = "Hyväksyn",
            SecondaryButtonText = "En nyt – täytän kuitit käsin",
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await dialog.ShowAsync();
        // Primary (accept) maps to true and Secondary (fill receipts by hand) maps to false. Any
        // other result, such as None from dismissal, maps to null, so callers can tell "declined"
        // from "not answered".
        return result switch
        {
            ContentDialogResult.Primary => true,
            ContentDialogResult.Secondary => false,
            _ => null,
        };
    }

    /// <summary>
    /// Calls read once and returns its value. If the call throws any exception, the exception is
    /// discarded and fallback is returned instead. Both settings reads in BuildContent go through
    /// this, so neither can stop the notice from being built.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }
}
