namespace WeldeNor.Core.Licensing;

/// <summary>Versiotarkistuksen tila.</summary>
public enum VersionCheckState
{
    /// <summary>Tarkistus ei onnistunut.</summary>
    Unknown,
    /// <summary>Yhtään versiota ei ole vielä julkaistu.</summary>
    NothingReleased,
    /// <summary>Käytössä on uusin versio.</summary>
    Latest,
    /// <summary>Uudempi versio on julkaistu.</summary>
    NewerAvailable,

    CheckFailed = Unknown,
    Current = Latest,
    UpdateAvailable = NewerAvailable,
}

/// <summary>Versiotarkistuksen tulos: käytössä oleva versio, julkaisu ja käyttäjälle näytettävä viesti.</summary>
public sealed record VersionCheckResult(
    VersionCheckState State,
    string Current,
    ReleaseInfo? Release,
    string Message)
{
    public bool IsNewerAvailable => State == VersionCheckState.NewerAvailable;
}

/// <summary>valtenor.ai:ssa julkaistu versio.</summary>
/// <param name="Version">Versio tekstinä, vain numeroita ja pisteitä.</param>
/// <param name="Page">Julkaisun sivu (valtenor.ai-linkki).</param>
/// <param name="Notes">Julkaisutiedot (valtenor.ai-linkki) tai <c>null</c>.</param>
/// <param name="Published">Julkaisuaika tai <c>null</c>.</param>
public sealed record ReleaseInfo(
    string Version,
    string Page,
    string? Notes,
    DateTimeOffset? Published)
{
    /// <summary>Versio vertailua varten; lukukelvoton teksti on 0.0.</summary>
    public Version Parsed => GartaRo.TryParseVersion(Version, out var parsed) ? parsed : new Version(0, 0);
}
