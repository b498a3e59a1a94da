namespace WeldeNor.UI.Main;

/// <summary>
/// The different kinds of items that can appear in the dropdown menu attached to the
/// breadcrumb chevron in the title bar.
/// </summary>
public enum CompanyMenuEntryKind
{
    /// <summary>A company entry.</summary>
    Company,

    /// <summary>A horizontal separator line.</summary>
    Separator,

    /// <summary>The "Procountor settings…" entry, which opens the settings dialog.</summary>
    ProcountorSettings,

    /// <summary>The name the main window uses for <see cref="ProcountorSettings"/>.</summary>
    Settings = ProcountorSettings,
}
