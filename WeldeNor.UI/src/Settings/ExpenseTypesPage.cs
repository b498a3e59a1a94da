using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WeldeNor.Core;
using WeldeNor.Procountor;
using WeldeNor.UI.Services;

namespace WeldeNor.UI.Settings;

/// <summary>Settings › Kulutyypit: which expense accounts are offered to the operator and the AI model.</summary>
/// <remarks>
/// The expense accounts (7000–8999) come from the Procountor chart of accounts.
/// Enabled accounts are offered as selectable cost types and to the AI model;
/// disabled ones appear nowhere. An account chosen as the always-suggested
/// account is saved as enabled.
/// </remarks>
internal sealed class ExpenseTypesPage : SettingsPage
{
    private readonly StackPanel _list = new() { Spacing = 2 };
    private readonly Button _refreshButton;
    private readonly Button _selectAll;
    private readonly Button _selectNone;
    private readonly ProgressRing _progress = SettingsUi.Progress();
    private readonly InfoBar _info = SettingsUi.InfoBar();
    private readonly InfoBar _loadErrorBar = SettingsUi.InfoBar();
    private readonly Dictionary<string, CheckBox> _checkboxes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CheckBox> _vatCheckboxes = new(StringComparer.Ordinal);
    private List<ExpenseTypeAccountRule> _accounts = [];
    private bool _dirty;
    private bool _populating;
    // "Ehdota aina tiliä"
    private readonly CheckBox _suggestCheck;
    private readonly AutoSuggestBox _suggestBox = new()
    {
        MinWidth = 340,
        HorizontalAlignment = HorizontalAlignment.Left,
        PlaceholderText = "Kirjoita tilinumero tai osa tilin nimestä",
        QueryIcon = new SymbolIcon(Symbol.Find),
    };
    private readonly ProgressRing _suggestProgress = SettingsUi.Progress();
    private readonly TextBlock _suggestHint = SettingsUi.Hint(string.Empty);
    private readonly InfoBar _suggestInfo = SettingsUi.InfoBar();
    /// <summary>Quick-select candidates: the company's full chart of accounts if it
    /// could be loaded from Procountor, otherwise the page's expense accounts
    /// sorted by account code.</summary>
    private List<LedgerAccount> _candidates = [];
    /// <summary>The committed suggestion account; null when unset.</summary>
    private LedgerAccount? _suggestSelection;
    /// <summary>Account behind the highlighted dropdown item, so keyboard navigation
    /// (arrow keys → Enter with no ChosenSuggestion) commits the account itself.</summary>
    private LedgerAccount? _highlighted;
    /// <summary>Earliest moment the dropdown may reappear after an account was
    /// chosen — otherwise the arriving focus would reopen the list of suggestions
    /// at the very moment the operator clicks an item.</summary>
    private long _reopenAllowedAt;
    /// <summary>Whether the chart of accounts has been requested by this page.</summary>
    private bool _chartRequested;
    /// <summary>The saved suggestion's account code (null when unset).</summary>
    private string? _suggestedAccount;
    /// <summary>Changed by the operator but not yet saved.</summary>
    private bool _suggestDirty;

    public ExpenseTypesPage(SettingsContext context) : base(context)
    {
        Root.Children.Add(SettingsUi.PageTitle("Kulutyypit"));
        Root.Children.Add(SettingsUi.Body(
            "Kulutilit 7000–8999 Procountorin tilikartasta. Rastita tilit, "
            + "joita käytät kuittien kulutyyppeinä. Tekoäly ehdottaa kuitin "
            + "riveille vain rastitettuja tilejä. ”ALV ei vähennettävä” kirjaa "
            + "tilin ostojen ALV:n kuluksi, esimerkiksi edustuskulut."));

        _loadErrorBar.IsClosable = false;
        Root.Children.Add(_loadErrorBar);
        _refreshButton = SettingsUi.WithToolTip(
            new Button { Content = "Päivitä Procountorista" },
            "Hakee kulutilit (7000–8999) Procountorin tilikartasta. "
            + "Rastita tilit, joita käytät kuittien kulutyyppeinä.");
        _selectAll = SettingsUi.WithToolTip(
            new Button { Content = "Valitse kaikki" },
            "Rastittaa kaikki listan tilit.");
        _selectNone = SettingsUi.WithToolTip(
            new Button { Content = "Poista valinnat" },
            "Poistaa rastit kaikista listan tileistä.");
        Root.Children.Add(SettingsUi.Row(_refreshButton, _selectAll, _selectNone, _progress));
        Root.Children.Add(_info);
        Root.Children.Add(_list);

        Root.Children.Add(SettingsUi.SectionHeader("Ehdota aina tiliä"));
        _suggestCheck = SettingsUi.WithToolTip(
            new CheckBox { Content = "Ehdota aina tätä tiliä kuitin riveille" },
            "Kuitin kaikki rivit saavat valitun tilin tekoälyn ehdotuksen "
            + "sijaan. Voit vaihtaa tilin rivikohtaisesti.");
        Root.Children.Add(_suggestCheck);
        Root.Children.Add(SettingsUi.Row(_suggestBox, _suggestProgress));
        Root.Children.Add(_suggestHint);
        _suggestInfo.IsClosable = false;
        Root.Children.Add(_suggestInfo);
        _suggestCheck.Checked += (_, _) => OnSuggestionChanged();
        _suggestCheck.Unchecked += (_, _) => OnSuggestionChanged();
        // Live search over the chart of accounts. Typing always filters; the
        // candidate list reopens when the box gets focus from the pointer or the
        // keyboard. Losing focus commits the highlighted item or the typed text.
        _suggestBox.GotFocus += (_, e) =>
        {
            // The tick-count gate suppresses the reopen for 600 ms after a pick; programmatic
            // focus never reopens the list because only pointer and keyboard focus states pass.
            if (Environment.TickCount64 >= _reopenAllowedAt &&
                e.OriginalSource is Control { FocusState: FocusState.Pointer or FocusState.Keyboard })
                OpenSuggestionList();
        };
        _suggestBox.TextChanged += OnSuggestionTextChanged;
        _suggestBox.SuggestionChosen += (_, e) => _highlighted = e.SelectedItem as LedgerAccount;
        // Registered with handledEventsToo because the box handles Escape itself; without it the
        // highlighted item would still be committed on the following LostFocus.
        _suggestBox.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
                _highlighted = null; // leave the prefilled field untouched
        }), handledEventsToo: true);
        _suggestBox.QuerySubmitted += OnSuggestionQuerySubmitted;
        // LostFocus also fires after a pick from the dropdown, so CommitSuggestion must be
        // idempotent: an unchanged display text returns early.
        _suggestBox.LostFocus += (_, _) =>
            CommitSuggestion(_highlighted, _suggestBox.Text);

        Root.Children.Add(SettingsUi.Hint("Valinnat tallentuvat Tallenna-painikkeella."));

        _refreshButton.Click += async (_, _) => await RefreshFromProcountorAsync();
        _selectAll.Click += (_, _) => SetAll(true);
        _selectNone.Click += (_, _) => SetAll(false);
        // The chart of accounts and cost types arrive from Procountor later than
        // this page's first build; refresh the suggestion candidates when they do.
        Context.ProcountorChanged += (_, _) => { if (_dirty || _suggestDirty) RebuildSuggestion(); else LoadFromDisk(); };
        LoadFromDisk();
    }

    /// <summary>
    /// Loads the chart of accounts the first time the page is shown, so the
    /// suggestion candidates cover the whole chart.
    /// </summary>
    public override void OnShown()
    {
        // _chartRequested is set only once the fetch actually starts, so a page shown before
        // credentials exist retries on the next show.
        if (!_chartRequested && Services.ChartOfAccounts is null)
            _ = LoadChartAsync();
    }

    public override string Key => "kulutyypit";
    public override string Title => "Kulutyypit";
    public override bool HasRulesChanges => _dirty || _suggestDirty;

    public override void ApplyToRules(PostingRulesConfig latest)
    {
        // The always-suggested account is saved as an enabled cost type as well.
        var suggested = SelectedSuggestion();
        // Account rows are rewritten when the ticks changed, or when a new suggestion must be
        // forced to enabled; a cleared suggestion alone leaves the rows as they were.
        if (_dirty || (suggested is not null && _suggestDirty))
            latest.ExpenseTypeAccounts = _accounts
                .Select(a => new ExpenseTypeAccountRule
                {
                    AccountCode = a.AccountCode,
                    Name = a.Name,
                    IsEnabled = a.AccountCode == suggested
                        || (_checkboxes.TryGetValue(a.AccountCode, out var cb) ? cb.IsChecked == true : a.IsEnabled),
                    VatNonDeductible = VatChoice(a),
                })
                .ToList();
        // An empty selection is stored as empty.
        if (_suggestDirty)
            latest.AlwaysSuggestedExpenseAccount = suggested;
    }

    /// <summary>
    /// VAT-nondeductibility choice for a saved account: the box state as stored by
    /// <see cref="ExpenseTypeAccountRule.StoredVatNonDeductible"/>, or the saved
    /// value when the account has no box.
    /// </summary>
    private bool? VatChoice(ExpenseTypeAccountRule account)
    {
        // Without a box the stored nullable is returned unchanged, preserving "not set" instead of
        // turning it into false.
        if (!_vatCheckboxes.TryGetValue(account.AccountCode, out var box))
            return account.VatNonDeductible;
        // StoredVatNonDeductible receives the name as well, so the stored value can depend on the
        // account name and not only on the box.
        return ExpenseTypeAccountRule.StoredVatNonDeductible(
            account.Name, box.IsChecked == true);
    }

    /// <summary>Resolved code of the suggestion, or null when disabled or unset.</summary>
    private string? SelectedSuggestion() =>
        _suggestCheck.IsChecked == true ? _suggestSelection?.Code : null;

    private void OnSuggestionChanged()
    {
        _suggestBox.IsEnabled = _suggestCheck.IsChecked == true;
        // During population the check box is set from saved state, which must not count as an
        // operator change.
        if (!_populating)
            _suggestDirty = SelectedSuggestion() != _suggestedAccount;
    }

    /// <summary>Opens the dropdown on whatever is currently shown in the box.</summary>
    private void OpenSuggestionList()
    {
        if (!_suggestBox.IsEnabled || _candidates.Count == 0) return;
        // The committed selection shows the whole list; anything else in the box
        // is a query and is filtered as-is.
        var query = _suggestBox.Text;
        // Comparing with the committed display text tells "just focused on the saved value" apart
        // from "typed a query"; with no selection an empty box shows the full list.
        _suggestBox.ItemsSource = query == (_suggestSelection?.Display ?? string.Empty)
            ? _candidates
            : LedgerAccountSearch.Filter(_candidates, query);
        _suggestBox.IsSuggestionListOpen = true;
    }

    /// <summary>Filters the dropdown on each keystroke.</summary>
    private void OnSuggestionTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Programmatic Text assignments (commit, rebuild) also raise TextChanged and must not
        // reopen the dropdown.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        // Keeping a stale item would turn the next Enter into a confirmation.
        _highlighted = null;
        sender.ItemsSource = LedgerAccountSearch.Filter(_candidates, sender.Text);
        sender.IsSuggestionListOpen = true;
    }

    /// <summary>
    /// Enter confirms the chosen item or a resolvable query; with the committed
    /// selection unchanged it opens the full candidate list instead.
    /// </summary>
    private void OnSuggestionQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Enter without a chosen account and unchanged text: the committed
        // selection is still displayed, so show the whole list.
        if (args.ChosenSuggestion is null &&
            args.QueryText == (_suggestSelection?.Display ?? string.Empty))
        {
            sender.ItemsSource = _candidates;
            sender.IsSuggestionListOpen = true;
            return;
        }
        CommitSuggestion(args.ChosenSuggestion as LedgerAccount, args.QueryText);
        if (args.ChosenSuggestion is not null)
        {
            // The suggestion pipeline opens the candidate list again when focus
            // returns after the dropdown closed, so re-enforce focus one pass later.
            _reopenAllowedAt = Environment.TickCount64 + 600;
            // Enqueued rather than called directly so the focus lands after the dropdown has
            // finished closing.
            Context.Dispatcher.TryEnqueue(() => _suggestBox.Focus(FocusState.Programmatic));
        }
    }

    private void CommitSuggestion(LedgerAccount? chosen, string text)
    {
        // Rebuilds assign Text and can move focus; without this guard those would be treated as
        // operator input.
        if (_populating) return;
        _highlighted = null;
        // Unchanged prefilled text: the committed selection is retained.
        if (chosen is null && text == (_suggestSelection?.Display ?? string.Empty))
            return;
        // A chosen item wins; otherwise the typed text must resolve to exactly one candidate.
        var account = chosen ?? LedgerAccountSearch.Resolve(_candidates, text);
        // Unresolvable free text is reported and the previous selection kept.
        if (account is null && !string.IsNullOrWhiteSpace(text))
        {
            SettingsUi.Show(_suggestInfo, InfoBarSeverity.Warning,
                $"Tiliä ”{text.Trim()}” ei löydy yksiselitteisesti"
                + $"{(_candidates.Count > 0 ? " tilikartasta" : string.Empty)}. "
                + "Valitse tili listasta.");
            _suggestInfo.StartBringIntoView();
        }
        else
        {
            _suggestSelection = account;
            SettingsUi.Hide(_suggestInfo);
        }
        // The box is reset to the committed display text in every case, so rejected free text does
        // not linger as a pending query.
        _suggestBox.Text = _suggestSelection?.Display ?? string.Empty;
        _suggestBox.IsSuggestionListOpen = false;
        OnSuggestionChanged();
    }

    /// <summary>Shows an error message on this page.</summary>
    public override void ShowError(string message) =>
        SettingsUi.Show(_info, InfoBarSeverity.Error, message);

    private void LoadFromDisk()
    {
        var rules = Context.LoadRules(out var error);
        // Cloned so that edits on this page never alias the rule objects returned by LoadRules.
        _accounts = rules.ExpenseTypeAccounts
            .Select(Clone).ToList();
        // Whitespace-only is normalised to null so it compares equal to an unset suggestion in the
        // dirty check.
        _suggestedAccount = string.IsNullOrWhiteSpace(rules.AlwaysSuggestedExpenseAccount)
            ? null : rules.AlwaysSuggestedExpenseAccount.Trim();
        _suggestDirty = false;
        if (error is { Length: > 0 })
            SettingsUi.Show(_loadErrorBar, InfoBarSeverity.Warning,
                SettingsUi.FriendlyLoadError("Tiliöintisääntöjen tiedosto", error));
        else
            SettingsUi.Hide(_loadErrorBar);
        Rebuild();
    }

    private void Rebuild()
    {
        // Runs before the early return, so with no accounts both bulk buttons are disabled.
        _selectAll.IsEnabled = _selectNone.IsEnabled = _accounts.Count > 0;
        _populating = true;
        try
        {
            _list.Children.Clear();
            _checkboxes.Clear();
            _vatCheckboxes.Clear();
            // Called before the empty-list return so the suggestion section is rebuilt even when
            // no expense accounts are loaded yet.
            RebuildSuggestion();
            if (_accounts.Count == 0)
            {
                _list.Children.Add(SettingsUi.Hint(
                    "Kulutilejä ei ole vielä haettu. Paina \"Päivitä Procountorista\" – "
                    + "tai testaa Procountor-yhteys, jolloin tilit haetaan automaattisesti."));
                return;
            }
            // Ordinal ordering on codes; equal-length numeric codes sort numerically, e.g. "7000"
            // before "8999".
            foreach (var account in _accounts.OrderBy(a => a.AccountCode, StringComparer.Ordinal))
            {
                var cb = new CheckBox
                {
                    Content = string.IsNullOrWhiteSpace(account.Name)
                        ? account.AccountCode : $"{account.AccountCode} {account.Name}",
                    IsChecked = account.IsEnabled,
                };
                SettingsUi.WithToolTip(cb, "Näytetäänkö tili kulutyyppivalikossa "
                    + "ja tekoälyn ehdotuksissa.");
                cb.Checked += (_, _) => MarkDirty();
                cb.Unchecked += (_, _) => MarkDirty();
                _checkboxes[account.AccountCode] = cb;

                var vat = new CheckBox
                {
                    Content = "ALV ei vähennettävä",
                    IsChecked = account.IsVatNonDeductible,
                };
                SettingsUi.WithToolTip(vat, "Tilin ostojen ALV kirjataan kuluksi eikä sitä "
                    + "vähennetä, esimerkiksi edustuskulut (AVL 114 §). "
                    + "Edustustilit on merkitty valmiiksi.");
                vat.Checked += (_, _) => MarkDirty();
                vat.Unchecked += (_, _) => MarkDirty();
                _vatCheckboxes[account.AccountCode] = vat;

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(vat, 1);
                grid.Children.Add(cb);
                grid.Children.Add(vat);
                _list.Children.Add(grid);
            }
        }
        finally
        {
            // Reset in finally so a thrown exception cannot leave the page ignoring every later
            // checkbox change.
            _populating = false;
        }
    }

    /// <summary>
    /// Builds the candidate list for the suggestion picker: the company's full
    /// chart of accounts as fetched from Procountor, or the page's expense
    /// accounts (7000–8999) as the fallback. A kept suggestion that is not among
    /// the candidates stays selected under its code.
    /// </summary>
    private void RebuildSuggestion()
    {
        // Saved and restored rather than cleared because Rebuild calls this while already
        // populating.
        var wasPopulating = _populating;
        _populating = true;
        try
        {
            // An unsaved operator choice outranks the saved one, so a chart arriving mid-edit does
            // not revert it.
            var keep = _suggestDirty ? _suggestSelection?.Code : _suggestedAccount;
            var attached = _suggestDirty
                ? _suggestCheck.IsChecked == true : _suggestedAccount is not null;
            var chart = Services.ChartOfAccounts;
            _candidates = chart is { Count: > 0 }
                ? chart.ToList()
                : _accounts
                    .Select(a => new LedgerAccount(a.AccountCode, a.Name))
                    .OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
            _suggestSelection = keep is null
                ? null : _candidates.FirstOrDefault(a => a.Code == keep);
            if (keep is not null && _suggestSelection is null)
            {
                // Unknown codes get a placeholder whose display text is the code itself, so the
                // saved value is neither lost nor rewritten.
                _suggestSelection = new LedgerAccount(keep, keep);
                // An account the chart cannot confirm is flagged right away — but
                // only when there is a chart to check against.
                if (chart is { Count: > 0 })
                    SettingsUi.Show(_suggestInfo, InfoBarSeverity.Warning,
                        $"Tiliä {keep} ei ole yrityksen tilikartassa. Valitse toinen tili.");
            }
            else
            {
                SettingsUi.Hide(_suggestInfo);
            }
            _suggestBox.Text = _suggestSelection?.Display ?? string.Empty;
            // The box ticks only when there is an account to attach; a saved code always produces
            // a selection via the placeholder.
            _suggestCheck.IsChecked = attached && _suggestSelection is not null;
            // Kept enabled with no candidates when a selection exists, so the operator can still
            // switch a saved suggestion off.
            _suggestCheck.IsEnabled = _candidates.Count > 0 || _suggestSelection is not null;
            _suggestBox.IsEnabled = _suggestCheck.IsChecked == true;
            _suggestHint.Text = chart is { Count: > 0 }
                ? "Valittavana on koko tilikartta, myös esim. selvittelytili. "
                    + "Kulutili rastitetaan kulutyypiksi, jos se ei vielä ole käytössä."
                : "Valittavana ovat kulutilit. Kun Procountor-yhteys toimii, "
                    + "valittavana on koko tilikartta, myös esim. selvittelytili.";
        }
        finally
        {
            _populating = wasPopulating;
        }
    }

    /// <summary>
    /// Fetches the chart of accounts using the saved credentials and refreshes
    /// the suggestion candidates.
    /// </summary>
    private async Task LoadChartAsync()
    {
        var auth = Services.ProcountorAuth;
        if (auth is null) return;
        // Set after the credentials check; without credentials nothing was requested.
        _chartRequested = true;
        SettingsUi.SetBusy(_suggestProgress, true);
        try
        {
            using var cts = new CancellationTokenSource(AppServices.ProcountorConnectTimeout);
            await Services.LoadChartOfAccountsAsync(auth, cts.Token);
            // Rebuild happens only on success; a failed fetch keeps the existing candidates.
            RebuildSuggestion();
        }
        catch (Exception ex)
        {
            // No chart: the candidates stay as they are.
            AppLog.Error("[Settings.Kulutyypit] Tilikartan haku: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            SettingsUi.SetBusy(_suggestProgress, false);
        }
    }

    private void MarkDirty()
    {
        if (!_populating) _dirty = true;
    }

    private void SetAll(bool value)
    {
        foreach (var cb in _checkboxes.Values)
            cb.IsChecked = value;
        // Set unconditionally: SetAll runs outside population, but ticking boxes that were already
        // in that state raises no events.
        _dirty = true;
    }

    /// <summary>
    /// Fetches the chart of accounts from Procountor and merges its expense
    /// accounts with the current rows. Saving writes the checked rows.
    /// </summary>
    private async Task RefreshFromProcountorAsync()
    {
        SettingsUi.Hide(_info);
        var auth = Services.ProcountorAuth;
        if (auth is null)
        {
            SettingsUi.Show(_info, InfoBarSeverity.Warning,
                Services.ProcountorProblem
                ?? "Procountor-yhteyttä ei ole määritetty. Syötä API-avain kohdassa "
                    + "Procountor ja testaa yhteys.");
            return;
        }
        _refreshButton.IsEnabled = false;
        SettingsUi.SetBusy(_progress, true);
        try
        {
            // The fetch is allowed twice the connect timeout.
            using var cts = new CancellationTokenSource(AppServices.ProcountorConnectTimeout * 2);
            var chart = await Services.LoadChartOfAccountsAsync(auth, cts.Token);
            // Only the expense accounts go to the row list; the full chart feeds the suggestion
            // candidates.
            var fetched = ProcountorCoaService.ExpenseAccountsFrom(chart);
            // The current checkbox states are merged with the fetched accounts.
            var merged = ExpenseTypeSync.MergeWithChart(
                _accounts.Select(a => new ExpenseTypeAccountRule
                {
                    AccountCode = a.AccountCode,
                    Name = a.Name,
                    IsEnabled = _checkboxes.TryGetValue(a.AccountCode, out var cb) ? cb.IsChecked == true : a.IsEnabled,
                    VatNonDeductible = VatChoice(a),
                }).ToList(),
                fetched);
            var before = new HashSet<string>(_accounts.Select(a => a.AccountCode), StringComparer.Ordinal);
            var after = new HashSet<string>(merged.Select(a => a.AccountCode), StringComparer.Ordinal);
            // Counted by code, e.g. before {7000,7100}, after {7100,7200} gives added 1 and
            // removed 1.
            int added = after.Count(c => !before.Contains(c));
            int removed = before.Count(c => !after.Contains(c));
            _accounts = merged;
            // The merged list differs from disk even when nothing was added or removed, so saving
            // is always offered.
            _dirty = true;
            Rebuild();
            SettingsUi.Show(_info, InfoBarSeverity.Success,
                fetched.Count == 0 ? "Tilikartasta ei löytynyt kulutilejä (7000–8999)."
                    : $"Haettu {fetched.Count} kulutiliä{(added > 0 ? $", joista {added} uutta" : string.Empty)}."
                    + (removed > 0 ? $" {removed} kulutyyppiä poistettiin, koska niiden tilejä ei ole tilikartassa." : string.Empty)
                    + " Tallenna, niin valinnat otetaan käyttöön.");
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Kulutyypit] " + ex.GetType().Name + ": " + ex.Message);
            SettingsUi.Show(_info, InfoBarSeverity.Error,
                ex is ProcountorApiException apiEx ? apiEx.UserMessage
                    : ex is OperationCanceledException ? "Procountor ei vastannut ajoissa. Yritä uudelleen."
                    : "Kulutilien haku epäonnistui: " + ex.Message);
        }
        finally
        {
            SettingsUi.SetBusy(_progress, false);
            _refreshButton.IsEnabled = true;
        }
    }

    private static ExpenseTypeAccountRule Clone(ExpenseTypeAccountRule a) => new()
    {
        AccountCode = a.AccountCode,
        Name = a.Name,
        IsEnabled = a.IsEnabled,
        VatNonDeductible = a.VatNonDeductible
    };
}
