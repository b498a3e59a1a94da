using System.Collections.Generic;
using System.Linq;

namespace WeldeNor.UI;

/// <summary>
/// Startup warning policy: Procountor connection/key failures are presented as
/// setup guidance. Other warnings keep their original wording to help
/// troubleshooting, but newly probed Procountor problems use this policy.
/// </summary>
internal static class StartupWarnings
{
    /// <summary>Prefix shared by every Procountor-related warning.</summary>
    public const string ConnectionPrefix = "Procountor-yhteys ei toimi: ";

    /// <summary>MainPage prepends this marker to warning lines.</summary>
    private const string NotePrefix = "Huom: ";

    /// <summary>
    /// Offer shown only when the user has used WeldeNor before and is
    /// opening it on a new computer without a Procountor key or license key.
    /// </summary>
    public const string TransferHint =
        "Onko WeldeNor jo käytössä toisella koneellasi? Siirrä asetukset sieltä: Asetukset → Ylläpito → Aktivoi toiselta koneelta.";

    /// <summary>
    /// Compared ordinally after trimming in IsMissingConnection, so the reported problem must match
    /// this text exactly to be treated as "no connection".
    /// </summary>
    public const string MissingApiKeyReason =
        "Procountorin API-avain puuttuu. Syötä API-avain asetuksiin.";

    public const string NoConnectionWarning =
        "Procountor-yhteyttä ei ole vielä. Yhdistä ohjelma Procountoriin kohdassa Asetukset → Procountor. Kuittia ei voi tallentaa Procountoriin ennen sitä.";

    public const string ProblemSuffix =
        " Kuittia ei voi tallentaa Procountoriin ennen kuin asia on korjattu.";

    /// <summary>
    /// A missing key alone counts as a missing connection, whatever the problem text says; a null
    /// problem with a key present is simply not a match.
    /// </summary>
    public static bool IsMissingConnection(string problem, bool hasProcountorApiKey)
        => !hasProcountorApiKey
           || string.Equals(problem?.Trim(), MissingApiKeyReason, System.StringComparison.Ordinal);

    /// <summary>
    /// A real problem keeps its wording and gains ProblemSuffix; that suffix is what IsSetupLine
    /// later uses to recognise the line.
    /// </summary>
    public static string ProcountorProblemWarning(string problem, bool hasProcountorApiKey)
        => IsMissingConnection(problem, hasProcountorApiKey)
            ? NoConnectionWarning
            : problem.TrimEnd() + ProblemSuffix;

    /// <summary>
    /// Setup messages the user resolves themselves. Not shown while logged off:
    /// receipt warnings ("pages remaining", "failed to read") stay visible.
    /// </summary>
    public static bool IsSetupLine(string line)
    {
        // Lines added after the first by Append carry NotePrefix, so it is stripped before the
        // exact comparisons below.
        var text = line.StartsWith(NotePrefix, System.StringComparison.Ordinal)
            ? line[NotePrefix.Length..]
            : line;

        // Exact matches only: a setup text with extra characters is not treated as a setup line,
        // except through the ProblemSuffix ending.
        return text == NoConnectionWarning
               || text == TransferHint
               || text.EndsWith(ProblemSuffix, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Current warning view while logged off: setup lines are replaced by <paramref name="waitingLine"/>.
    /// </summary>
    public static IReadOnlyList<string> ForWaiting(
        IEnumerable<string> warnings,
        string waitingLine)
        => string.IsNullOrWhiteSpace(waitingLine)
            ? warnings.ToList()
            : warnings.Where(w => !IsSetupLine(w)).Append(waitingLine).ToList();

    /// <summary>
    /// Transfer hint only applies to a user who has used WeldeNor before: privacy
    /// notice accepted and no Procountor key or license key on this computer.
    /// </summary>
    public static bool ShouldOfferTransfer(bool privacyAccepted, bool hasProcountorKey, bool hasLicenseKey)
        => privacyAccepted && !hasProcountorKey && !hasLicenseKey;

    /// <summary>
    /// Adds or removes <see cref="TransferHint"/> in the note view. The hint is added
    /// only when offering has just started and it is not already shown; it is removed
    /// when offering stops. When the whole note becomes empty, <paramref name="whenEmpty"/>
    /// is shown instead.
    /// Null = view unchanged.
    /// </summary>
    public static string? UpdateTransferHint(string? current, bool offer, bool offerChanged, string whenEmpty)
    {
        // Null is treated as empty, but the final comparison is made against the original current,
        // so a null view that stays empty still yields an empty string.
        var text = current ?? string.Empty;
        var lines = text.Split(["\r\n", "\n"], System.StringSplitOptions.None);

        static bool IsHintLine(string l)
            => l == TransferHint || l == NotePrefix + TransferHint;

        string next;

        if (offer)
        {
            // Only the transition into offering adds the hint, so a hint the user no longer sees
            // is not added again on every refresh.
            if (!offerChanged || lines.Any(IsHintLine)) return null;

            next = Append(text, new[] { TransferHint });
        }
        else
        {
            var kept = lines.Where(l => !IsHintLine(l)).ToList();
            // No hint line was found, so the view is left unchanged.
            if (kept.Count == lines.Length) return null;

            // Lines are rejoined with Environment.NewLine, so "\n" separators may become "\r\n"
            // even when nothing else changes.
            next = kept.All(string.IsNullOrWhiteSpace)
                ? whenEmpty
                : string.Join(System.Environment.NewLine, kept);
        }

        // Returns null rather than an identical string, so callers can skip rewriting the view.
        return string.Equals(next, current, System.StringComparison.Ordinal) ? null : next;
    }

    /// <summary>
    /// Adds warnings to the receipt view once, without duplicating connection text.
    /// </summary>
    public static string Append(string? current, IEnumerable<string> warnings)
    {
        var text = current ?? string.Empty;

        foreach (var w in warnings)
        {
            if (string.IsNullOrWhiteSpace(w)) continue;
            // Ordinal substring test: a warning already present anywhere in the text, even inside
            // a longer line, is not added again.
            if (text.Contains(w, System.StringComparison.Ordinal)) continue;

            // The first line goes in without NotePrefix; only the following lines get it.
            text = string.IsNullOrWhiteSpace(text)
                ? w
                : text + System.Environment.NewLine + NotePrefix + w;
        }

        return text;
    }

    /// <summary>
    /// Removes the connection warning (while logged on it must not linger).
    /// All other note text stays.
    /// </summary>
    public static string RemoveConnectionWarning(string text, string whenEmpty)
    {
        // Nothing to filter; null becomes an empty string and whenEmpty is not used.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        var lines = text.Split(["\r\n", "\n"], System.StringSplitOptions.None);
        var kept = lines
            .Where(l => !l.StartsWith(NotePrefix + ConnectionPrefix, System.StringComparison.Ordinal)
                     && !l.StartsWith(ConnectionPrefix, System.StringComparison.Ordinal)
                     && !(IsSetupLine(l) && l != TransferHint && l != NotePrefix + TransferHint))
            .ToList();

        // Returning the original text keeps its own line endings when nothing was removed.
        if (kept.Count == lines.Length) return text;

        return kept.Count == 0 || kept.All(string.IsNullOrWhiteSpace)
            ? whenEmpty
            : string.Join(System.Environment.NewLine, kept);
    }
}
