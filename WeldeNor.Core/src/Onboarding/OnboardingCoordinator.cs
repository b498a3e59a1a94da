using System.Globalization;

namespace WeldeNor.Core.Onboarding;

/// <summary>
/// Mitä lisenssistä saa kertoa käyttöönotolle: vain maksullinen, voimassa oleva avain kulkee mukana.
/// </summary>
public sealed record OnboardingLicenseFacts(bool PaidAndActive, string? LicenseKey, string? SponsorName);

/// <summary>Valmistellun yhteyden käyttöönoton tulos: testattu ja tallennettu, tai syy miksi ei.</summary>
public sealed record OnboardingApplyResult(bool Success, string? CompanyName, string? Problem);

/// <summary>Käyttöönottoajon lopputulos.</summary>
public enum OnboardingRunOutcome
{
    /// <summary>Ajo ei koskenut tätä konetta (ei maksullista lisenssiä, ei hyväksyntää tai yhteys on jo).</summary>
    Skipped,
    /// <summary>Tilitoimiston valmistelema yhteys otettiin käyttöön.</summary>
    Applied,
    /// <summary>Tilitoimisto ei ole vielä yhdistänyt Procountoria; tarkistetaan uudelleen.</summary>
    NotYetPrepared,
    /// <summary>Valmisteltua yhteyttä ei ole tarjolla (tai se on jo käytetty).</summary>
    NoLongerOffered,
    /// <summary>Yhteyttä ei saatu haettua tai avattua.</summary>
    Failed,
    /// <summary>Procountor ei hyväksynyt yhteyttä, tai sitä ei voitu tallentaa.</summary>
    RequestRejected,
    /// <summary>Käyttöönoton merkintää ei voitu tallentaa; mitään ei muutettu.</summary>
    StorageFailed,
}

/// <summary>Käyttöönottoajon tulos ja tilarivin teksti (voi puuttua).</summary>
public sealed record OnboardingRunResult(OnboardingRunOutcome Outcome, string? StatusText);

/// <summary>
/// Tilitoimiston valmisteleman Procountor-yhteyden haku, avaus ja käyttöönotto. Yksi ajo kerrallaan:
/// kutsuja sarjallistaa ajot.
/// </summary>
public sealed class OnboardingCoordinator
{
    /// <summary>Kuinka usein odottava yhteys tarkistetaan uudelleen.</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);

    private readonly Func<OnboardingLicenseFacts> _facts;
    private readonly Func<bool> _hasProcountorApiKey;
    private readonly Func<bool> _privacyAccepted;
    private readonly IPreparedConnectionSource _source;
    private readonly Func<PreparedConnection, CancellationToken, Task<OnboardingApplyResult>> _apply;
    private readonly Func<string?> _loadApplied;
    private readonly Action<string?> _saveApplied;
    private readonly Action<string> _log;
    private volatile bool _waiting;

    /// <param name="apply">Testaa ja tallentaa avatun yhteyden.</param>
    /// <param name="loadApplied">Viimeksi käyttöön otetun yhteyden sormenjälki.</param>
    /// <param name="saveApplied">Tallentaa käyttöön otetun yhteyden sormenjäljen.</param>
    /// <param name="log">Loki; oletuksena <see cref="AppLog.Error"/>.</param>
    public OnboardingCoordinator(
        Func<OnboardingLicenseFacts> facts,
        Func<bool> hasProcountorApiKey,
        Func<bool> privacyAccepted,
        IPreparedConnectionSource source,
        Func<PreparedConnection, CancellationToken, Task<OnboardingApplyResult>> apply,
        Func<string?> loadApplied,
        Action<string?> saveApplied,
        Action<string>? log = null)
    {
        _facts = facts ?? throw new ArgumentNullException(nameof(facts));
        _hasProcountorApiKey = hasProcountorApiKey ?? throw new ArgumentNullException(nameof(hasProcountorApiKey));
        _privacyAccepted = privacyAccepted ?? throw new ArgumentNullException(nameof(privacyAccepted));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _loadApplied = loadApplied ?? throw new ArgumentNullException(nameof(loadApplied));
        _saveApplied = saveApplied ?? throw new ArgumentNullException(nameof(saveApplied));
        _log = log ?? AppLog.Error;
    }

    /// <summary>Tilitoimiston yhteyttä odotetaan; kutsuja tarkistaa uudelleen <see cref="RecheckInterval"/>in välein.</summary>
    public bool IsWaiting => _waiting;

    /// <summary>
    /// Hakee valmistellun yhteyden ja ottaa sen käyttöön. <paramref name="force"/> (käyttäjän oma haku)
    /// ottaa käyttöön myös yhteyden, joka on jo kerran otettu käyttöön tällä koneella.
    /// </summary>
    public async Task<OnboardingRunResult> RunAsync(bool force, CancellationToken ct = default)
    {
        var facts = _facts();
        if (!facts.PaidAndActive || facts.LicenseKey is null || !_privacyAccepted() || _hasProcountorApiKey())
        {
            _waiting = false;
            return new OnboardingRunResult(OnboardingRunOutcome.Skipped, null);
        }

        var sponsor = facts.SponsorName ?? string.Empty;
        var fetched = await _source.FetchAsync(facts.LicenseKey, ct).ConfigureAwait(false);
        switch (fetched.Status)
        {
            case PreparedConnectionFetchStatus.WaitingForSponsor:
                _waiting = true;
                return new OnboardingRunResult(OnboardingRunOutcome.NotYetPrepared, OnboardingText.Waiting(sponsor));
            case PreparedConnectionFetchStatus.Unavailable:
                // A passing failure keeps the waiting state, so the rechecks go on.
                _log("[Onboarding] Valmisteltua yhteyttä ei saatu: " + fetched.Problem);
                return new OnboardingRunResult(OnboardingRunOutcome.Failed, OnboardingText.Unavailable);
            case PreparedConnectionFetchStatus.Connection when fetched.Connection is not null:
                break;
            default:
                _waiting = false;
                return new OnboardingRunResult(OnboardingRunOutcome.NoLongerOffered, OnboardingText.NoConnection);
        }

        _waiting = false;
        var sealedConnection = fetched.Connection;
        var previous = _loadApplied();
        // The same connection is applied once; removing it afterwards must not bring it back by itself.
        if (!force && string.Equals(previous, sealedConnection.Fingerprint, StringComparison.Ordinal))
        {
            return new OnboardingRunResult(OnboardingRunOutcome.NoLongerOffered, null);
        }

        var opened = ConnectionSeal.Open(facts.LicenseKey, sealedConnection);
        if (opened.Status != ConnectionOpenStatus.Opened || opened.Connection is not { } connection)
        {
            _log("[Onboarding] Valmisteltua yhteyttä ei voitu avata: " + opened.Status);
            return new OnboardingRunResult(OnboardingRunOutcome.Failed, OnboardingText.OpenFailed);
        }

        if (_hasProcountorApiKey())
        {
            return new OnboardingRunResult(OnboardingRunOutcome.Skipped, OnboardingText.AlreadyConfigured);
        }

        // The mark is stored before the connection, so a run cut short never applies it twice; it is
        // put back when the connection was not taken into use.
        try
        {
            _saveApplied(connection.Fingerprint);
        }
        catch (Exception ex)
        {
            _log("[Onboarding] Käyttöönoton merkintää ei voitu tallentaa: " + ex.GetType().Name);
            return new OnboardingRunResult(OnboardingRunOutcome.StorageFailed, null);
        }

        var result = new OnboardingApplyResult(false, null, null);
        try
        {
            result = await _apply(connection, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("[Onboarding] Valmistellun yhteyden käyttöönotto: " + ex.GetType().Name);
        }
        finally
        {
            if (!result.Success) RestoreMark(previous);
        }

        if (!result.Success)
        {
            return new OnboardingRunResult(OnboardingRunOutcome.RequestRejected, OnboardingText.ApplyFailed(result.Problem ?? string.Empty));
        }

        var company = result.CompanyName ?? connection.CompanyName ?? connection.CompanyId.ToString(CultureInfo.InvariantCulture);
        return new OnboardingRunResult(OnboardingRunOutcome.Applied, OnboardingText.Applied(sponsor, company));
    }

    private void RestoreMark(string? previous)
    {
        try
        {
            _saveApplied(previous);
        }
        catch (Exception ex)
        {
            _log("[Onboarding] Käyttöönoton merkintää ei voitu palauttaa: " + ex.GetType().Name);
        }
    }
}
