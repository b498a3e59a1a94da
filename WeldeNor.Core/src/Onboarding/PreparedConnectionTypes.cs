using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.Onboarding;

/// <summary>Procountor-ympäristö, johon valmisteltu yhteys kuuluu.</summary>
public enum PreparedConnectionEnvironment
{
    Production,
    Test,
}

/// <summary>Mitä valtenor.ai vastasi valmistellun yhteyden hakuun.</summary>
public enum PreparedConnectionFetchStatus
{
    /// <summary>Yhteyttä ei ole tälle avaimelle, tai avain puuttuu.</summary>
    None,
    /// <summary>Sinetöity yhteys saatiin.</summary>
    Connection,
    /// <summary>Tilitoimisto ei ole vielä yhdistänyt Procountoria.</summary>
    WaitingForSponsor,
    /// <summary>Tilitoimisto ei ole valmistellut yhteyttä.</summary>
    NoConnection,
    /// <summary>Hyväksyttävää vastausta ei saatu.</summary>
    Unavailable,
}

/// <summary>Valmistellun yhteyden lähde.</summary>
public interface IPreparedConnectionSource
{
    Task<PreparedConnectionFetchResult> FetchAsync(string licenseKey, CancellationToken ct = default);
}

/// <summary>Avattu, tilitoimiston valmistelema Procountor-yhteys.</summary>
/// <param name="Fingerprint">Sinetöidyn yhteyden sormenjälki (<see cref="SealedConnection.Fingerprint"/>).</param>
public sealed record PreparedConnection(
    PreparedConnectionEnvironment Environment,
    long CompanyId,
    string? CompanyName,
    string ApiKey,
    DateTimeOffset? PreparedAt,
    string Fingerprint)
{
    /// <summary>The API key is left out, so logging the record never writes it.</summary>
    public override string ToString() =>
        $"PreparedConnection {{ Environment = {Environment}, CompanyId = {CompanyId}, Fingerprint = {Fingerprint} }}";
}

/// <summary>Sinetöidyn yhteyden avaamisen tila.</summary>
public enum ConnectionOpenStatus
{
    Opened,
    /// <summary>Lisenssiavain ei ole oikeaa muotoa.</summary>
    InvalidLicenseKey,
    /// <summary>Tunnus tai sinetöidyt osat eivät ole oikeaa muotoa.</summary>
    InvalidFormat,
    /// <summary>Tuntematon muotoversio.</summary>
    UnsupportedVersion,
    /// <summary>Avain ei avaa kääreä (väärä avain tai vaihdettu tunnus).</summary>
    WrongKey,
    /// <summary>Sinetti ei auennut.</summary>
    SealBroken,
    /// <summary>Sinetin sisältö ei kelpaa.</summary>
    InvalidPayload,
}

/// <summary>Sinetöidyn yhteyden avaamisen tulos; <see cref="Connection"/> on mukana vain, kun se avattiin.</summary>
public sealed record ConnectionOpenResult(ConnectionOpenStatus Status, PreparedConnection? Connection);
