using System.Linq;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Palvelimelle lähetettävä käyttöönottopyyntö.
/// </summary>
public sealed record ActivationRequest(
    string LicenseKey,
    string BusinessId,
    ActivationCompany? Company = null,
    string? Code = null);

/// <summary>
/// Yrityksen rekisteritiedot käyttöönottopyyntöön.
/// </summary>
public sealed record ActivationCompany(
    string Name,
    string Street,
    string PostalCode,
    string City,
    string Email,
    string Phone);

/// <summary>
/// Tilitoimistolta saadun käyttöönottokoodin tarkistus ja siihen liittyvät ilmoitukset.
/// </summary>
public static class ActivationCode
{
    /// <summary>
    /// Koodin pituus numeroina.
    /// </summary>
    public const int Length = 6;

    /// <summary>Koodikenttä on tyhjä.</summary>
    public const string RequiredMessage = "Kirjoita käyttöönottokoodi, jonka sait tilitoimistoltasi.";

    /// <summary>Kenttään on kirjoitettu jotain, mutta se ei ole kuusinumeroinen koodi.</summary>
    public const string InvalidMessage = "Käyttöönottokoodissa on kuusi numeroa.";

    /// <summary>Koodi on jo lukittu.</summary>
    public const string LockedMessage = "Koodi on lukittu liian monen yrityksen takia. Pyydä tilitoimistoltasi uusi koodi.";

    /// <summary>Koodi lukittui juuri tämän yrityksen jälkeen.</summary>
    public const string NowLockedMessage = "Koodi ei kelpaa, ja se on nyt lukittu. Pyydä tilitoimistoltasi uusi koodi.";

    /// <summary>
    /// Ilmoitus väärästä koodista <paramref name="attemptsLeft"/>-arvon mukaan;
    /// <c>null</c> tarkoittaa, ettei yritysten määrää tiedetä.
    /// </summary>
    public static string WrongCodeMessage(int? attemptsLeft) => attemptsLeft switch
    {
        { } n and > 0 => $"Koodi ei kelpaa. Yrityksiä jäljellä: {n}.",
        <= 0 => NowLockedMessage,
        _ => "Koodi ei kelpaa. Tarkista koodi.",
    };

    /// <summary>
    /// Poistaa tekstistä välilyönnit ja viivat ja hyväksyy tuloksen, jos siinä on
    /// tasan kuusi numeroa.
    /// </summary>
    public static bool TryNormalize(string? typed, out string code)
    {
        // The out value is always assigned, so on failure callers see an empty string, never stale
        // input.
        code = string.Empty;

        if (string.IsNullOrWhiteSpace(typed))
            return false;

        // Besides ASCII hyphens, this drops Unicode dashes and minus signs that copy-pasted or
        // autocorrected codes may contain, so "123 456" and "123–456" both become "123456".
        var compact = new string([.. typed.Where(c => !char.IsWhiteSpace(c)
            && c is not '-' and not '‐' and not '‑' and not '‒' and not '–' and not '—' and not '−')]);

        // IsAsciiDigit rejects other Unicode digits that char.IsDigit would accept; the assignment
        // inside the condition sets code only on success.
        return compact is { Length: Length } && compact.All(char.IsAsciiDigit)
            ? (code = compact) is not null
            : false;
    }

    /// <summary>
    /// <c>null</c>, kun koodi kelpaa; muuten kentän virheilmoitus.
    /// </summary>
    public static string? Validate(string? typed, out string code)
    {
        if (TryNormalize(typed, out code))
            return null;

        // Blank input gets the "required" message; anything else that fails, such as five digits
        // or letters, gets the six-digit message.
        return string.IsNullOrWhiteSpace(typed) ? RequiredMessage : InvalidMessage;
    }
}

/// <summary>
/// Yksittäisen käyttöönottokentän virhe.
/// </summary>
public sealed record ActivationFieldError(ActivationField Field, string Message);
