namespace WeldeNor.Core.Licensing;

/// <summary>Lisenssin aktivoinnin lopputulos.</summary>
public sealed record ActivationResult(ActivationOutcome Outcome, string Message)
{
    /// <summary>Käyttöavain hyväksyttiin: aktivoitu nyt, jo aiemmin aktivoitu tai odottaa käsittelyä.</summary>
    public bool IsSuccess => Outcome
        is ActivationOutcome.Activated
        or ActivationOutcome.AlreadyActivated
        or ActivationOutcome.Pending;

    /// <summary>
    /// Palvelimelta saatu yrityksen nimi. <c>null</c>, kun nimeä ei saatu.
    /// </summary>
    public string? Company { get; init; }

    /// <summary>
    /// Sponsoroidun avaimen sponsorin nimi tai tunniste. <c>null</c>, kun avain ei ole
    /// sponsoroitu tai tunnistetta ei saatu.
    /// </summary>
    public string? SponsorName { get; init; }

    /// <summary>
    /// Onnistuneen aktivoinnin vahvistusteksti näytölle. Sponsorin nimi näytetään ensin, ja
    /// yrityksen nimi lisätään, kun se eroaa sponsorin nimestä.
    /// </summary>
    public string? SuccessText
    {
        get
        {
            // Only null or empty counts as missing here, so a whitespace-only sponsor name would
            // still take the sponsor branch.
            if (String.IsNullOrEmpty(SponsorName))
            {
                // Without a sponsor, the text falls back to the company name, or to the bare
                // confirmation when neither is known.
                return String.IsNullOrEmpty(Company)
                    ? "Lisenssi otettu käyttöön."
                    : $"Lisenssi otettu käyttöön: {Company}";
            }

            // The company is appended only when it differs by an exact, case-sensitive comparison.
            // For example, sponsor "A" and company "B" give "Lisenssi: A – B", while matching
            // names give just "Lisenssi: A".
            return $"Lisenssi: {SponsorName}" + (String.IsNullOrEmpty(Company) || Company == SponsorName ? String.Empty : $" – {Company}");
        }
    }

    /// <summary>Kenttä, johon virhe liittyy; <c>null</c>, kun virhe ei liity yksittäiseen kenttään.</summary>
    public ActivationField? Field { get; init; }

    /// <summary>
    /// Jäljellä olevien aktivointiyritysten määrä; <c>null</c>, kun määrää ei tiedetä.
    /// </summary>
    public int? AttemptsLeft { get; init; }

    /// <summary>
    /// <c>true</c>, kun syötetty avain ei kelpaa (ei löydy, virheellinen tai peruttu) –
    /// eli avaimen tarkistaminen ja uudelleen kirjoittaminen on järkevää.
    /// </summary>
    public bool IsCodeProblem =>
        Outcome is ActivationOutcome.KeyNotFound
            or ActivationOutcome.KeyInvalid
            or ActivationOutcome.KeyRevoked;
}
