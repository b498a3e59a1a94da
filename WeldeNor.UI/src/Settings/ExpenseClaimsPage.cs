/*
 * Settings page where the user picks the person who receives expense claims from the remote
 * business partner list and enters the payment IBAN, both stored in the posting rules file.
 * LoadFromRules reads the saved values first and shows a saved recipient by its id alone.
 * LoadPartnersAsync then replaces the combo items with fetched partners while keeping the chosen
 * id. It runs on the first OnShown, on the reload button and on a connection change after a first
 * fetch. Edits are tracked by the _partnerDirty flag and by comparing the normalized IBAN, so
 * ApplyToRules writes only what the user changed into the freshly loaded config.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.Procountor;
using WeldeNor.UI.Services;

namespace WeldeNor.UI.Settings;

/// <summary>Kululaskujen asetukset: kululaskun saaja henkilörekisteristä ja maksutilin IBAN.</summary>
internal sealed class ExpenseClaimsPage : SettingsPage
{
    private readonly ComboBox _partnerCombo;
    private readonly Button _reloadPartners;
    private readonly TextBox _ibanBox;
    private readonly TextBlock _partnerStatus = SettingsUi.Hint(string.Empty);
    private readonly ProgressRing _progress = SettingsUi.Progress();
    /// <summary>
    /// _requiredBar warns when no recipient is known, _featureBar reports a missing license
    /// feature, and _info shows the errors passed to ShowError.
    /// </summary>
    private readonly InfoBar _requiredBar = SettingsUi.InfoBar();
    private readonly InfoBar _featureBar = SettingsUi.InfoBar();
    private readonly InfoBar _info = SettingsUi.InfoBar();

    // Tiedostoon tallennettu arvo (näkyy pehmeänä, kunnes Tallenna kirjoittaa sen).
    private int? _savedPartnerId;
    /// <summary>
    /// Normalized form of the last IBAN read from the rules; HasRulesChanges, Validate and
    /// ApplyToRules compare the normalized text box against this, so added spaces or dashes alone
    /// do not count as a change.
    /// </summary>
    private string _ibanOriginal = string.Empty;

    // Käyttäjän tekemä muutos; muuten tallennetaan latest-tiedoston arvot sellaisinaan,
    // jotta mahdollinen oma muutos ei katoa tallentaessa.
    private bool _partnerDirty;
    /// <summary>
    /// True while code fills the combo, so the SelectionChanged handler does not mistake
    /// programmatic selections for user edits.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// Set only once a fetch actually starts with credentials present; until then a connection
    /// change does not trigger a fetch.
    /// </summary>
    private bool _loadedOnce;

    public ExpenseClaimsPage(SettingsContext context) : base(context)
    {
        Root.Children.Add(SettingsUi.PageTitle("Kululaskut"));
        Root.Children.Add(SettingsUi.Body("Kululaskulla korvataan työntekijän omalla rahalla maksama kulu."));
        _featureBar.IsClosable = false;
        Root.Children.Add(_featureBar);

        Root.Children.Add(SettingsUi.SectionHeader("Kululaskun saaja *"));
        _partnerCombo = SettingsUi.WithToolTip(new ComboBox { Width = 340, PlaceholderText = "Valitse saaja" },
            "Procountorin henkilörekisterin henkilö, jolle kululasku maksetaan.");
        _reloadPartners = SettingsUi.WithToolTip(new Button { Content = "Hae uudelleen" },
            "Hakee henkilölistan uudelleen Procountorista.");
        Root.Children.Add(SettingsUi.Row(_partnerCombo, _reloadPartners, _progress));
        Root.Children.Add(_partnerStatus);
        _requiredBar.IsClosable = false;
        Root.Children.Add(_requiredBar);

        Root.Children.Add(SettingsUi.SectionHeader("Maksutili (IBAN)"));
        _ibanBox = SettingsUi.WithToolTip(new TextBox
        {
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
            PlaceholderText = "FI00 0000 0000 0000 00",
        }, "Tili, jolle kululasku maksetaan. Tilin on oltava Procountorissa.");
        Root.Children.Add(_ibanBox);
        Root.Children.Add(_info);
        Root.Children.Add(SettingsUi.Hint("Kululaskussa Procountor tiliöi rivit kululaskun oletustilille; kulutyyppi ei siirry."));
        Root.Children.Add(SettingsUi.Hint("Muutokset tallentuvat Tallenna-painikkeella."));

        // Only user selections reach here; they mark the partner dirty so ApplyToRules will write
        // it.
        _partnerCombo.SelectionChanged += (_, _) =>
        {
            if (_populating)
                return;
            _partnerDirty = true;
            UpdateRequiredBar();
        };
        _reloadPartners.Click += async (_, _) => await LoadPartnersAsync();

        Context.ServicesChanged += (_, _) => UpdateFeatureBar();
        // Saved values are reloaded only when neither field has a pending edit; the list is
        // refetched only if it has been fetched before.
        Context.ProcountorChanged += async (_, _) =>
        {
            // Keskeneräinen oma muutos ei saa kadota, kun yhteys vaihtuu.
            if (!_partnerDirty && NormalizeIban(_ibanBox.Text) == _ibanOriginal)
                LoadFromRules();
            if (_loadedOnce)
                await LoadPartnersAsync();
        };

        LoadFromRules();
        UpdateFeatureBar();
    }

    public override string Key => "kululaskut";
    public override string Title => "Kululaskut";

    /// <summary>
    /// Partner changes count only through the dirty flag, while IBAN changes come from comparing
    /// normalized text.
    /// </summary>
    public override bool HasRulesChanges =>
        _partnerDirty || NormalizeIban(_ibanBox.Text) != _ibanOriginal;

    public override string? Validate()
    {
        var iban = NormalizeIban(_ibanBox.Text);
        // An unchanged value is not rechecked, and an empty box is allowed because it clears the
        // stored account.
        if (iban != _ibanOriginal && iban.Length > 0 && !IsValidIban(iban))
            return "Maksutilin IBAN ei ole kelvollinen. Tarkista tilinumero (esim. FI21 1234 5600 0007 85).";
        return null;
    }

    /// <summary>
    /// A dirty partner with no selection leaves the stored id untouched; an IBAN emptied by the
    /// user is written as null.
    /// </summary>
    public override void ApplyToRules(PostingRulesConfig latest)
    {
        if (_partnerDirty)
        {
            var partner = SelectedPartnerId();
            if (partner is { } p)
                latest.DefaultExpensePartnerId = p;
        }

        var iban = NormalizeIban(_ibanBox.Text);
        if (iban != _ibanOriginal)
            latest.DefaultExpenseBankAccount = iban.Length == 0 ? null : iban;
    }

    public override void ShowError(string message)
        => SettingsUi.Show(_info, InfoBarSeverity.Error, message);

    public override void OnShown()
    {
        // Fire-and-forget is used because LoadPartnersAsync reports its own failures in the status
        // text.
        if (!_loadedOnce)
            _ = LoadPartnersAsync();
    }

    private void LoadFromRules()
    {
        var latest = Context.LoadRules(out var error);

        _savedPartnerId = latest.DefaultExpensePartnerId;
        _ibanOriginal = NormalizeIban(latest.DefaultExpenseBankAccount);
        // The box gets the raw stored text, but _ibanOriginal holds its normalized form, so the
        // page starts out not dirty.
        _ibanBox.Text = latest.DefaultExpenseBankAccount ?? string.Empty;

        // Ennen henkilölistan hakua näytetään jo tallennettu saaja tunnuksella.
        if (!_partnerDirty)
        {
            _populating = true;
            try
            {
                _partnerCombo.Items.Clear();
                // With no saved id the combo stays empty and the required warning is shown.
                if (_savedPartnerId is { } id)
                {
                    var item = new ComboBoxItem { Content = $"Tallennettu saaja (tunnus {id})", Tag = id };
                    _partnerCombo.Items.Add(item);
                    _partnerCombo.SelectedItem = item;
                }
            }
            finally
            {
                _populating = false;
            }
        }

        UpdateRequiredBar();
    }

    private async Task LoadPartnersAsync()
    {
        var auth = Services.ProcountorAuth;
        // Without credentials _loadedOnce stays false, so the next OnShown tries the fetch again.
        if (auth is null)
        {
            _partnerStatus.Text =
                "Henkilölistaa ei voi hakea ennen kuin Procountor-yhteys on määritetty. Tallennettu valinta säilyy.";
            return;
        }

        _loadedOnce = true;
        _reloadPartners.IsEnabled = false;
        SettingsUi.SetBusy(_progress, true);
        _partnerStatus.Text = "Haetaan henkilöitä Procountorista…";

        try
        {
            // A single token covers both the token request and the list request, at twice the
            // connect timeout.
            using var cts = new CancellationTokenSource(AppServices.ProcountorConnectTimeout * 2);
            await auth.GetAccessTokenAsync(cts.Token);
            var partners =
                await ProcountorSessionService.GetBusinessPartnersAsync(Services.Http, auth, cts.Token);

            if (partners.Count == 0)
            {
                _partnerStatus.Text =
                    "Procountorista ei löytynyt henkilöitä. Lisää kululaskun saaja Procountorin " +
                    "henkilörekisteriin ja valitse Hae uudelleen. Tallennettu valinta säilyy.";
                return;
            }

            // A user's pending pick wins over the saved id when the new items are built.
            var selected = _partnerDirty ? SelectedPartnerId() : _savedPartnerId;

            // Sama nimi voi esiintyä useammin: tunnus erottaa ne toisistaan,
            // mutta vain saman nimisten kohdalla.
            var duplicateNames = new HashSet<string>(
                partners
                    .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key),
                StringComparer.OrdinalIgnoreCase);

            _populating = true;
            try
            {
                _partnerCombo.Items.Clear();
                foreach (var partner in partners)
                {
                    // Only names that collide, for example "Sales" and "sales", get the id
                    // appended; unique names show plainly.
                    var label = duplicateNames.Contains(partner.Name)
                        ? $"{partner.Name} (tunnus {partner.Id})"
                        : partner.Name;
                    var item = new ComboBoxItem { Content = label, Tag = partner.Id };
                    _partnerCombo.Items.Add(item);
                    if (selected is { } id && partner.Id == id)
                        _partnerCombo.SelectedItem = item;
                }

                // Inserting at index 0 keeps the missing saved id selected, so ApplyToRules and
                // the required bar still see it.
                if (selected is { } savedId && _partnerCombo.SelectedItem is null)
                {
                    // Valinta ei ole enää listalla (esim. henkilö poistettu Procountorista):
                    // näytetään numeroilla, jotta se ei häviä huomaamatta.
                    var item = new ComboBoxItem
                    {
                        Content = $"Tallennettu saaja (tunnus {savedId}) – ei löydy enää Procountorista",
                        Tag = savedId,
                    };
                    _partnerCombo.Items.Insert(0, item);
                    _partnerCombo.SelectedItem = item;
                }
            }
            finally
            {
                _populating = false;
            }

            _partnerStatus.Text = $"{partners.Count} henkilöä haettu Procountorista.";
        }
        catch (Exception ex)
        {
            // Service errors supply a user-facing message; cancellation from the timeout becomes a
            // fixed timeout message.
            var message = ex switch
            {
                ProcountorApiException pe => pe.UserMessage,
                ProcountorConfigurationException ce => ce.Message,
                OperationCanceledException => "Procountor ei vastannut ajoissa.",
                _ => ex.Message,
            };
            _partnerStatus.Text = $"Henkilöitä ei saatu haettua: {message} Tallennettu valinta säilyy.";
        }
        finally
        {
            SettingsUi.SetBusy(_progress, false);
            _reloadPartners.IsEnabled = true;
            // Runs on success, empty list and failure alike, so the button is always re-enabled
            // and the warning is refreshed.
            UpdateRequiredBar();
        }
    }

    /// <summary>
    /// Null when nothing is selected or the selected item has no int tag.
    /// </summary>
    private int? SelectedPartnerId()
        => (_partnerCombo.SelectedItem as ComboBoxItem)?.Tag as int?;

    private void UpdateRequiredBar()
    {
        // The warning is hidden if either the current selection or the saved id exists, so
        // clearing the combo still counts the saved recipient.
        if (SelectedPartnerId() is null && _savedPartnerId is null)
        {
            SettingsUi.Show(_requiredBar, InfoBarSeverity.Warning,
                "Valitse kululaskun saaja – ilman sitä kululaskua ei voi tallentaa Procountoriin.");
        }
        else
        {
            SettingsUi.Hide(_requiredBar);
        }
    }

    private void UpdateFeatureBar()
    {
        // The page stays editable without the feature; only the informational bar changes.
        if (Services.LicenseStatus.HasFeature("expenseClaim"))
        {
            SettingsUi.Hide(_featureBar);
            return;
        }

        SettingsUi.Show(_featureBar, InfoBarSeverity.Informational,
            "Kululaskut eivät sisälly nykyiseen tilaukseesi. Asetukset voi silti tehdä valmiiksi.");
    }

    // IBAN normalisoidaan yhdelle riville ilman välilyöntejä ja -viivoja, isoina kirjaimina.
    internal static string NormalizeIban(string text)
        => new string((text ?? string.Empty)
            .Where(c => !char.IsWhiteSpace(c) && c != '-')
            .ToArray())
            .ToUpperInvariant();

    // ISO 13616 -tarkistus: siirretään neljä ensimmäistä merkkiä loppuun, muunnetaan kirjaimet
    // numeroiksi (A=10 … Z=35) ja jakojäännöksen 97:llä on oltava 1.
    internal static bool IsValidIban(string iban)
    {
        // Input must already be uppercase, as NormalizeIban produces, because lowercase letters
        // fail the first two checks.
        if (iban.Length is < 15 or > 34 ||
            !char.IsAsciiLetterUpper(iban[0]) || !char.IsAsciiLetterUpper(iban[1]) ||
            !char.IsAsciiDigit(iban[2]) || !char.IsAsciiDigit(iban[3]) ||
            !iban.All(char.IsAsciiLetterOrDigit))
        {
            return false;
        }

        // Moves the country code and check digits to the end, for example "FI21…" becomes "…FI21".
        var rearranged = iban[4..] + iban[..4];
        var numeric = new StringBuilder(rearranged.Length * 2);
        foreach (var c in rearranged)
        {
            if (char.IsAsciiDigit(c))
                numeric.Append(c);
            else
                numeric.Append(c - 'A' + 10);
        }

        // BigInteger is needed because up to 34 characters can expand to roughly 68 digits, far
        // beyond a 64-bit integer.
        return BigInteger.Parse(numeric.ToString(), CultureInfo.InvariantCulture) % 97 == 1;
    }
}
