using System.Collections.Generic;
using System.Linq;

namespace WeldeNor.Core.CompanySettings;

/// <summary>
/// One staged company setting change, shown to the user as a
/// "title: current → new" line. Changes with <paramref name="NeedsConfirmation"/>
/// set wait for an explicit confirmation.
/// </summary>
public sealed record CompanySettingChange(
    string Key,
    string Title,
    string CurrentText,
    string NewText,
    bool NeedsConfirmation)
{
    /// <summary>
    /// The arrow is literal text, so CurrentText and NewText appear exactly as given.
    /// </summary>
    public string Description => $"{Title}: {CurrentText} → {NewText}";
}

/// <summary>
/// A reviewable set of staged changes, split into those applied without asking
/// and those that need confirmation.
/// </summary>
public sealed record CompanySettingsPlan(
    IReadOnlyList<CompanySettingChange> Changes,
    int PreviouslyDeclined)
{
    /// <summary>
    /// Builds a new list on every read, so callers that use it more than once should keep the
    /// result. Together with Confirmations it covers each change exactly once, in the original
    /// order.
    /// </summary>
    public IReadOnlyList<CompanySettingChange> Automatic =>
        Changes.Where(c => !c.NeedsConfirmation).ToList();

    public IReadOnlyList<CompanySettingChange> Confirmations =>
        Changes.Where(c => c.NeedsConfirmation).ToList();
}

/// <summary>
/// Counts of applied, declined and pending changes. <paramref name="RulesChanged"/>
/// tells the caller to rebuild its views.
/// </summary>
public sealed record CompanySettingsApplyResult(
    int Applied,
    int Declined,
    int Pending,
    bool RulesChanged);
