/*
 * Edits the company's saved payment cards and the Procountor liability account for each payment
 * method. Cards are kept in an in-memory list that is written out by Save, and only after an add
 * or remove has marked it dirty. Account edits are found by comparing each text box with the
 * trimmed value it was built from; Validate checks them and ApplyToRules writes them into a
 * PostingRulesConfig. Payment methods come from the context's rules; BuildPaymentMethodControls
 * rebuilds the account rows and the dropdown, and RefreshCardList redraws the cards using the same
 * labels.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Records the way the company pays — cash, the company cards, the bank account —
/// and which Procountor account each payment method settles against, so a printed
/// receipt is posted against the right ledger account.
/// </summary>
internal sealed class PaymentMethodsPage : SettingsPage
{
    /// <summary>
    /// Page-local working copy of the saved cards; the file changes only when Save runs with
    /// _cardsDirty set.
    /// </summary>
    private readonly List<SavedCardEntry> _cards;
    private readonly ListView _cardList;
    private readonly TextBox _last4Box;
    private readonly ComboBox _paymentCombo;
    private readonly Button _removeCardButton;
    private readonly InfoBar _cardInfo;
    private readonly InfoBar _accountInfo;
    /// <summary>
    /// Keyed by payment method id, ignoring case, so a lookup matches whatever casing the rules
    /// use.
    /// </summary>
    private readonly Dictionary<string, TextBox> _accountBoxes;
    /// <summary>
    /// Trimmed account value per method, captured when the rows were built; ChangedAccounts
    /// compares against it.
    /// </summary>
    private readonly Dictionary<string, string> _accountOriginals;
    private readonly StackPanel _accountRows;
    private readonly Expander _accountsExpander;

    /// <summary>
    /// Not readonly because ReloadRules replaces the whole list.
    /// </summary>
    private List<PaymentMethodRule> _paymentMethods;
    /// <summary>
    /// Set only by AddCard and RemoveSelectedCard.
    /// </summary>
    private bool _cardsDirty;

    public PaymentMethodsPage(SettingsContext context) : base(context)
    {
        _accountRows = new StackPanel { Spacing = 6 };
        _cardList = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 60, MaxHeight = 200 };
        _cardInfo = SettingsUi.InfoBar();
        _accountInfo = SettingsUi.InfoBar();
        _accountBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        _accountOriginals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _paymentMethods = new List<PaymentMethodRule>();

        Root.Children.Add(SettingsUi.PageTitle("Maksutavat ja kortit"));

        var cards = WeldeNor.Core.SavedCards.Load();
        // Builds new entry objects from the loaded ones, and treats a null card list as empty, so
        // page edits work on separate objects.
        _cards = (cards.Cards ?? new List<SavedCardEntry>())
            .Select(c => new SavedCardEntry { Last4Digits = c.Last4Digits, PaymentMethod = c.PaymentMethod })
            .ToList();

        // Any load error from the rules is ignored here; only the card file's load error is shown.
        var latest = context.LoadRules(out _);
        _paymentMethods = latest.SelectablePaymentMethods.ToList();

        Root.Children.Add(SettingsUi.SectionHeader("Tunnetut kortit"));
        Root.Children.Add(SettingsUi.Body("Korttimaksulle valitaan yrityksen debitkortti tai luottokortti. Ohjelma muistaa valinnan kortin 4 viimeisen numeron perusteella."));

        // Read right after Load above; when it is non-empty, a warning that cannot be closed is
        // shown above the card list.
        var cardsLoadError = WeldeNor.Core.SavedCards.LastLoadError;
        if (!string.IsNullOrEmpty(cardsLoadError))
        {
            var cardsWarning = SettingsUi.InfoBar();
            cardsWarning.IsClosable = false;
            SettingsUi.Show(cardsWarning, InfoBarSeverity.Warning, SettingsUi.FriendlyLoadError("Korttien tiedosto", cardsLoadError));
            Root.Children.Add(cardsWarning);
        }

        Root.Children.Add(_cardList.WithToolTip(
            "Tallennetut kortit ja niille valittava maksutapa. Valitse kortti, jos haluat poistaa sen."));

        _last4Box = new TextBox { PlaceholderText = "4 viimeistä numeroa", Width = 160, MaxLength = 4 }
            .WithToolTip("Kortin 4 viimeistä numeroa (kuitilla ****1234). Koko korttinumeroa ei tallenneta.");
        _paymentCombo = new ComboBox { Width = 230, PlaceholderText = "Maksutapa" }
            .WithToolTip("Maksutapa, joka valitaan automaattisesti, kun tämä kortti tunnistetaan kuitilta.");
        var addButton = new Button { Content = "Lisää kortti" }
            .WithToolTip("Lisää kortin ja sille valitun maksutavan. Tallentuu Tallenna-painikkeella.");
        _removeCardButton = new Button { Content = "Poista valittu kortti" }
            .WithToolTip("Poistaa valitun kortin listasta. Tallentuu Tallenna-painikkeella.");

        Root.Children.Add(SettingsUi.Row(_last4Box, _paymentCombo, addButton));
        Root.Children.Add(_removeCardButton);
        Root.Children.Add(_cardInfo);

        _accountsExpander = new Expander
        {
            Header = "Tilitoimiston asetukset: vastatilit",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
            Content = SettingsUi.Stack(
                8,
                SettingsUi.Hint(
                    "Procountorin vastatilit maksutavoittain. Tilitoimisto määrittää yrityksellesi sopivat tilit. Oletukset: pankkitili ja debitkortti 1750, käteinen ja luottokortti 1777."),
                _accountRows,
                _accountInfo)
        };
        Root.Children.Add(_accountsExpander);

        addButton.Click += (_, _) => AddCard();
        _removeCardButton.Click += (_, _) => RemoveSelectedCard();
        // The remove button is enabled only while a row is selected.
        _cardList.SelectionChanged += (_, _) => _removeCardButton.IsEnabled = _cardList.SelectedIndex >= 0;

        context.ProcountorChanged += (_, _) =>
        {
            // Labels and liability accounts come from Procountor — refresh so the
            // cards list shows real Finnish payment method names. Only when there
            // are no unsaved changes, so a refresh never discards typed edits.
            if (!HasRulesChanges)
            {
                // Only the account rows and the dropdown are rebuilt, and the card list is
                // redrawn; _cards itself is untouched, so unsaved card adds and removes survive
                // the refresh.
                ReloadRules();
            }
        };

        // Fills the dropdown and account rows before the card list is drawn.
        BuildPaymentMethodControls();
        RefreshCardList();
    }

    public override string Key => "maksutavat";
    public override string Title => "Maksutavat ja kortit";
    /// <summary>
    /// Counts only liability-account edits; card changes are tracked separately through
    /// _cardsDirty.
    /// </summary>
    public override bool HasRulesChanges => ChangedAccounts().Any();

    /// <summary>
    /// Returns the first failing message, or null. Only changed accounts are checked, so an
    /// untouched stored value is never rejected. Example: "1750" passes; "" fails as empty; "17-50"
    /// and "123456789" (nine digits) fail the number check.
    /// </summary>
    public override string? Validate()
    {
        foreach (var (method, account) in ChangedAccounts())
        {
            var label = LabelFor(method);
            if (account.Length == 0)
            {
                return $"Vastatili ({label}) ei voi olla tyhjä.";
            }

            if (account.Length > 8 || !account.All(char.IsAsciiDigit))
            {
                return $"Vastatilin ({label}) pitää olla Procountorin tilinumero, esim. 1750.";
            }
        }

        return null;
    }

    public override void ApplyToRules(PostingRulesConfig latest)
    {
        foreach (var (method, account) in ChangedAccounts())
        {
            // Updates the existing rule when latest already has this method, matched without
            // regard to case.
            var liability = latest.PaymentMethods.FirstOrDefault(
                p => string.Equals(p.PaymentMethod, method, StringComparison.OrdinalIgnoreCase));
            if (liability is not null)
            {
                liability.LiabilityAccount = account;
            }
            else
            {
                // The method key came from _accountBoxes, which is built from _paymentMethods, so
                // a match is found here. The new rule copies the id and label from the list this
                // page loaded.
                var fetched = _paymentMethods.First(
                    p => string.Equals(p.PaymentMethod, method, StringComparison.OrdinalIgnoreCase));
                latest.PaymentMethods.Add(new PaymentMethodRule
                {
                    PaymentMethod = fetched.PaymentMethod,
                    Label = fetched.Label,
                    LiabilityAccount = account
                });
            }
        }
    }

    public override void Save()
    {
        if (_cardsDirty)
        {
            // Writes a copy of the list, not the working list itself.
            WeldeNor.Core.SavedCards.Save(new SavedCardsConfig
            {
                Cards = _cards.ToList()
            });
        }
    }

    public override void ShowError(string message)
    {
        // Opens the expander first so the account error bar inside it is visible.
        _accountsExpander.IsExpanded = true;
        SettingsUi.Show(_accountInfo, InfoBarSeverity.Error, message);
    }

    // ---- change detection ------------------------------------------------

    private IEnumerable<(string Method, string Account)> ChangedAccounts()
    {
        // Compares trimmed box text ordinally with the original. Example: original "1750" and box
        // "1750 " count as unchanged; box "1777" is yielded as ("method", "1777").
        foreach (var (method, box) in _accountBoxes)
        {
            var account = box.Text?.Trim() ?? string.Empty;
            if (!string.Equals(account, _accountOriginals.GetValueOrDefault(method) ?? string.Empty, StringComparison.Ordinal))
            {
                yield return (method, account);
            }
        }
    }

    /// <summary>
    /// Uses the rule's label if it is not blank, otherwise the rule's id, otherwise the given
    /// method string. A card whose method is no longer offered therefore shows its raw id.
    /// </summary>
    private string LabelFor(string method)
    {
        var payment = _paymentMethods.FirstOrDefault(p => string.Equals(p.PaymentMethod, method, StringComparison.OrdinalIgnoreCase));
        if (payment is not null && !string.IsNullOrWhiteSpace(payment.Label))
        {
            return payment.Label;
        }
        return payment?.PaymentMethod ?? method;
    }

    // ---- rebuild whose labels and liability accounts come from Procountor -

    /// <summary>
    /// Re-reads the posting rules and rebuilds this page's liability-account rows
    /// and payment-method dropdown from whatever Procountor currently reports.
    /// </summary>
    private void ReloadRules()
    {
        var latest = Context.LoadRules(out _);
        _paymentMethods = latest.SelectablePaymentMethods.ToList();
        BuildPaymentMethodControls();
        RefreshCardList();
    }

    private void BuildPaymentMethodControls()
    {
        // All three are cleared together so boxes, originals and rows stay aligned. Any typed
        // account text is discarded, which is why the ProcountorChanged handler checks
        // HasRulesChanges first.
        _accountRows.Children.Clear();
        _accountBoxes.Clear();
        _accountOriginals.Clear();

        foreach (var payment in _paymentMethods)
        {
            var box = new TextBox { Text = payment.LiabilityAccount ?? string.Empty, Width = 100 }
                .WithToolTip("Procountorin tili, jota vastaan maksu kirjataan. Oletuksena pankkitili ja debitkortti 1750, käteinen ja luottokortti 1777. Tarkista tilinumerot kirjanpitäjältäsi.");
            // If two methods differ only in case, the later box replaces the earlier one in the
            // dictionary, although both rows are still added.
            _accountBoxes[payment.PaymentMethod] = box;
            _accountOriginals[payment.PaymentMethod] = (payment.LiabilityAccount ?? string.Empty).Trim();

            var label = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(payment.Label) ? payment.PaymentMethod : payment.Label,
                Width = 220,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            _accountRows.Children.Add(SettingsUi.Row(label, box));
        }

        // Keep the current combo selection where possible.
        var current = (_paymentCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // The selected tag is captured before this clear; if that method is gone after the
        // rebuild, the combo is left with no selection.
        _paymentCombo.Items.Clear();
        foreach (var payment in _paymentMethods)
        {
            var item = new ComboBoxItem { Content = LabelFor(payment.PaymentMethod), Tag = payment.PaymentMethod };
            _paymentCombo.Items.Add(item);
            if (string.Equals(payment.PaymentMethod, current, StringComparison.OrdinalIgnoreCase))
            {
                _paymentCombo.SelectedItem = item;
            }
        }
    }

    private void RefreshCardList()
    {
        // Row positions match _cards indexes, which RemoveSelectedCard relies on. With no cards, a
        // single placeholder row is shown and the list is disabled.
        _cardList.ItemsSource = _cards.Count == 0
            ? new List<string> { "Ei tallennettuja kortteja." }
            : _cards.Select(c => $"****{c.Last4Digits} – {LabelFor(c.PaymentMethod)}").ToList();
        _cardList.IsEnabled = _cards.Count > 0;
        _removeCardButton.IsEnabled = _cards.Count > 0 && _cardList.SelectedIndex >= 0;
    }

    private void AddCard()
    {
        SettingsUi.Hide(_cardInfo);
        var last4 = WeldeNor.Core.SavedCards.NormalizeLast4(_last4Box.Text);
        // Both the normalized value and the trimmed raw input must be exactly four characters, or
        // the card is rejected.
        if (last4.Length != 4 || (_last4Box.Text ?? string.Empty).Trim().Length != 4)
        {
            SettingsUi.Show(_cardInfo, InfoBarSeverity.Warning, "Kirjoita kortin 4 viimeistä numeroa.");
            return;
        }

        if (_paymentCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string method)
        {
            SettingsUi.Show(_cardInfo, InfoBarSeverity.Warning, "Valitse maksutapa, joka kortille valitaan.");
            return;
        }

        // Duplicates are found by normalizing the stored digits as well, so entries saved in a
        // different form still match.
        if (_cards.FirstOrDefault(c => string.Equals(WeldeNor.Core.SavedCards.NormalizeLast4(c.Last4Digits), last4, StringComparison.Ordinal)) is not null)
        {
            SettingsUi.Show(_cardInfo, InfoBarSeverity.Warning, $"Kortti ****{last4} on jo listalla.");
            return;
        }

        // At most four cards are kept; a fifth is refused until one is removed.
        if (_cards.Count >= 4)
        {
            SettingsUi.Show(_cardInfo, InfoBarSeverity.Warning,
                "Kortteja voi tallentaa enintään 4. Poista ensin jokin kortti.");
            return;
        }

        _cards.Add(new SavedCardEntry { Last4Digits = last4, PaymentMethod = method });
        _cardsDirty = true;
        // Clears the digits but leaves the dropdown selection for the next card.
        _last4Box.Text = string.Empty;
        RefreshCardList();
        SettingsUi.Show(_cardInfo, InfoBarSeverity.Informational, $"Kortti ****{last4} lisätty. Tallentuu Tallenna-painikkeella.");
    }

    private void RemoveSelectedCard()
    {
        var index = _cardList.SelectedIndex;
        // With no cards, the placeholder row has index 0 while the count is 0, so this guard
        // returns and nothing is removed.
        if (index < 0 || index >= _cards.Count)
        {
            return;
        }

        var removed = _cards[index];
        _cards.RemoveAt(index);
        _cardsDirty = true;
        RefreshCardList();
        SettingsUi.Show(_cardInfo, InfoBarSeverity.Informational, $"Kortti ****{removed.Last4Digits} poistettu. Tallentuu Tallenna-painikkeella.");
    }
}
