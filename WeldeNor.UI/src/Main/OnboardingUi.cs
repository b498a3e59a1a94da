using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Procountor;

namespace WeldeNor.UI.Main;

public readonly record struct OnboardingEnvironmentChoice(
    string BaseUrl,
    bool Changes,
    string StoredValue);

public readonly record struct ProcountorPageNotice(
    string Text,
    StatusSeverity Severity);

/// <summary>
/// Presentation rules for the Procountor onboarding card and the choices made
/// after its response.
/// </summary>
public static class OnboardingUi
{
    /// <summary>The sandbox API origin.</summary>
    public const string TestBaseUrl = "https://pts-api.procountor.com";

    public const string NoConnectionOnProcountorPage =
        "Procountor-yhteyttä ei ole vielä. Valitse alta, miten yhdistät.";

    // Symmetrical with ProcountorActivationUi.NotePrefix.
    private const string NotePrefix = "Huom: ";

    /// <summary>
    /// What the onboarding card may say about this copy's licensing. Only a
    /// paid, activated key is bound to a response;
    /// <see cref="LicenseStatus.Sponsor"/> rides along on a free account's
    /// status too, and the key of a development override must not leave the
    /// machine. A sponsor without a name reads as no sponsor.
    /// </summary>
    public static OnboardingLicenseFacts LicenceFacts(
        LicenseStatus status, string? licenseKey)
    {
        // All three must hold; a development override never passes its key on even when it reports
        // paid and active.
        bool paidAndActive = status.IsPaidActive
            && !status.IsDevOverride
            && !string.IsNullOrWhiteSpace(licenseKey);
        // The sponsor name is trimmed, and whitespace alone counts as no sponsor.
        string? sponsor = status.Sponsor?.Name is { } name
            && !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : null;
        return new OnboardingLicenseFacts(
            paidAndActive,
            paidAndActive ? licenseKey : null,
            sponsor);
    }

    /// <summary>
    /// The API origin for the prepared environment, and whether it would
    /// replace what's stored. A stored URL that fails validation or names the
    /// other environment is replaced.
    /// </summary>
    public static OnboardingEnvironmentChoice EnvironmentFor(
        PreparedConnectionEnvironment environment, string currentBaseUrl)
    {
        string name = environment == PreparedConnectionEnvironment.Production
            ? "production"
            : "test";

        // Validation throws on a malformed stored URL; that case falls through to the default
        // origin.
        try
        {
            string origin = ProcountorEnvironment.ValidateBaseUrl(currentBaseUrl);
            // A valid stored URL for the same environment is kept as it is, with nothing to store.
            if (ProcountorEnvironment.GetEnvironmentName(origin) == name)
                return new OnboardingEnvironmentChoice(origin, false, null);
        }
        catch (ProcountorConfigurationException)
        {
            // An invalid stored URL is replaced below.
        }

        // Only the test origin is returned as a value to store; production stores null.
        return name == "test"
            ? new OnboardingEnvironmentChoice(TestBaseUrl, true, TestBaseUrl)
            : new OnboardingEnvironmentChoice("https://api.procountor.com", true, null);
    }

    /// <summary>
    /// The card's own visibility rule: offer only without a key, with a paid
    /// active licence, while nothing final has happened yet.
    /// </summary>
    public static bool ShowsPreparedSection(
        bool hasProcountorApiKey,
        OnboardingLicenseFacts facts,
        OnboardingRunResult? last,
        bool isWaiting,
        bool isRunning)
    {
        // Once a key exists or the licence isn't paid and active, the card never shows, whatever
        // the run state.
        if (hasProcountorApiKey || !facts.PaidAndActive) return false;
        // No result yet, or a run still waiting or in progress, keeps the offer visible.
        if (isWaiting || isRunning || last is null) return true;
        return last.Outcome is OnboardingRunOutcome.Skipped
            or OnboardingRunOutcome.Failed
            or OnboardingRunOutcome.NotYetPrepared
            or OnboardingRunOutcome.RequestRejected
            or OnboardingRunOutcome.NoLongerOffered
            or OnboardingRunOutcome.StorageFailed;
    }

    /// <summary>
    /// The section's own text: waiting first, then a failed run's own
    /// wording, then the standing offer. A run's own sentence may be blank,
    /// which is why it is checked here.
    /// </summary>
    public static string SectionText(
        OnboardingRunResult? last, bool isWaiting, string? sponsorName) =>
        isWaiting ? "Ohjelma tarkistaa muutaman minuutin välein, onko tilitoimistosi yhdistänyt Procountorin. Voit myös tarkistaa sen heti."
            : last is { Outcome: OnboardingRunOutcome.Failed or OnboardingRunOutcome.RequestRejected }
                && last.StatusText is { Length: > 0 } text
                ? text
                : "Jos tilitoimistosi on valmistellut Procountor-yhteyden, ohjelma ottaa sen käyttöön itse. Voit myös hakea sen heti.";

    /// <summary>
    /// An explicit fetch's answer: a still-waiting note, or the run's own
    /// text when it has one.
    /// </summary>
    public static string? FetchResultText(OnboardingRunResult result) =>
        result.Outcome == OnboardingRunOutcome.NotYetPrepared
            ? "Tarkistettu juuri: tilitoimistosi ei ole vielä yhdistänyt Procountoria. Ohjelma tarkistaa tilanteen uudelleen itsestään."
            : result.StatusText is { Length: > 0 } text ? text : null;

    /// <summary>The onboarding result line's severity.</summary>
    public static StatusSeverity SeverityFor(OnboardingRunOutcome outcome) =>
        outcome == OnboardingRunOutcome.Applied ? StatusSeverity.Success
        : outcome is OnboardingRunOutcome.StorageFailed
            or OnboardingRunOutcome.Failed
            or OnboardingRunOutcome.RequestRejected
            ? StatusSeverity.Warning
            : StatusSeverity.Informational;

    /// <summary>
    /// Replace the onboarding's own status line on the Procountor page: the
    /// previous run fact is removed, an applied run's setup lines are
    /// recomputed from the connection it stored, and the new fact is
    /// appended — de-duplicated against the same line another source wrote.
    /// Every other line is preserved. Returns null when nothing needs
    /// repainting, including silence about a finished card response.
    /// </summary>
    public static string? StatusLine(
        string? current, OnboardingRunResult result, string whenEmpty,
        IReadOnlyCollection<string>? setupLines = null)
    {
        // These outcomes leave the page's status text untouched.
        if (result.Outcome is OnboardingRunOutcome.Skipped
            or OnboardingRunOutcome.NoLongerOffered
            or OnboardingRunOutcome.StorageFailed)
            return null;

        // Only these outcomes contribute a line of their own, and their text may still be null.
        string? line = result.Outcome is OnboardingRunOutcome.Applied
            or OnboardingRunOutcome.NotYetPrepared
            or OnboardingRunOutcome.Failed
            or OnboardingRunOutcome.RequestRejected
                ? result.StatusText
                : null;
        bool waiting = result.Outcome == OnboardingRunOutcome.NotYetPrepared;
        bool applied = result.Outcome == OnboardingRunOutcome.Applied;

        string[] lines = (current ?? string.Empty)
            .Split(["\r\n", "\n"], StringSplitOptions.None);

        // A waiting line left from the start brings the setup lines back,
        // unless this run applied a connection.
        bool start = !waiting && lines.Any(IsWaitingLine);
        var kept = lines
            .Where(l => !IsOnboardingLine(l) || line is not null && WithoutNote(l) == line)
            .Where(l => KeepsSetupLine(l, waiting, applied, setupLines))
            .ToList();
        var appended = new List<string>();
        // After an applied run the recomputed setup lines come through the kept filter, not from
        // this restore.
        if (start && !applied && setupLines is not null)
        {
            appended.AddRange(setupLines.Where(s =>
                !string.IsNullOrWhiteSpace(s)
                && !kept.Any(l => WithoutNote(l) == s)));
        }
        if (line is not null && !kept.Any(l => WithoutNote(l) == line))
        {
            appended.Add(line);
        }

        // Nothing removed and nothing to add means there is nothing to repaint.
        if (kept.Count == lines.Length && appended.Count == 0) return null;

        // With no lines removed the original text is reused verbatim; when every kept line is
        // blank it becomes the empty fallback, or nothing if lines are about to be appended.
        string text = StartupWarnings.Append(
            kept.Count == lines.Length
                ? (current ?? string.Empty)
                : kept.All(string.IsNullOrWhiteSpace)
                    ? appended.Count == 0 ? whenEmpty : string.Empty
                    : string.Join(Environment.NewLine, kept),
            appended);
        // A rebuilt text equal to the current one still counts as no change.
        return string.Equals(text, current, StringComparison.Ordinal) ? null : text;
    }

    /// <summary>
    /// Whether a stored setup line survives this run: dropped while the
    /// connection is still waiting, and after an applied run kept only when
    /// the recomputed setup lines still hold it.
    /// </summary>
    private static bool KeepsSetupLine(
        string line, bool waiting, bool applied,
        IReadOnlyCollection<string>? setupLines)
    {
        if (!StartupWarnings.IsSetupLine(line)) return true;
        if (waiting) return false;
        // Without a recomputed list an applied run keeps the stored setup lines.
        return !applied || setupLines is null || setupLines.Contains(WithoutNote(line));
    }

    /// <summary>
    /// The status strip's Procountor line: no standing "put the API key back"
    /// hint while a handoff is on the way, the handoff's own title instead.
    /// </summary>
    public static ProcountorPageNotice? ProcountorNotice(
        string problem, bool hasProcountorApiKey, bool isWaiting,
        string? sponsorName)
    {
        // While waiting without a key, the handoff notice replaces any problem text.
        if (isWaiting && !hasProcountorApiKey)
            return new ProcountorPageNotice(
                OnboardingText.Waiting(sponsorName), StatusSeverity.Informational);
        if (string.IsNullOrWhiteSpace(problem)) return null;
        // A missing-connection problem is rewritten to the page's own guidance.
        return StartupWarnings.IsMissingConnection(problem, hasProcountorApiKey)
            ? new ProcountorPageNotice(
                NoConnectionOnProcountorPage, StatusSeverity.Warning)
            : new ProcountorPageNotice(problem, StatusSeverity.Warning);
    }

    /// <summary>
    /// The combined Settings result line: the activation's own sentences
    /// first, then the apply note, separated by a space, with a repeated
    /// sentence written once. Empty only when both are empty.
    /// </summary>
    /// <param name="procountor">
    /// The invitation's own intent, known only when the Settings page itself
    /// followed the link. When it names the organisation's own Procountor,
    /// the line ends with the next step of connecting it.
    /// </param>
    public static string ActivationSuccessMessage(
        string activationMessage,
        string statusMessage,
        InvitationProcountor? procountor = null)
    {
        string warnings = Sentence(activationMessage);
        string result = Sentence(statusMessage);
        string message;
        // An empty or identical result leaves only the activation text.
        if (result.Length is 0 || string.Equals(result, warnings, StringComparison.Ordinal))
            message = warnings;
        else if (warnings.Length is 0 || result.StartsWith(
                warnings.TrimEnd('.'), StringComparison.Ordinal))
            message = result;
        else
            message = warnings + " " + result;
        if (procountor == InvitationProcountor.Organisation)
            message = (message.Length is 0 ? string.Empty : message + " ")
                + "Yhdistä seuraavaksi ohjelma yrityksesi Procountoriin kohdassa Asetukset → Procountor.";
        return message;
    }

    /// <summary>
    /// Ends the result with one finished sentence; a missing full stop is
    /// added, ending punctuation is kept as it is.
    /// </summary>
    private static string Sentence(string text)
    {
        string value = text?.Trim() ?? string.Empty;
        // A trailing ')' is treated as ending punctuation, so no full stop is added after it.
        return value.Length is 0 || value[^1] is '.' or '!' or '?' or ')'
            ? value
            : value + ".";
    }

    /// <summary>
    /// Which card the signed-invitation panel presents: the prepared flow
    /// only when the lookup found a prepared invitation, and the closed card
    /// once its enrolment has closed.
    /// </summary>
    public static InvitationPanelMode PanelModeFor(
        InvitationLookupResult? lookup, DateOnly today)
    {
        // Anything other than a found, prepared invitation with its info, including a null lookup,
        // falls back to the classic card.
        if (lookup is not { Outcome: InvitationOutcome.Found, Info.IsPrepared: true } || lookup.Info is not { } info)
        {
            return InvitationPanelMode.Classic;
        }
        // Closing is checked against the caller's date, so the same invitation can switch modes
        // from one day to the next.
        return info.IsEnrollmentClosed(today)
            ? InvitationPanelMode.EnrollmentClosed
            : InvitationPanelMode.Prepared;
    }

    /// <summary>
    /// The activation step's severity: adopted available copy variants count
    /// as success; refusals, expiry, lack of copies and cancellation are
    /// Warnings rather than Errors — later advice after these outcomes is the
    /// caller's to add.
    /// </summary>
    public static StatusSeverity ActivationSeverity(ActivationOutcome outcome) => outcome switch
    {
        ActivationOutcome.Adopted
            or ActivationOutcome.Pending
            or ActivationOutcome.PendingCompanyApproval => StatusSeverity.Success,
        ActivationOutcome.ClosedByIt
            or ActivationOutcome.Expired
            or ActivationOutcome.NoCopiesAvailable
            or ActivationOutcome.NotANewCopy
            or ActivationOutcome.Cancelled => StatusSeverity.Warning,
        _ => StatusSeverity.Error,
    };

    private static bool IsWaitingLine(string line) =>
        WithoutNote(line).StartsWith("Procountor-yhteys odottaa tilitoimistoasi", StringComparison.Ordinal);

    /// <summary>
    /// Only one leading prefix is stripped; the comparison is ordinal and case-sensitive.
    /// </summary>
    private static string WithoutNote(string line) =>
        line.StartsWith(NotePrefix, StringComparison.Ordinal)
            ? line[NotePrefix.Length..]
            : line;

    // The onboarding's own status lines, with or without the note prefix.
    private static bool IsOnboardingLine(string line)
    {
        string plain = WithoutNote(line);
        // These prefixes must match the texts the onboarding writes, or old lines stay behind and
        // get duplicated.
        return plain.StartsWith("Procountor-yhteys odottaa tilitoimistoasi", StringComparison.Ordinal)
            || plain.StartsWith("Tilitoimiston valmistelemaa Procountor-yhteyttä ei voitu", StringComparison.Ordinal)
            || plain.StartsWith("Tilitoimiston valmistelema Procountor-yhteys ", StringComparison.Ordinal)
            || plain.Contains(" on valmistellut WeldeNorin: Procountor-yhteys ", StringComparison.Ordinal)
                && plain.EndsWith(" on käytössä.", StringComparison.Ordinal)
            || plain == "Valmisteltua Procountor-yhteyttä ei voitu hakea juuri nyt. Yritä hetken kuluttua uudelleen.";
    }
}
