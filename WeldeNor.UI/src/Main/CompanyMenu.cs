/*
 * Builds the company selector's header text, tooltip and menu items from a list of company options
 * and the key of the chosen one. Selected resolves that key against the list, and HeaderText and
 * Entries both rely on it, so a key that matches nothing behaves like having no selection. Entries
 * gives a single connect item when the list is empty. Otherwise it gives one checkable item per
 * company, then a separator and a settings item. Every member is static and keeps no state between
 * calls.
 */
namespace WeldeNor.UI.Main;

/// <summary>
/// Valittavissa oleva Procountor-yritys.
/// </summary>
public sealed record CompanyOption(string Key, string Name);

/// <summary>
/// Yritysvalikon otsikko, vihjeteksti ja valikon rivit: yritykset, erotin ja
/// Procountor-asetusten avaus, tai pelkkä yhdistämisrivi, kun yrityksiä ei ole.
/// </summary>
public static class CompanyMenu
{
    /// <summary>
    /// Base tooltip for the whole selector; ToolTipText returns it unchanged or adds a connection
    /// problem below it.
    /// </summary>
    public const string ToolTip = "Procountor-yritys, jolle kuitit tallennetaan. Moniyritystilassa yritys vaihdetaan tästä.";
    public const string NotConnectedText = "Yritys: ei yhdistetty";
    public const string SettingsText = "Procountor-asetukset…";
    public const string ConnectText = "Yhdistä Procountoriin…";
    private const string SelectedCompanyToolTip = "Kuitit tallennetaan tälle yritykselle.";
    private const string OtherCompanyToolTip = "Valitse yritys, jolle kuitit tallennetaan.";
    private const string SettingsToolTip = "Avaa asetusten Procountor-osion: yrityksen yhteys, API-avain ja yhteyden testaus.";

    /// <summary>
    /// Used only by the single entry that Entries returns when there are no companies.
    /// </summary>
    private const string ConnectToolTip = "Avaa asetusten Procountor-osion. Siellä ohjelma yhdistetään yrityksesi Procountoriin, jotta kuitit voi tallentaa.";

    public static CompanyOption? Selected(IReadOnlyList<CompanyOption> companies, string? selectedKey)
    {
        // A null key returns null without scanning the list. Matching is ordinal and
        // case-sensitive, so "abc" does not match "ABC", and with duplicate keys the first record
        // wins.
        return selectedKey is null
            ? null
            : companies.FirstOrDefault(c => string.Equals(c.Key, selectedKey, StringComparison.Ordinal));
    }

    /// <summary>Otsikko "Yritys: &lt;nimi&gt;", jos valitulla yrityksellä on nimi, muuten <see cref="NotConnectedText"/>.</summary>
    public static string HeaderText(IReadOnlyList<CompanyOption> companies, string? selectedKey)
    {
        CompanyOption? selected = Selected(companies, selectedKey);
        // A company that is found but has a blank name still gets the not-connected text. A name
        // such as "  Oy X " becomes "Yritys: Oy X".
        return selected is null || string.IsNullOrWhiteSpace(selected.Name)
            ? NotConnectedText
            : $"Yritys: {selected.Name.Trim()}";
    }

    public static string ToolTipText(string? connectionProblem)
    {
        // For example, a problem of " timeout " yields the base tooltip, an empty line, then
        // "timeout".
        return string.IsNullOrWhiteSpace(connectionProblem)
            ? ToolTip
            : $"{ToolTip}\n\n{connectionProblem.Trim()}";
    }

    public static IReadOnlyList<CompanyMenuEntry> Entries(IReadOnlyList<CompanyOption> companies, string? selectedKey)
    {
        // With no companies there is no separator and no company items, only the connect entry
        // that opens the settings.
        if (companies.Count == 0)
        {
            return
            [
                new CompanyMenuEntry(CompanyMenuEntryKind.ProcountorSettings, ConnectText, ConnectToolTip),
            ];
        }

        CompanyOption? selected = Selected(companies, selectedKey);
        // Capacity is one item per company plus the separator and the settings entry.
        List<CompanyMenuEntry> entries = new(companies.Count + 2);
        foreach (CompanyOption company in companies)
        {
            // Reference comparison checks only the exact instance Selected returned. A later
            // record with the same key, even one equal by record value, stays unchecked.
            bool isSelected = ReferenceEquals(company, selected);
            entries.Add(new CompanyMenuEntry(
                CompanyMenuEntryKind.Company,
                company.Name.Trim(),
                isSelected ? SelectedCompanyToolTip : OtherCompanyToolTip,
                company.Key,
                isSelected));
        }

        entries.Add(new CompanyMenuEntry(CompanyMenuEntryKind.Separator));
        entries.Add(new CompanyMenuEntry(CompanyMenuEntryKind.ProcountorSettings, SettingsText, SettingsToolTip));
        return entries;
    }
}

/// <summary>
/// The defaults fit a separator, which carries only its kind; only company entries get a CompanyKey
/// and a possible check mark.
/// </summary>
public sealed record CompanyMenuEntry(
    CompanyMenuEntryKind Kind,
    string Text = "",
    string ToolTip = "",
    string? CompanyKey = null,
    bool IsChecked = false);
