/*
 * Base for settings pages: each page builds its controls into Root and overrides only the hooks it
 * needs, while the defaults validate nothing, save nothing and report no rule or Procountor
 * changes. The dialog calls these hooks on every page during navigation and saving.
 */
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.UI.Services;

namespace WeldeNor.UI.Settings;

internal abstract class SettingsPage
{
    protected SettingsContext Context { get; }

    protected AppServices Services => Context.Services;

    public abstract string Key { get; }
    public abstract string Title { get; }
    public StackPanel Root { get; }

    protected SettingsPage(SettingsContext context)
    {
        Context = context;
        Root = new StackPanel { Spacing = 8, MaxWidth = 620, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
    }

    public virtual string? Validate() => null;

    public virtual bool HasRulesChanges => false;
    public virtual void ApplyToRules(PostingRulesConfig latest)
    {
    }

    public virtual void Save()
    {
    }

    public virtual bool ChangesProcountor => false;

    public virtual void OnShown()
    {
    }

    public virtual void OnRequested()
    {
    }

    public virtual void ShowError(string message)
    {
    }
}
