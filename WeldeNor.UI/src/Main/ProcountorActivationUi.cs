using System.Globalization;
using WeldeNor.Procountor;

namespace WeldeNor.UI.Main;

/// <summary>
/// The Finnish wording for each step of the Procountor activation wizard.
/// </summary>
internal static class ProcountorActivationUi
{
    /// <summary>Finnish clock and long date reading, fixed against the host.</summary>
    private static readonly CultureInfo Finnish = CultureInfo.GetCultureInfo("fi-FI");

    // Symmetrical with OnboardingUi.NotePrefix.
    private const string NotePrefix = "Huom: ";

    /// <summary>A handoff time the way the wizard shows one: local, d.M.yyyy 'klo' HH.mm.</summary>
    public static string When(DateTimeOffset value) =>
        value.ToLocalTime().ToString("d.M.yyyy 'klo' HH.mm", Finnish);

    /// <summary>The wizard's own status line while a company approval is open:
    /// which day the request expires, and that it is checked by itself.</summary>
    public static string WaitingLine(DateTimeOffset expiresAt) =>
        "Procountor-yhdistäminen odottaa hyväksyntää " + When(expiresAt) +
        " asti. WeldeNor tarkistaa tilanteen muutaman minuutin välein ja kertoo, kun yhteys on hyväksytty.";

    /// <summary>Settings' own fact once Procountor really has granted a company: one
    /// tenant says who, several is the normal multi-company case rather than
    /// an error.</summary>
    public static string ApprovedLine(IReadOnlyList<ProcountorActivatedCompany> companies) =>
        companies.Count == 1
            ? "Procountor-yhdistäminen on hyväksytty yritykselle " +
                companies[0].DisplayName + ". Ota yhteys käyttöön kohdassa Asetukset → Procountor."
            : "Procountor-yhdistäminen on hyväksytty " + companies.Count +
                " yritykselle. Valitse yritys ja ota yhteys käyttöön kohdassa Asetukset → Procountor.";

    /// <summary>
    /// The pending sub-block's instructions: how to pass the link on when an
    /// approval is requested, and until when the link is valid.
    /// </summary>
    public static string WaitingInstructions(
            DateTimeOffset expiresAt, bool requestApproval) =>
        (requestApproval
            ? "Kopioi linkki ja lähetä se yrityksesi Procountor-pääkäyttäjälle. "
                + "Hän avaa linkin omassa selaimessaan, valitsee yrityksen ja hyväksyy yhteyden. "
                + "Pääkäyttäjän ei tarvitse asentaa WeldeNoria.\n\n"
            : string.Empty)
        + "Linkki on voimassa " + When(expiresAt)
        + " asti. Voit sulkea asetukset ja WeldeNorin: "
        + "ohjelma tarkistaa hyväksynnän käynnistyessään ja muutaman minuutin välein "
        + "ja kertoo tilarivillä, kun yhteys on hyväksytty. Ota yhteys silloin käyttöön tällä sivulla.";

    /// <summary>The wording for one or several granted companies.</summary>
    public static string ConfirmText(IReadOnlyList<ProcountorActivatedCompany> companies) =>
        companies.Count == 1
            ? "Procountorissa hyväksyttiin yhteys yritykselle " + companies[0].DisplayName +
                ". Ota yhteys käyttöön, jos tämä on yrityksesi. Jos et tunnista yritystä, valitse Hylkää."
            : "Procountorissa hyväksyttiin yhteys " + companies.Count +
                " yritykselle. WeldeNor käyttää yhtä yritystä kerrallaan: " +
                "valitse yrityksesi ja Ota käyttöön. Jos et tunnista yrityksiä, valitse Hylkää.";

    /// <summary>
    /// The wizard's status line: the waiting line while the approval is open,
    /// the approved companies once granted, otherwise nothing.
    /// </summary>
    public static string? StatusLine(
        PendingProcountorActivation? pending,
        IReadOnlyList<ProcountorActivatedCompany>? approved)
    {
        if (pending is null) return null;
        // A finished activation with no approved companies shows no line at all.
        if (pending.HasResult)
            return approved is { Count: > 0 }
                ? ApprovedLine(approved)
                : null;
        return WaitingLine(pending.Start.ExpiresAt);
    }

    /// <summary>
    /// Replaces this fact line in the multi-line status text, or returns null
    /// when nothing changed.
    /// </summary>
    public static string? ReplaceLine(
        string? current, string? previous, string? next, string whenEmpty)
    {
        var lines = (current ?? string.Empty)
            .Split(["\r\n", "\n"], StringSplitOptions.None).ToList();
        if (!string.IsNullOrEmpty(previous))
            lines.RemoveAll(l => l == previous || l == NotePrefix + previous);
        // If removing it leaves only blank lines, the page's empty fallback text is used.
        string text = lines.All(string.IsNullOrWhiteSpace)
            ? whenEmpty
            : string.Join(Environment.NewLine, lines);
        // A blank next line just removes the previous one without adding anything.
        text = string.IsNullOrWhiteSpace(next) ? text : StartupWarnings.Append(text, [next]);
        return string.Equals(text, current, StringComparison.Ordinal) ? null : text;
    }
}
