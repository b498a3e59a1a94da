/*
 * Validates the raw activation form and builds an ActivationRequest only when every check passes.
 * The key and business id are always required and are normalized through LicenseKey.TryNormalize
 * and BusinessId.TryNormalize. Company fields are checked only when at least one of them is
 * non-blank, and then all six are required. Each failing field adds one ActivationFieldError, so
 * the caller gets every problem at once through the out parameter.
 */
using System.Text.RegularExpressions;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Lisenssin aktivoinnin lomakkeen tiedot <em>ennen</em> niiden validointia – se, mitä asentajan
/// täyttämä lomake sisältää sellaisenaan. Yrityksen tiedot ovat valinnaiset, mutta jos jokin
/// niistä on annettu, kaikki tarkistetaan.
/// </summary>
public sealed record ActivationForm(
    string Key,
    string BusinessId,
    string? Name = null,
    string? Street = null,
    string? PostalCode = null,
    string? City = null,
    string? Email = null,
    string? Phone = null)
{
    /// <summary>Yrityksen nimen enimmäispituus.</summary>
    public const int MaxNameLength = 200;

    /// <summary>Katuosoitteen enimmäispituus.</summary>
    public const int MaxStreetLength = 200;

    /// <summary>Postitoimipaikan enimmäispituus.</summary>
    public const int MaxCityLength = 100;

    /// <summary>Sähköpostiosoitteen tekninen enimmäispituus.</summary>
    public const int MaxEmailLength = 254;

    // Postinumero on kansallisesti kiinteän muotoinen: viisi numeroa.
    private static readonly Regex PostalCodePattern = new(@"^\d{5}$", RegexOptions.Compiled);

    // Kevyt muototarkistus: paikallinen osa, @ ja domain.
    private static readonly Regex EmailPattern = new(@"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$", RegexOptions.Compiled);

    // Puhelinnumeron numerot lasketaan lisäksi erikseen: niitä pitää olla vähintään kuusi,
    // ja esim. "040x123" ei ole sallittu.
    private static readonly Regex PhonePattern = new(@"^\+?[0-9 ()\-]{6,24}$", RegexOptions.Compiled);

    /// <summary><c>true</c>, kun jokin yrityksen tiedoista on täytetty.</summary>
    public bool HasCompanyDetails =>
        new[] { Name, Street, PostalCode, City, Email, Phone }.Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Kokoaa <see cref="ActivationRequest"/> tästä lomakkeesta. Palauttaa <c>null</c>, jos
    /// kentissä on virheitä – virheet saa selville parametrin kautta, kaikki kerralla.
    /// </summary>
    public ActivationRequest? Validate(out IReadOnlyList<ActivationFieldError> errors)
    {
        List<ActivationFieldError> errorList = new();

        // Stays null unless TryNormalize succeeds. Every path that leaves it null also adds an
        // error, which is what makes the null-forgiving use in the final return valid.
        string? normalizedKey = null;
        // Blank input is checked first, so an empty field gets the "enter the key" message rather
        // than the format message.
        if (string.IsNullOrWhiteSpace(Key))
        {
            errorList.Add(new ActivationFieldError(ActivationField.Key, "Kirjoita käyttöönottoavain."));
        }
        else if (!LicenseKey.TryNormalize(Key, out normalizedKey))
        {
            errorList.Add(new ActivationFieldError(
                ActivationField.Key,
                "Avain ei ole oikeaa muotoa. Avain on muotoa P2A-XXXXX-XXXXX-XXXXX-XXXXX – tarkista, ettei siinä ole kirjoitusvirhettä."));
        }

        // Follows the same rule as the key: it is left null only on paths that also record an
        // error.
        string? normalizedBusinessId = null;
        if (string.IsNullOrWhiteSpace(BusinessId))
        {
            errorList.Add(new ActivationFieldError(ActivationField.BusinessId, "Kirjoita yrityksen Y-tunnus."));
        }
        else if (!Licensing.BusinessId.TryNormalize(BusinessId, out normalizedBusinessId))
        {
            errorList.Add(new ActivationFieldError(
                ActivationField.BusinessId,
                "Y-tunnus ei ole oikeaa muotoa (esimerkiksi 1234567-8). Tarkista tunnus."));
        }

        ActivationCompany? company = null;
        // Company details are all-or-nothing. For example, filling in only Email produces separate
        // errors for name, street, postal code, city and phone.
        if (HasCompanyDetails)
        {
            // Clean turns line breaks and tabs into single spaces and trims the edges, so the
            // length limits below count only the cleaned text.
            string companyName = Clean(Name);
            string companyStreet = Clean(Street);

            // Postinumerosta poistetaan välilyönnit kokonaan.
            string companyPostalCode = Clean(PostalCode).Replace(" ", string.Empty, StringComparison.Ordinal);
            string companyCity = Clean(City);
            string companyEmail = Clean(Email);
            string companyPhone = Clean(Phone);

            if (companyName.Length == 0)
            {
                errorList.Add(new ActivationFieldError(ActivationField.Name, "Kirjoita yrityksen nimi."));
            }
            else if (companyName.Length > MaxNameLength)
            {
                errorList.Add(new ActivationFieldError(
                    ActivationField.Name,
                    $"Yrityksen nimi on liian pitkä (enintään {MaxNameLength} merkkiä)."));
            }

            if (companyStreet.Length == 0)
            {
                errorList.Add(new ActivationFieldError(ActivationField.Street, "Kirjoita yrityksen katuosoite."));
            }
            else if (companyStreet.Length > MaxStreetLength)
            {
                errorList.Add(new ActivationFieldError(
                    ActivationField.Street,
                    $"Katuosoite on liian pitkä (enintään {MaxStreetLength} merkkiä)."));
            }

            // The pattern checks the value after spaces are removed. For example, " 00 100\n"
            // cleans to "00 100", then becomes "00100", which matches. A blank postal code fails
            // here because no separate empty check exists.
            if (!PostalCodePattern.IsMatch(companyPostalCode))
            {
                errorList.Add(new ActivationFieldError(ActivationField.PostalCode, "Postinumerossa pitää olla viisi numeroa."));
            }

            if (companyCity.Length == 0)
            {
                errorList.Add(new ActivationFieldError(ActivationField.City, "Kirjoita postitoimipaikka."));
            }
            else if (companyCity.Length > MaxCityLength)
            {
                errorList.Add(new ActivationFieldError(
                    ActivationField.City,
                    $"Postitoimipaikka on liian pitkä (enintään {MaxCityLength} merkkiä)."));
            }

            if (companyEmail.Length > MaxEmailLength || !EmailPattern.IsMatch(companyEmail))
            {
                errorList.Add(new ActivationFieldError(
                    ActivationField.Email,
                    "Kirjoita sähköpostiosoite muodossa nimi@yritys.fi."));
            }

            // The pattern alone accepts "(- )--", which has no digits, so the digit count is also
            // required. "+358 40 123 4567" passes with 12 digits, while "12-34-5" fails with only
            // five.
            if (!PhonePattern.IsMatch(companyPhone) || companyPhone.Count(char.IsAsciiDigit) < 6)
            {
                errorList.Add(new ActivationFieldError(
                    ActivationField.Phone,
                    "Kirjoita puhelinnumero numeroina, esimerkiksi 040 123 4567 tai +358 40 123 4567."));
            }

            // The company object is built even when its fields have errors. It is dropped because
            // the method returns null in that case.
            company = new ActivationCompany(companyName, companyStreet, companyPostalCode, companyCity, companyEmail, companyPhone);
        }

        // The out parameter is set before either return, so on success it holds an empty list.
        errors = errorList;

        if (errorList.Count > 0)
        {
            return null;
        }

        return new ActivationRequest(normalizedKey!, normalizedBusinessId!, company);
    }

    // Korvaa rivinvaihdot ja sarkaimet välilyönnillä ja leikkaa reunojen välilyönnit.
    private static string Clean(string? value) => Regex.Replace(value ?? String.Empty, @"[\r\n\t]+", " ").Trim();
}
