/*
 * Shows the license status from Services and lets the user save, check or remove a license key.
 * When a saved key still needs activation, it shows one of two panels: a prepared activation panel
 * or a classic company-details form. Refresh is the central step. It runs on construction and on
 * every ServicesChanged event, redraws the status rows, and starts LookupKeyAsync once per new
 * saved key. The lookup result in _lookup then decides, through ShowActivationMode, which panel is
 * visible. Every key or activation action runs inside RunBusyAsync, which disables the key
 * buttons, shows the shared progress ring and turns exceptions into an error message.
 */
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Core.Transfer;
using WeldeNor.UI.Main;
using WeldeNor.UI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ImageStretch = Microsoft.UI.Xaml.Media.Stretch;

namespace WeldeNor.UI.Settings;

/// <summary>
/// ASETUKSET-ikkunan Tilaus-sivu: lisenssin tila, lisenssiavaimen tallennus ja
/// käyttöönotto. Tilausta ei tehdä sovelluksen sisältä – avaimen saa
/// tilausvahvistuksesta, ja tilauksen vaihtoon käytetään verkkokauppaa.
/// </summary>
internal sealed class SubscriptionPage : SettingsPage
{
    /// <summary>
    /// Page key. Other pages are reached by passing such keys to Context.Navigate, as the privacy
    /// bar and the transfer-code redirect below do.
    /// </summary>
    public override string Key => "tilaus";
    public override string Title => "Tilaus";

    /// <summary>
    /// Kept as a field, unlike the other labels, because Refresh rewrites its text from
    /// LicenseDisplay.TierRowLabel, so the row label itself follows the status.
    /// </summary>
    private readonly TextBlock _tierLabel = SettingsUi.Label("Taso");
    private readonly TextBlock _tierValue = SettingsUi.Body(string.Empty);
    private readonly TextBlock _stateValue = SettingsUi.Body(string.Empty);
    private readonly TextBlock _companyValue = SettingsUi.Body(string.Empty);
    private readonly TextBlock _validValue = SettingsUi.Body(string.Empty);
    private readonly TextBlock _voucherValue = SettingsUi.Body(string.Empty);
    /// <summary>
    /// Starts collapsed. ShowSponsorLogoAsync makes it visible only after a decode succeeds, and it
    /// passes MaxWidth and MaxHeight as the decode size.
    /// </summary>
    private readonly Image _sponsorLogo = new()
    {
        MaxHeight = 64,
        MaxWidth = 240,
        HorizontalAlignment = HorizontalAlignment.Left,
        Stretch = ImageStretch.Uniform,
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Refresh shows this only when a check has run, the result is not verified and there is no dev
    /// override.
    /// </summary>
    private readonly TextBlock _unverifiedHint = SettingsUi.Hint(
        "Huom: tilaustietoja ei voitu varmentaa, joten ne ovat suuntaa antavia. Ohjelma toimii normaalisti.");

    private readonly TextBlock _savedKeyText = SettingsUi.Body(string.Empty);
    private readonly TextBox _keyBox;
    private readonly Button _saveKeyButton;
    private readonly Button _removeKeyButton;
    private readonly Button _checkButton;
    /// <summary>
    /// Inline confirmation opened by the remove button instead of removing at once. The cancel
    /// button and RemoveKeyAsync collapse it again.
    /// </summary>
    private readonly StackPanel _removeConfirm;
    private readonly ProgressRing _progress = SettingsUi.Progress();
    private readonly InfoBar _info = SettingsUi.InfoBar();

    /// <summary>
    /// Not closable. Refresh opens it whenever AppServices.IsPrivacyAccepted is false and closes it
    /// once it is true.
    /// </summary>
    private readonly InfoBar _privacyBar = SettingsUi.InfoBar();

    /// <summary>
    /// Holds the lookup row, the prepared panel and the classic panel. LookupKeyAsync and
    /// ShowActivationMode keep at most one of the three visible.
    /// </summary>
    private readonly StackPanel _activationPanel;
    private readonly TextBox _businessIdBox;
    private readonly TextBox _nameBox;
    private readonly TextBox _streetBox;
    private readonly TextBox _postalCodeBox;
    private readonly TextBox _cityBox;
    private readonly TextBox _emailBox;
    private readonly TextBox _phoneBox;
    private readonly Button _activateButton;

    private readonly StackPanel _classicPanel;
    private readonly StackPanel _preparedPanel;
    private readonly StackPanel _lookupRow;
    private readonly TextBlock _preparedConfirmation = SettingsUi.Body(string.Empty);
    private readonly TextBlock _preparedHint = SettingsUi.Hint(
        "Lisenssi otetaan käyttöön tällä koneella. Procountor-yhteys ja tiliöintiasetukset tulevat käyttöön sen jälkeen itsestään.");
    private readonly Button _preparedActivateButton;
    private readonly ProgressRing _preparedProgress = SettingsUi.Progress();
    private readonly TextBox _codeBox;
    private readonly Grid _codeRow;
    private readonly TextBlock _codeHint = SettingsUi.Hint(
        "Jos sinulla ei ole koodia, pyydä se tilitoimistoltasi.");
    private readonly TextBlock _preparedPrivacy = SettingsUi.Hint(
        "Avain ja tämän koneen laitetunniste lähetetään Calnovan Oy:n valtenor.ai-palveluun lisenssin käyttöönottoa varten.");
    private readonly InfoBar _activationInfo = SettingsUi.InfoBar();
    private readonly InfoBar _preparedInfo = SettingsUi.InfoBar();
    private readonly ProgressRing _activationProgress = SettingsUi.Progress();
    private readonly ProgressRing _lookupProgress = SettingsUi.Progress();
    /// <summary>
    /// Key whose lookup was started last. Refresh compares it with the saved key so each key is
    /// looked up once, and LookupKeyAsync uses it to discard stale answers.
    /// </summary>
    private string? _lookupKey;
    /// <summary>
    /// Result of the latest finished lookup. It is null while a lookup runs, after a failed lookup,
    /// or after prepared data proved unusable. ShowActivationMode passes it as it stands to
    /// OnboardingUi.PanelModeFor.
    /// </summary>
    private InvitationLookupResult? _lookup;

    /// <summary>
    /// Tunniste logolle, joka näkyy juuri nyt, jotta samaa kuvaa ei koodata uudelleen.
    /// </summary>
    private string? _shownLogoStamp;

    /// <summary>
    /// Builds every control in the order it appears in Root. The click handlers are attached only
    /// after all controls exist, and the final Refresh fills in the values.
    /// </summary>
    public SubscriptionPage(SettingsContext context) : base(context)
    {
        Root.Children.Add(SettingsUi.PageTitle("Tilaus"));

        // The bar cannot be closed by the user; only Refresh closes it, after acceptance. Its
        // button opens the "tietoja" page, where the notice can be accepted.
        _privacyBar.IsClosable = false;
        _privacyBar.Severity = InfoBarSeverity.Warning;
        _privacyBar.Message = "Tekoälytunnistus on pois käytöstä, koska tietosuojailmoitusta ei ole hyväksytty.";
        _privacyBar.ActionButton = SettingsUi.WithToolTip(new Button { Content = "Näytä tietosuojailmoitus" },
            "Näyttää, mitä tietoja koneelta lähtee ja minne. Voit hyväksyä ilmoituksen siellä.");
        _privacyBar.ActionButton.Click += (_, _) => Context.Navigate?.Invoke("tietoja");
        Root.Children.Add(_privacyBar);

        SettingsUi.WithToolTip(_sponsorLogo, "Lisenssisi tarjoavan tilitoimiston logo.");
        Root.Children.Add(_sponsorLogo);

        // Fixed 150-pixel label column, with the value column taking the remaining width. AddRow
        // appends the rows 0 to 4 in order.
        var status = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(status, 0, _tierLabel, _tierValue);
        AddRow(status, 1, SettingsUi.Label("Tila"), _stateValue);
        AddRow(status, 2, SettingsUi.Label("Yritys"), _companyValue);
        AddRow(status, 3, SettingsUi.Label("Voimassa"), _validValue);
        AddRow(status, 4, SettingsUi.Label("Tositteet"), SettingsUi.WithToolTip(_voucherValue,
            "Procountoriin tallennetut kuitit. Jokainen tallennettu kuitti on yksi tosite: rivi kuukauden muistiotositteella tai kululasku."));
        Root.Children.Add(status);
        Root.Children.Add(_unverifiedHint);

        // Lisenssiavaimen tallennus.
        Root.Children.Add(SettingsUi.SectionHeader("Lisenssiavain"));
        Root.Children.Add(_savedKeyText);
        // Only an entry field. The key is normalized and stored by SaveKeyAsync, which then clears
        // the box so the full key is not left on screen.
        _keyBox = SettingsUi.WithToolTip(new TextBox
        {
            PlaceholderText = "P2A-XXXXX-XXXXX-XXXXX-XXXXX",
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
        }, "Tilauksen lisenssiavain muodossa P2A-XXXXX-XXXXX-XXXXX-XXXXX. Saat sen tilausvahvistuksesta. Ilman avainta ohjelma toimii Ilmaisena versiona.");
        Root.Children.Add(_keyBox);
        _saveKeyButton = SettingsUi.WithToolTip(new Button { Content = "Tallenna avain" },
            "Tallentaa avaimen heti ja tarkistaa tilauksen valtenor.ai:sta.");
        _removeKeyButton = SettingsUi.WithToolTip(new Button { Content = "Poista avain" },
            "Poistaa lisenssiavaimen tältä koneelta. Ohjelma toimii sen jälkeen Ilmaisena versiona.");
        _checkButton = SettingsUi.WithToolTip(new Button { Content = "Tarkista nyt" },
            "Tarkistaa tilauksen tilan ja tositekiintiön valtenor.ai:sta heti. Muuten tarkistus tehdään kerran päivässä.");
        Root.Children.Add(SettingsUi.Row(_saveKeyButton, _removeKeyButton, _checkButton, _progress));

        // Kept as locals because only their own click handlers refer to them.
        Button removeConfirmYes = SettingsUi.WithToolTip(new Button { Content = "Poista" }, "Poistaa lisenssiavaimen heti.");
        Button removeConfirmNo = SettingsUi.WithToolTip(new Button { Content = "Peruuta" }, "Avainta ei poisteta.");
        _removeConfirm = SettingsUi.Stack(6,
            SettingsUi.Body("Poistetaanko lisenssiavain? Ohjelma toimii sen jälkeen Ilmaisena versiona."),
            SettingsUi.Row(removeConfirmYes, removeConfirmNo));
        _removeConfirm.Visibility = Visibility.Collapsed;
        Root.Children.Add(_removeConfirm);
        Root.Children.Add(_info);

        // Input widths roughly follow the expected length of each value, for example 90 pixels for
        // a five-digit postal code.
        _businessIdBox = Field("1234567-8", 160,
            "Yrityksesi Y-tunnus. Avain otetaan käyttöön tälle yritykselle; yrityksen muilla koneilla riittää sama avain ja Y-tunnus.");
        _nameBox = Field("Esimerkki Oy", 340, "Yrityksen virallinen nimi.");
        _streetBox = Field("Esimerkkikatu 1 A", 340, "Yrityksen virallinen katuosoite.");
        _postalCodeBox = Field("00100", 90, "Postinumero (viisi numeroa).");
        _cityBox = Field("Helsinki", 240, "Postitoimipaikka.");
        _emailBox = Field("nimi@yritys.fi", 340, "Sähköpostiosoite, johon lisenssiä ja laskutusta koskevat viestit lähetetään.");
        _phoneBox = Field("040 123 4567", 200, "Yhteyshenkilön puhelinnumero.");
        _activateButton = SettingsUi.WithToolTip(new Button { Content = "Ota käyttöön" },
            "Ottaa tallennetun lisenssiavaimen käyttöön tällä koneella valtenor.ai:ssa ja tarkistaa tilauksen.");

        // Kept separate from activationGrid so a hint can sit between them. The business ID is
        // asked for every time, while the other details matter only on the first activation.
        var businessIdGrid = LabelGrid();
        AddField(businessIdGrid, 0, "Y-tunnus", _businessIdBox);

        var activationGrid = LabelGrid();
        AddField(activationGrid, 0, "Yrityksen nimi", _nameBox);
        AddField(activationGrid, 1, "Katuosoite", _streetBox);
        AddField(activationGrid, 2, "Postinumero ja -toimipaikka", SettingsUi.Row(_postalCodeBox, _cityBox));
        AddField(activationGrid, 3, "Sähköposti", _emailBox);
        AddField(activationGrid, 4, "Puhelinnumero", _phoneBox);

        _preparedActivateButton = SettingsUi.WithToolTip(new Button { Content = "Ota käyttöön" },
            "Ottaa lisenssin käyttöön tällä koneella tilitoimistosi valmistelemilla tiedoilla.");

        _codeBox = Field("123 456", 160,
            "Kuusinumeroinen koodi, jonka tilitoimistosi kertoi sinulle erikseen. Se ei ole kutsuviestissä.");
        // Kept as a field so ShowActivationMode can toggle it and ShowPreparedProblem can check
        // whether the code field is showing.
        _codeRow = LabelGrid();
        AddField(_codeRow, 0, "Käyttöönottokoodi", _codeBox);
        TextBlock lookupHint = SettingsUi.Hint("Tarkistetaan avainta…");
        lookupHint.VerticalAlignment = VerticalAlignment.Center;
        _lookupRow = SettingsUi.Row(_lookupProgress, lookupHint);

        // Tilitoimiston valmistelema käyttöönotto.
        _preparedPanel = SettingsUi.Stack(8,
            _preparedConfirmation,
            _preparedHint,
            _preparedInfo,
            _codeRow,
            _codeHint,
            _preparedPrivacy,
            SettingsUi.WithToolTip(
                SettingsUi.Link("Tietosuojaseloste", "https://valtenor.ai/weldenor/tietosuoja"),
                "Avaa tietosuojaselosteen selaimeen."),
            SettingsUi.Row(_preparedActivateButton, _preparedProgress));

        _classicPanel = SettingsUi.Stack(8,
            SettingsUi.Body("Lisenssiavain pitää ottaa käyttöön tällä koneella. Kirjoita yrityksesi Y-tunnus. Jos avainta ei ole vielä otettu käyttöön millään koneella, täytä myös yrityksen tiedot."),
            businessIdGrid,
            SettingsUi.Hint("Yrityksen tiedot tarvitaan vain avaimen ensimmäisessä käyttöönotossa."),
            activationGrid,
            SettingsUi.Hint("Avain ja yrityksen tiedot lähetetään Calnovan Oy:n valtenor.ai-palveluun, joka tallentaa ne asiakastietoihin lisenssin ja laskutuksen hoitamista varten."),
            SettingsUi.WithToolTip(
                SettingsUi.Link("Tietosuojaseloste", "https://valtenor.ai/weldenor/tietosuoja"),
                "Avaa tietosuojaselosteen selaimeen."),
            SettingsUi.Row(_activateButton, _activationProgress));

        // The whole panel starts collapsed, as do the lookup row and prepared panel. Until Refresh
        // decides otherwise, only the classic form is visible inside it.
        _activationPanel = SettingsUi.Stack(8,
            SettingsUi.SectionHeader("Lisenssin käyttöönotto"),
            _lookupRow,
            _preparedPanel,
            _classicPanel,
            _activationInfo);
        _activationPanel.Visibility = Visibility.Collapsed;
        _lookupRow.Visibility = Visibility.Collapsed;
        _preparedPanel.Visibility = Visibility.Collapsed;
        Root.Children.Add(_activationPanel);

        // Tilauksen osto ja vaihto tehdään WeldeNorin tuotesivulla.
        Root.Children.Add(SettingsUi.WithToolTip(
            SettingsUi.Link("Osta tai päivitä tilaus", "https://valtenor.ai/weldenor"),
            "Avaa WeldeNorin tuotesivun selaimeen."));

        // Each async handler awaits its operation. Failures inside the work are caught by
        // RunBusyAsync, not by the handler.
        _saveKeyButton.Click += async (_, _) => await SaveKeyAsync();
        _checkButton.Click += async (_, _) => await CheckNowAsync();
        _removeKeyButton.Click += (_, _) => _removeConfirm.Visibility = Visibility.Visible;
        removeConfirmNo.Click += (_, _) => _removeConfirm.Visibility = Visibility.Collapsed;
        removeConfirmYes.Click += async (_, _) => await RemoveKeyAsync();
        _activateButton.Click += async (_, _) => await ActivateAsync();
        _preparedActivateButton.Click += async (_, _) => await ActivatePreparedAsync();

        // Redraws whenever the shared services change, for example after a license refresh
        // elsewhere. The direct call fills the page immediately.
        Context.ServicesChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>
    /// Creates a left-aligned text box with a placeholder, a fixed width and a tooltip, so every
    /// form field looks the same.
    /// </summary>
    private static TextBox Field(string placeholder, double width, string toolTip) =>
        SettingsUi.WithToolTip(new TextBox
        {
            PlaceholderText = placeholder,
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left,
        }, toolTip);

    /// <summary>
    /// Same two-column layout as the status grid but with 6-pixel row spacing. AddField adds its
    /// rows.
    /// </summary>
    private static Grid LabelGrid()
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Each call appends one Auto row definition. Rows must therefore be added in order starting at
    /// 0, as the activation grid does with rows 0 to 4.
    /// </summary>
    private static void AddField(Grid grid, int row, string label, FrameworkElement field)
    {
        // Nimike keskitetään pystysuunnassa kentän viereen.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelBlock = SettingsUi.Label(label);
        labelBlock.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(field);
    }

    /// <summary>
    /// Same placement as AddField, but the caller supplies the label block and it is not centered
    /// vertically.
    /// </summary>
    private static void AddRow(Grid grid, int row, TextBlock labelBlock, TextBlock value)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(value);
    }

    /// <summary>
    /// Copies the current status into the page. It also decides whether the activation panel is
    /// needed and whether a new lookup must start.
    /// </summary>
    private void Refresh()
    {
        LicenseStatus status = Services.LicenseStatus;
        _tierLabel.Text = LicenseDisplay.TierRowLabel(status);
        _tierValue.Text = LicenseDisplay.TierRowValue(status);
        // The unverified suffix is removed here because _unverifiedHint says the same thing on its
        // own row.
        _stateValue.Text = CleanMessage(status.Message);
        _companyValue.Text = string.IsNullOrWhiteSpace(status.Company) ? "–" : status.Company!;
        // A known end date is shown as day.month.year without leading zeros. Without an end date,
        // a Free tier shows a dash and any other tier shows an open-ended text.
        _validValue.Text = status.ValidUntil is { } validUntil
            ? $"{validUntil:d.M.yyyy} asti"
            : (status.Tier == LicenseTier.Free ? "–" : "toistaiseksi");
        _voucherValue.Text = Services.BuildVoucherText();
        // Not awaited. ShowSponsorLogoAsync catches its own exceptions, and the rest of Refresh
        // does not depend on the logo.
        _ = ShowSponsorLogoAsync(Services.SponsorLogoPath);

        // Hidden when the status is verified, when no check has run yet (CheckedAt is null), or
        // when a dev override is active.
        _unverifiedHint.Visibility = status.Verified || status.CheckedAt == null || status.IsDevOverride
            ? Visibility.Collapsed
            : Visibility.Visible;

        // SafeKey turns a failed read into null, so an unreadable setting is shown as "no saved
        // key".
        string? savedKey = SafeKey();
        _savedKeyText.Text = savedKey == null
            ? "Ei tallennettua avainta – ohjelma toimii Ilmaisena versiona."
            : "Tallennettu avain: " + LicenseKey.Mask(savedKey);
        _removeKeyButton.IsEnabled = savedKey != null;
        _privacyBar.IsOpen = !AppServices.IsPrivacyAccepted;
        // Activation is offered only when a key is saved and the state is NeedsActivation.
        bool needsActivation = savedKey != null && status.State == LicenseState.NeedsActivation;
        _activationPanel.Visibility = needsActivation ? Visibility.Visible : Visibility.Collapsed;
        // The ordinal comparison with _lookupKey means repeated Refresh calls for the same key
        // reuse the cached _lookup, so the network lookup is not repeated. A changed key clears
        // the old prepared message and starts a new lookup.
        if (needsActivation && !string.Equals(_lookupKey, savedKey, StringComparison.Ordinal))
        {
            // Uusi avain tunnistetaan aina ennen lomakkeen näyttämistä.
            SettingsUi.Hide(_preparedInfo);
            _ = LookupKeyAsync(savedKey!);
        }
        else
        {
            ShowActivationMode();
        }
    }

    /// <summary>
    /// Selvittää, onko tallennettua avainta vastaava kutsu olemassa.
    /// </summary>
    private async Task LookupKeyAsync(string key)
    {
        // Set before the await so a later call with a different key marks this call's answer as
        // stale.
        _lookupKey = key;
        _lookup = null;
        // A code typed for an earlier key would not belong to the new invitation, so the box is
        // cleared.
        _codeBox.Text = string.Empty;
        _lookupRow.Visibility = Visibility.Visible;
        _classicPanel.Visibility = Visibility.Collapsed;
        _preparedPanel.Visibility = Visibility.Collapsed;
        SettingsUi.SetBusy(_lookupProgress, true);
        // A failed lookup is logged by exception type only and leaves lookup null.
        // ShowActivationMode then chooses the mode for a missing result.
        InvitationLookupResult? lookup = null;
        try
        {
            lookup = await new InvitationClient().LookupAsync(key);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Tilaus] Avaimen tunnistus: " + ex.GetType().Name);
        }
        // Avain vaihtui haun aikana: vanha vastaus ei saa päivittää lomaketta.
        if (!string.Equals(_lookupKey, key, StringComparison.Ordinal))
        {
            return;
        }
        _lookup = lookup;
        SettingsUi.SetBusy(_lookupProgress, false);
        _lookupRow.Visibility = Visibility.Collapsed;
        ShowActivationMode();
    }

    /// <summary>
    /// Asettaa käyttöönottolomakkeen muodon avaimen tunnistustuloksen mukaan.
    /// </summary>
    private void ShowActivationMode()
    {
        // While a lookup is pending, no mode is chosen. LookupKeyAsync calls this again when the
        // lookup finishes.
        if (_lookupRow.Visibility == Visibility.Visible)
        {
            return;
        }
        // The mode depends on the lookup result and on today's date from GartaRo.HelsinkiToday.
        // ClassicLicense shows the form, and every other mode shows the prepared panel.
        InvitationPanelMode mode = OnboardingUi.PanelModeFor(_lookup, GartaRo.HelsinkiToday());
        _classicPanel.Visibility = mode == InvitationPanelMode.ClassicLicense ? Visibility.Visible : Visibility.Collapsed;
        _preparedPanel.Visibility = mode == InvitationPanelMode.ClassicLicense ? Visibility.Collapsed : Visibility.Visible;
        // A message shown in the prepared panel would disappear along with that panel. This moves
        // it to the classic panel, for example after a code problem in ActivateAsync leads to a
        // lookup that ends in ClassicLicense.
        if (mode == InvitationPanelMode.ClassicLicense && _preparedInfo.IsOpen)
        {
            // Siirretään viesti klassisen käyttöönoton ruudulle.
            SettingsUi.Show(_activationInfo, _preparedInfo.Severity, _preparedInfo.Message);
            SettingsUi.Hide(_preparedInfo);
        }
        // The prepared texts are filled only when there is invitation data and the prepared panel
        // is showing.
        if (_lookup?.Info is not { } info || mode == InvitationPanelMode.ClassicLicense)
        {
            return;
        }
        _preparedConfirmation.Text = info.ConfirmationText ?? string.Empty;
        _preparedHint.Text = OnboardingText.PreparedActivationHintFor(info.Procountor);
        _preparedPrivacy.Text = OnboardingText.PreparedActivationPrivacyFor(info.CodeRequired);
        // In EnrollmentClosed mode the hint and activate button are hidden, and a warning with the
        // invitation's closed text is shown instead.
        bool closed = mode == InvitationPanelMode.EnrollmentClosed;
        _preparedHint.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        _preparedActivateButton.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        // The code row and its hint are shown only when the invitation requires a code and
        // enrollment is still open. The chained assignment sets both to the same value.
        bool codeMode = info.CodeRequired && !closed;
        _codeRow.Visibility = _codeHint.Visibility = codeMode ? Visibility.Visible : Visibility.Collapsed;
        if (closed)
        {
            SettingsUi.Show(_preparedInfo, InfoBarSeverity.Warning, info.EnrollmentClosedText);
        }
    }

    /// <summary>
    /// Näyttää valmistellun käyttöönoton virheen ja vierittää sen näkyviin; koodivirheessä
    /// kohdistus siirtyy koodikenttään.
    /// </summary>
    private void ShowPreparedProblem(InfoBarSeverity severity, string message, bool codeProblem)
    {
        SettingsUi.Show(_preparedInfo, severity, message);
        // Focus is moved only when the code row is visible, since a collapsed field cannot take
        // focus. SelectAll lets the user type the code again directly.
        if (codeProblem && _codeRow.Visibility == Visibility.Visible)
        {
            _codeBox.Focus(FocusState.Programmatic);
            _codeBox.SelectAll();
        }
        // Bringing the bar into view is queued on the dispatcher at low priority instead of being
        // called directly. It therefore runs after the work already queued behind the Show call.
        Context.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => _preparedInfo.StartBringIntoView());
    }

    /// <summary>
    /// Näyttää lisenssin tarjoavan tilitoimiston logon. Kuva koodataan näytettävään kokoon,
    /// eikä samaa kuvaa koodata uudelleen.
    /// </summary>
    private async Task ShowSponsorLogoAsync(string? path)
    {
        try
        {
            // A missing path or file clears the stamp and the image, so a later logo is always
            // decoded afresh.
            if (path == null || !File.Exists(path))
            {
                _shownLogoStamp = null;
                _sponsorLogo.Source = null;
                _sponsorLogo.Visibility = Visibility.Collapsed;
                return;
            }
            byte[] bytes = await File.ReadAllBytesAsync(path);
            // The scale is null when the image is not yet in a visual tree.
            double? scale = _sponsorLogo.XamlRoot?.RasterizationScale;
            // The stamp combines the path, the SHA-256 hex of the file bytes and the display
            // scale. Changing the file content or moving to a display with a different scale, for
            // example 1.0 to 1.5, changes the stamp and forces a new decode.
            string stamp = $"{path}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}:{scale}";
            // The Source check forces a decode if the image was cleared, even when the stamp still
            // matches.
            if (stamp == _shownLogoStamp && _sponsorLogo.Source != null)
            {
                return;
            }
            BitmapImage logo = await MainWindow.CreateLogoBitmapAsync(
                bytes, _sponsorLogo.MaxWidth, _sponsorLogo.MaxHeight, scale);
            // The stamp is recorded only after a successful decode, so a failed attempt is retried
            // on the next Refresh.
            _shownLogoStamp = stamp;
            _sponsorLogo.Source = logo;
            _sponsorLogo.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Settings.Tilaus] Logon näyttäminen epäonnistui: {ex.GetType().Name}");
            _sponsorLogo.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Removes the exact unverified-response suffix with an ordinal match and then trims. For
    /// example, "Voimassa (Varmentamaton vastaus.)" becomes "Voimassa".
    /// </summary>
    internal static string CleanMessage(string message) =>
        message.Replace(" (Varmentamaton vastaus.)", string.Empty, StringComparison.Ordinal).Trim();

    /// <summary>
    /// The checks run in this order: empty input gets a warning, a transfer code is redirected, and
    /// a malformed key gets an error. Only the normalized form of a valid key is stored.
    /// </summary>
    private async Task SaveKeyAsync()
    {
        SettingsUi.Hide(_info);
        string raw = _keyBox.Text;
        if (string.IsNullOrWhiteSpace(raw))
        {
            SettingsUi.Show(_info, InfoBarSeverity.Warning, "Kirjoita lisenssiavain kenttään.");
            return;
        }
        // A transfer code typed into the key field is handed over through
        // Context.PendingTransferCode and the maintenance page is opened. Nothing is saved here.
        if (TransferCode.LooksLikeTransferCode(raw))
        {
            // Muuttokoodi kirjoitettiin avainkenttään: siirrytään ylläpitosivulle.
            _keyBox.Text = string.Empty;
            Context.PendingTransferCode = raw;
            Context.Navigate?.Invoke("yllapito");
            return;
        }
        if (!LicenseKey.TryNormalize(raw, out string canonical))
        {
            SettingsUi.Show(_info, InfoBarSeverity.Error,
                "Avain ei ole oikeaa muotoa. Avain on muotoa P2A-XXXXX-XXXXX-XXXXX-XXXXX – tarkista, ettei siinä ole kirjoitusvirhettä.");
            return;
        }
        await RunBusyAsync(async () =>
        {
            // The key is stored before RefreshLicenseAsync so the refresh checks the new key.
            AppSettings.SetLicenseKey(canonical);
            _keyBox.Text = string.Empty;
            LicenseStatus status = await Services.RefreshLicenseAsync(refresh: true);
            // Refresh runs after the status refresh, so a key that now needs activation opens the
            // activation panel and starts its lookup.
            Refresh();
            SettingsUi.Show(_info, SeverityFor(status), "Avain tallennettu. " + CleanMessage(status.Message));
        });
    }

    private async Task CheckNowAsync()
    {
        SettingsUi.Hide(_info);
        await RunBusyAsync(async () =>
        {
            LicenseStatus status = await Services.RefreshLicenseAsync(refresh: true);
            Refresh();
            SettingsUi.Show(_info, SeverityFor(status), CleanMessage(status.Message));
        });
    }

    /// <summary>
    /// Runs only from the confirmation's yes button. It hides the confirmation first so it cannot
    /// be clicked twice while busy.
    /// </summary>
    private async Task RemoveKeyAsync()
    {
        _removeConfirm.Visibility = Visibility.Collapsed;
        SettingsUi.Hide(_info);
        await RunBusyAsync(async () =>
        {
            // Storing null removes the key. The message is informational regardless of the
            // refreshed status.
            AppSettings.SetLicenseKey(null);
            await Services.RefreshLicenseAsync(refresh: true);
            Refresh();
            SettingsUi.Show(_info, InfoBarSeverity.Informational, "Avain poistettu. Ohjelma toimii Ilmaisena versiona.");
        });
    }

    /// <summary>
    /// Tarkistaa käyttöönottolomakkeen kentät ennen verkkopyyntöä ja ottaa avaimen
    /// käyttöön yrityksen tiedoilla.
    /// </summary>
    private async Task ActivateAsync()
    {
        SettingsUi.Hide(_activationInfo);
        SettingsUi.Hide(_info);
        var form = new ActivationForm(SafeKey(), _businessIdBox.Text, _nameBox.Text,
            _streetBox.Text, _postalCodeBox.Text, _cityBox.Text, _emailBox.Text, _phoneBox.Text);
        // Validate returns null together with field errors. All error messages are shown in one
        // bar, one per line.
        ActivationRequest? request = form.Validate(out IReadOnlyList<ActivationFieldError> fieldErrors);
        if (request == null)
        {
            SettingsUi.Show(_activationInfo, InfoBarSeverity.Error,
                string.Join(Environment.NewLine, fieldErrors.Select(static e => e.Message)));
            return;
        }
        // This button and its own ring are handled on top of RunBusyAsync's shared ring. The
        // finally block restores them even after an early return or an exception.
        _activateButton.IsEnabled = false;
        SettingsUi.SetBusy(_activationProgress, true);
        try
        {
            // A return inside the lambda does not leave this method, and RunBusyAsync swallows
            // exceptions. This flag is therefore the only signal that activation succeeded.
            bool activated = false;
            await RunBusyAsync(async () =>
            {
                var client = new LicenseActivationClient();
                ActivationResult result = await client.ActivateAsync(request);
                if (!result.IsSuccess)
                {
                    // On a code problem the message goes to the prepared panel and the key is
                    // looked up again. If the new mode is ClassicLicense, ShowActivationMode moves
                    // the message back to _activationInfo.
                    if (result.IsCodeProblem && SafeKey() is { } key)
                    {
                        // Koodiongelmassa avain tunnistetaan uudelleen ja viesti näytetään
                        // valmistellun käyttöönoton ruudussa.
                        SettingsUi.Show(_preparedInfo,
                            SettingsUi.ToInfoBar(OnboardingUi.ActivationSeverity(result.Outcome)), result.Message);
                        _ = LookupKeyAsync(key);
                    }
                    else
                    {
                        SettingsUi.Show(_activationInfo,
                            SettingsUi.ToInfoBar(OnboardingUi.ActivationSeverity(result.Outcome)), result.Message);
                    }
                    return;
                }
                // Only the business ID is kept after success; the other typed details are cleared
                // from the form below.
                AppSettings.SetLicenseBusinessId(request.BusinessId);
                // Lomakkeen yritystietoja ei säilytetä käyttöönoton jälkeen.
                foreach (var field in new[]
                {
                    _businessIdBox, _nameBox, _streetBox, _postalCodeBox, _cityBox, _emailBox, _phoneBox,
                })
                {
                    field.Text = string.Empty;
                }
                LicenseStatus status = await Services.RefreshLicenseAsync(refresh: true);
                Refresh();
                SettingsUi.Show(_info, SeverityFor(status),
                    OnboardingUi.ActivationSuccessMessage(result.Message, CleanMessage(status.Message)));
                activated = true;
            });
            if (activated)
            {
                FocusAfterActivation();
            }
        }
        finally
        {
            SettingsUi.SetBusy(_activationProgress, false);
            _activateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ottaa lisenssin käyttöön tilitoimiston valmistelemilla tiedoilla, tarvittaessa
    /// käyttöönottokoodin kanssa.
    /// </summary>
    private async Task ActivatePreparedAsync()
    {
        SettingsUi.Hide(_activationInfo);
        SettingsUi.Hide(_preparedInfo);
        SettingsUi.Hide(_info);
        string? code = null;
        // The code is required only when the lookup's invitation says so. Format errors are
        // reported before any network request.
        if (_lookup?.Info is { CodeRequired: true })
        {
            if (ActivationCode.Validate(_codeBox.Text, out string normalized) is { } codeError)
            {
                // Koodin kirjoitusvirhe näytetään ennen verkkopyyntöä.
                ShowPreparedProblem(InfoBarSeverity.Warning, codeError, codeProblem: true);
                return;
            }
            code = normalized;
        }
        // Uses the saved key, or an empty string if none can be read. A null request clears
        // _lookup and recomputes the mode without sending anything.
        ActivationRequest? request = _lookup?.Info?.ToActivationRequest(SafeKey() ?? string.Empty, code);
        if (request == null)
        {
            // Valmisteltuja tietoja ei voitu käyttää: palataan klassiseen lomakkeeseen.
            _lookup = null;
            ShowActivationMode();
            return;
        }
        _preparedActivateButton.IsEnabled = false;
        SettingsUi.SetBusy(_preparedProgress, true);
        try
        {
            bool activated = false;
            await RunBusyAsync(async () =>
            {
                var client = new LicenseActivationClient();
                ActivationResult result = await client.ActivateAsync(request);
                if (!result.IsSuccess)
                {
                    ShowPreparedProblem(SettingsUi.ToInfoBar(OnboardingUi.ActivationSeverity(result.Outcome)),
                        result.Message, result.IsCodeProblem);
                    return;
                }
                AppSettings.SetLicenseBusinessId(request.BusinessId);
                _codeBox.Text = string.Empty;
                // Read before the status refresh and Refresh, because Refresh may start
                // LookupKeyAsync, which clears _lookup immediately.
                InvitationProcountor? invitationProcountor = _lookup?.Info?.Procountor;
                LicenseStatus status = await Services.RefreshLicenseAsync(refresh: true);
                Refresh();
                SettingsUi.Show(_info, SeverityFor(status),
                    OnboardingUi.ActivationSuccessMessage(result.Message, CleanMessage(status.Message), invitationProcountor));
                activated = true;
            });
            if (activated)
            {
                FocusAfterActivation();
            }
        }
        finally
        {
            SettingsUi.SetBusy(_preparedProgress, false);
            _preparedActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Käyttöönoton jälkeen kohdistus siirretään Tarkista nyt -painikkeeseen ja
    /// tulosviesti vieritetään näkyviin.
    /// </summary>
    private void FocusAfterActivation()
    {
        _checkButton.Focus(FocusState.Programmatic);
        Context.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => _info.StartBringIntoView());
    }

    /// <summary>
    /// Shared wrapper for key and activation work. Exceptions are logged with their type and
    /// message and shown in _info, so callers never see them.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        _saveKeyButton.IsEnabled = _checkButton.IsEnabled = _removeKeyButton.IsEnabled = false;
        SettingsUi.SetBusy(_progress, true);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Tilaus] " + ex.GetType().Name + ": " + ex.Message);
            SettingsUi.Show(_info, InfoBarSeverity.Error, "Toiminto epäonnistui: " + ex.Message);
        }
        finally
        {
            SettingsUi.SetBusy(_progress, false);
            _saveKeyButton.IsEnabled = _checkButton.IsEnabled = true;
            // Remove is re-enabled from the current saved key, not restored to its earlier value,
            // because the action may have stored or removed a key.
            _removeKeyButton.IsEnabled = SafeKey() != null;
        }
    }

    /// <summary>
    /// Success needs an active status and either no key or a tier above Free. For example, an
    /// active status with a saved key but Free tier shows a warning, while active with no key shows
    /// success.
    /// </summary>
    private static InfoBarSeverity SeverityFor(LicenseStatus status) =>
        status.IsActive && (!status.HasKey || status.Tier != LicenseTier.Free)
            ? InfoBarSeverity.Success
            : InfoBarSeverity.Warning;

    /// <summary>
    /// Any exception while reading the key gives null, so every caller treats an unreadable setting
    /// as "no key".
    /// </summary>
    private static string? SafeKey()
    {
        try { return AppSettings.GetLicenseKey(); } catch { return null; }
    }
}
