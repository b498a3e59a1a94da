using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Lisäasetukset: oletuskulutili, Claude-malli ja oma Procountor-integraatiotunnus. Kaikki
/// tallentuu Tallenna-painikkeella.
/// </summary>
internal sealed class AdvancedPage : SettingsPage
{
    public const string PageKey = "lisaasetukset";

    private readonly TextBox _defaultAccountBox;
    private readonly TextBox _claudeModelBox;
    private readonly TextBox _clientIdBox;
    private readonly TextBlock _secretStatus = SettingsUi.Body(string.Empty);
    private readonly PasswordBox _secretBox;
    private readonly TextBox _redirectBox;
    private readonly Button _removeIntegrationButton;
    private readonly InfoBar _info = SettingsUi.InfoBar();

    private readonly string _originalDefaultAccount;
    private readonly string _originalClaudeModel;
    private readonly string _originalClientId;
    private readonly string _originalRedirect;
    private readonly bool _hasSecret;
    private bool _removeIntegration;

    public AdvancedPage(SettingsContext context) : base(context)
    {
        _originalDefaultAccount = Safe(AppSettings.GetProcountorDefaultAccount);
        _originalClaudeModel = Safe(AppSettings.GetClaudeModel);
        _originalClientId = Safe(AppSettings.GetProcountorClientId);
        _originalRedirect = Safe(AppSettings.GetProcountorRedirectUri);
        try
        {
            _hasSecret = AppSettings.HasProcountorClientSecret();
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Lisäasetukset] Asetusta ei voitu lukea: " + ex.GetType().Name);
        }

        Root.Children.Add(SettingsUi.PageTitle("Lisäasetukset"));
        Root.Children.Add(SettingsUi.Body(
            "Näitä asetuksia tarvitaan harvoin. Muuta niitä vain, jos kirjanpitäjäsi tai tuki neuvoo."));

        Root.Children.Add(SettingsUi.SectionHeader("Oletuskulutili"));
        Root.Children.Add(SettingsUi.Hint(
            "Procountorin tili, jolle kuitin rivi kirjataan, kun rivin kulutyypistä ei löydy tilinumeroa. Tyhjä kenttä tarkoittaa tiliä 4000."));
        _defaultAccountBox = new TextBox { Text = _originalDefaultAccount, PlaceholderText = "4000", Width = 120, MaxLength = 8, HorizontalAlignment = HorizontalAlignment.Left }
            .WithToolTip("Procountorin tilinumero, esimerkiksi 4000. Tarkista tilinumero kirjanpitäjältäsi.");
        Root.Children.Add(_defaultAccountBox);

        Root.Children.Add(SettingsUi.SectionHeader("Claude-malli"));
        Root.Children.Add(SettingsUi.Hint(
            "Claude-mallin tunniste, jolla kuitti tunnistetaan omalla Claude-avaimella. Tyhjä kenttä tarkoittaa ohjelman suosittelemaa mallia."));
        _claudeModelBox = new TextBox { Text = _originalClaudeModel, PlaceholderText = "Suositeltu malli", Width = 340, HorizontalAlignment = HorizontalAlignment.Left }
            .WithToolTip("Anthropicin mallin tunniste. Väärä tunniste estää tunnistuksen omalla Claude-avaimella.");
        Root.Children.Add(_claudeModelBox);

        Root.Children.Add(SettingsUi.SectionHeader("Oma Procountor-integraatiotunnus"));
        Root.Children.Add(SettingsUi.Body(
            "Jos yritykselläsi on oma Procountor-integraatiotunnus (client ID ja client secret), ohjelma kirjautuu "
            + "Procountoriin suoraan sillä eikä API-avain kulje valtenor.ai:n kautta."));
        Root.Children.Add(SettingsUi.Label("Client ID"));
        _clientIdBox = new TextBox { Text = _originalClientId, Width = 340, HorizontalAlignment = HorizontalAlignment.Left }
            .WithToolTip("Procountorin integraatiotunnuksen client ID.");
        Root.Children.Add(_clientIdBox);
        Root.Children.Add(SettingsUi.Label("Client secret"));
        _secretStatus.Text = SettingsUi.KeyStatus(_hasSecret);
        Root.Children.Add(_secretStatus);
        _secretBox = new PasswordBox { Width = 340, HorizontalAlignment = HorizontalAlignment.Left };
        SettingsUi.WithToolTip(_secretBox, "Integraatiotunnuksen client secret. Uusi arvo korvaa tallennetun.");
        Root.Children.Add(_secretBox);
        Root.Children.Add(SettingsUi.Label("Redirect URI"));
        _redirectBox = new TextBox { Text = _originalRedirect, Width = 340, HorizontalAlignment = HorizontalAlignment.Left }
            .WithToolTip("Integraatiotunnukselle Procountorissa rekisteröity paluuosoite.");
        Root.Children.Add(_redirectBox);
        _removeIntegrationButton = new Button
        {
            Content = "Poista integraatiotunnus",
            IsEnabled = _originalClientId.Length > 0 || _hasSecret,
        }.WithToolTip("Poistaa oman integraatiotunnuksen. Ohjelma kirjautuu sen jälkeen valtenor.ai:n kautta. Tallentuu Tallenna-painikkeella.");
        Root.Children.Add(_removeIntegrationButton);
        Root.Children.Add(_info);

        _removeIntegrationButton.Click += (_, _) =>
        {
            _removeIntegration = true;
            _clientIdBox.Text = _redirectBox.Text = _secretBox.Password = string.Empty;
            _removeIntegrationButton.IsEnabled = false;
            _secretStatus.Text = "Integraatiotunnus poistetaan, kun tallennat.";
        };
    }

    public override string Key => PageKey;

    public override string Title => "Lisäasetukset";

    public override bool ChangesProcountor =>
        DefaultAccount != _originalDefaultAccount || IntegrationChanged;

    public override string? Validate()
    {
        var account = DefaultAccount;
        if (account.Length > 0 && !account.All(char.IsAsciiDigit))
        {
            return "Oletuskulutilin pitää olla Procountorin tilinumero, esim. 4000.";
        }
        return null;
    }

    public override void Save()
    {
        if (DefaultAccount != _originalDefaultAccount)
        {
            AppSettings.SetProcountorDefaultAccount(NullIfEmpty(DefaultAccount));
        }
        if (ClaudeModel != _originalClaudeModel)
        {
            AppSettings.SetClaudeModel(NullIfEmpty(ClaudeModel));
        }
        if (ClientId != _originalClientId || _removeIntegration)
        {
            AppSettings.SetProcountorClientId(NullIfEmpty(ClientId));
        }
        if (Secret.Length > 0 || _removeIntegration)
        {
            AppSettings.SetProcountorClientSecret(NullIfEmpty(Secret));
        }
        if (Redirect != _originalRedirect || _removeIntegration)
        {
            AppSettings.SetProcountorRedirectUri(NullIfEmpty(Redirect));
        }
    }

    public override void ShowError(string message) => SettingsUi.Show(_info, InfoBarSeverity.Error, message);

    private string DefaultAccount => _defaultAccountBox.Text.Trim();
    private string ClaudeModel => _claudeModelBox.Text.Trim();
    private string ClientId => _clientIdBox.Text.Trim();
    private string Secret => _secretBox.Password.Trim();
    private string Redirect => _redirectBox.Text.Trim();

    private bool IntegrationChanged =>
        _removeIntegration || ClientId != _originalClientId || Secret.Length > 0 || Redirect != _originalRedirect;

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    /// <summary>Lukee asetuksen tekstinä; puuttuva tai lukukelvoton arvo on tyhjä.</summary>
    private static string Safe(Func<string?> read)
    {
        try
        {
            return read()?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Lisäasetukset] Asetusta ei voitu lukea: " + ex.GetType().Name);
            return string.Empty;
        }
    }
}
