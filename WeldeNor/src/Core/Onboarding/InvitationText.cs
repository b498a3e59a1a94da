/*
 * Builds the Finnish sentences shown for an invitation: who prepared the program for which
 * company, and the notice that enrollment has closed, with the date written day.month.year when
 * known. It also holds the fixed labels for the activation-code field.
 */
using System.Globalization;
namespace WeldeNor.Core.Onboarding;
/// <summary>
/// Kutsuun liittyvät käyttäjälle näytettävät tekstit.
/// </summary>
public static class InvitationText
{
    /// <summary>Vahvistuslause valmistellulle kutsulle.</summary>
    public static string Confirmation(string? sponsorName, string? company, string businessId)
    {
        // With a company the result reads like "Esimerkki Oy (1234567-1)", otherwise just the
        // business id. An empty sponsor name picks the passive sentence.
        var yritys = !string.IsNullOrEmpty(company) ? company + " (" + businessId + ")" : businessId;
        return string.IsNullOrEmpty(sponsorName)
            ? $"WeldeNor on valmisteltu yritykselle {yritys}."
            : $"{sponsorName} on valmistellut WeldeNorin yritykselle {yritys}.";
    }

    /// <summary>Lause, kun käyttöönottoaika on ohi.</summary>
    public static string EnrollmentClosed(DateOnly? until) =>
        until is { } date
            ? $"Käyttöönottoaika on päättynyt {date.ToString("d.M.yyyy", CultureInfo.InvariantCulture)}. Pyydä tilitoimistoasi avaamaan käyttöönotto uudelleen."
            : "Käyttöönottoaika on päättynyt. Pyydä tilitoimistoasi avaamaan käyttöönotto uudelleen.";

    /// <summary>
    /// Field texts for entering the activation code; the placeholder shows six digits grouped three
    /// and three.
    /// </summary>
    public const string CodeLabel = "Käyttöönottokoodi";
    public const string CodePlaceholder = "123 456";
    public const string CodeTooltip =
        "Kuusinumeroinen koodi, jonka tilitoimistosi kertoi sinulle erikseen. Se ei ole kutsuviestissä.";
    public const string CodeHint = "Jos sinulla ei ole koodia, pyydä se tilitoimistoltasi.";
}
