using System.Globalization;

namespace WeldeNor.Core.Onboarding;

/// <summary>
/// Texts shared with the invitation reference (INVITATION.md): the setup form is built against it and
/// the support staff read from it, so both must say the same thing.
/// </summary>
public static class InvitationText
{
    /// <summary>Code field label: the six-digit activation code.</summary>
    public const string CodeLabel = "Käyttöönottokoodi";

    /// <summary>Code field placeholder.</summary>
    public const string CodePlaceholder = "123 456";

    /// <summary>Code field tooltip: what the code is and where the user gets it.</summary>
    public const string CodeTooltip = "Kuusinumeroinen koodi, jonka tilitoimistosi kertoi sinulle erikseen. Se ei ole kutsuviestissä.";

    /// <summary>Code field hint shown next to the field when no code came with the invitation.</summary>
    public const string CodeHint = "Jos sinulla ei ole koodia, pyydä se tilitoimistoltasi.";

    /// <param name="sponsorName">Display name of the person who prepared the connection, if any.</param>
    /// <param name="company">Company name from the invitation, if any.</param>
    /// <param name="businessId">Company business ID (e.g. <c>1234567-8</c>).</param>
    public static string Confirmation(string? sponsorName, string? company, string businessId)
    {
        // With no company name, the business ID alone names the company.
        var name = company is { Length: > 0 } ? $"{company} ({businessId})" : businessId;
        // An empty sponsor name falls back to the impersonal wording.
        return sponsorName is { Length: > 0 }
            ? $"{sponsorName} on valmistellut WeldeNorin yritykselle {name}."
            : $"WeldeNor on valmisteltu yritykselle {name}.";
    }

    /// <summary>
    /// Text for closed enrollment.
    /// </summary>
    /// <remarks>
    /// Notice only: the server still answers normally and will not stop an enrollment.
    /// </remarks>
    public static string EnrollmentClosed(DateOnly? until)
        => until is { } date
            ? $"Käyttöönottoaika on päättynyt {date.ToString("d.M.yyyy", CultureInfo.InvariantCulture)}. Pyydä tilitoimistoasi avaamaan käyttöönotto uudelleen."
            : "Käyttöönottoaika on päättynyt. Pyydä tilitoimistoasi avaamaan käyttöönotto uudelleen.";
}
