using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.UI.Services;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Tekoäly: kuitintunnistuksen palvelu ja omat Claude- ja Moonshot-avaimet. Avaimet
/// tallentuvat Tallenna-painikkeella; testi ei tallenna mitään.
/// </summary>
internal sealed class AiPage : SettingsPage
{
    public const string PageKey = "tekoaly";

    private const string Claude = "Claude";
    private const string Moonshot = "Moonshot";

    private readonly TextBlock _statusText = SettingsUi.Body(string.Empty);
    private readonly InfoBar _warningBar = SettingsUi.InfoBar();
    private readonly ComboBox _providerCombo;
    private readonly KeyRow _claude;
    private readonly KeyRow _moonshot;
    private readonly CheckBox _fallbackCheck;
    private readonly InfoBar _info = SettingsUi.InfoBar();

    private readonly string? _originalProvider;
    private readonly bool _originalFallback;

    public AiPage(SettingsContext context) : base(context)
    {
        Root.Children.Add(SettingsUi.PageTitle("Tekoäly"));
        Root.Children.Add(SettingsUi.Body(
            "Tekoäly lukee kuitin PDF:stä päivämäärän, myyjän, rivit ja ALV:n. Jos tilauksesi ei sisällä "
            + "tekoälytunnistusta, tarvitset oman Claude- tai Moonshot-avaimen."));
        Root.Children.Add(_statusText);

        _warningBar.IsClosable = false;
        _warningBar.ActionButton = SettingsUi.WithToolTip(new Button { Content = "Näytä tietosuojailmoitus" },
            "Näyttää, mitä tietoja koneelta lähtee ja minne. Voit hyväksyä ilmoituksen siellä.");
        _warningBar.ActionButton.Click += (_, _) => Context.Navigate?.Invoke(AboutPage.PageKey);
        Root.Children.Add(_warningBar);

        Root.Children.Add(SettingsUi.SectionHeader("Oma tekoälyavain"));
        Root.Children.Add(SettingsUi.Label("Käytettävä palvelu"));
        _providerCombo = new ComboBox { Width = 260, PlaceholderText = "Valitse palvelu" }
            .WithToolTip("Palvelu, jolle kuitti lähetetään tunnistettavaksi omalla avaimellasi.");
        _providerCombo.Items.Add(new ComboBoxItem { Content = "Claude (Anthropic)", Tag = Claude });
        _providerCombo.Items.Add(new ComboBoxItem { Content = "Moonshot", Tag = Moonshot });
        _originalProvider = Safe(AppSettings.GetReceiptExtractorProvider, null);
        foreach (ComboBoxItem item in _providerCombo.Items)
        {
            if (string.Equals(item.Tag as string, _originalProvider, StringComparison.OrdinalIgnoreCase))
            {
                _providerCombo.SelectedItem = item;
            }
        }
        Root.Children.Add(_providerCombo);

        _claude = new KeyRow(this, "Claude-avain", "sk-ant-…",
            "Anthropicin Claude-avain (alkaa sk-ant-). Kuitti lähetetään Anthropicille (Yhdysvallat).",
            "Luo avain Anthropicin konsolissa", "https://console.anthropic.com/settings/keys",
            Safe(AppSettings.HasClaudeApiKey, false),
            () => AppSettings.GetClaudeApiKey(),
            AiKeyTester.TestClaudeAsync);
        _moonshot = new KeyRow(this, "Moonshot-avain", "sk-…",
            "Moonshotin avain. Kuitti lähetetään Moonshotille (palvelin Kiinassa).",
            "Luo avain Moonshotin konsolissa", "https://platform.moonshot.ai/console/api-keys",
            Safe(AppSettings.HasMoonshotApiKey, false),
            () => AppSettings.GetMoonshotApiKey(),
            AiKeyTester.TestMoonshotAsync);
        Root.Children.Add(_info);

        _originalFallback = Safe(AppSettings.GetAllowAiFallback, false);
        _fallbackCheck = new CheckBox
        {
            Content = "Salli varapalvelu: jos valittu palvelu ei vastaa, kuitti lähetetään toiseen palveluun",
            IsChecked = _originalFallback,
            Margin = new Thickness(0, 8, 0, 0),
        }.WithToolTip("Koskee Ilmaista versiota, kun oma avain on tallennettu: jos valtenor.ai ei vastaa, kuitti luetaan omalla avaimellasi. Ilman lupaa kuittia ei lähetetä toiseen palveluun.");
        Root.Children.Add(_fallbackCheck);

        Context.ServicesChanged += (_, _) => Refresh();
        Refresh();
    }

    public override string Key => PageKey;

    public override string Title => "Tekoäly";

    public override void Save()
    {
        var provider = (_providerCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // Only what the user changed is written, so opening and saving the dialog keeps the stored
        // values as they were.
        if (provider is not null && !string.Equals(provider, _originalProvider, StringComparison.Ordinal))
        {
            AppSettings.SetReceiptExtractorProvider(provider);
        }
        _claude.Save(AppSettings.SetClaudeApiKey);
        _moonshot.Save(AppSettings.SetMoonshotApiKey);
        if ((_fallbackCheck.IsChecked == true) != _originalFallback)
        {
            AppSettings.SetAllowAiFallback(_fallbackCheck.IsChecked == true);
        }
    }

    public override void ShowError(string message) => SettingsUi.Show(_info, InfoBarSeverity.Error, message);

    private void Refresh()
    {
        _statusText.Text = Services.LicenseStatus.UsesGartaRoExtraction
            ? "Tilaukseesi sisältyy tekoälytunnistus valtenor.ai:n kautta. Omaa avainta ei tarvita."
            : Services.IsAiExtractionAvailable
                ? "Tekoälytunnistus on käytössä omalla avaimellasi."
                : "Tekoälytunnistus ei ole käytössä: kuitit täytetään käsin.";

        // The warning names what keeps recognition off, for example a missing key or a declined
        // privacy notice; the notice button is offered only for the latter.
        if (Services.ExtractorWarning is { Length: > 0 } warning)
        {
            SettingsUi.Show(_warningBar, InfoBarSeverity.Warning, warning);
            _warningBar.ActionButton.Visibility = AppServices.IsPrivacyAccepted ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            SettingsUi.Hide(_warningBar);
        }
    }

    private static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            AppLog.Error("[Settings.Tekoäly] Asetusta ei voitu lukea: " + ex.GetType().Name);
            return fallback;
        }
    }

    /// <summary>Yhden palvelun avain: tila, uusi avain, testi ja poisto.</summary>
    private sealed class KeyRow
    {
        private readonly AiPage _page;
        private readonly string _name;
        private readonly bool _saved;
        private readonly Func<string?> _readSaved;
        private readonly Func<HttpClient, string, CancellationToken, Task<(bool Ok, string Message)>> _test;
        private readonly TextBlock _status;
        private readonly PasswordBox _box;
        private readonly Button _testButton;
        private readonly Button _removeButton;
        private readonly ProgressRing _progress = SettingsUi.Progress();
        private bool _remove;

        public KeyRow(AiPage page, string name, string placeholder, string toolTip, string linkText, string url,
            bool saved, Func<string?> readSaved,
            Func<HttpClient, string, CancellationToken, Task<(bool Ok, string Message)>> test)
        {
            _page = page;
            _name = name;
            _saved = saved;
            _readSaved = readSaved;
            _test = test;
            _status = SettingsUi.Body(SettingsUi.KeyStatus(saved));
            _box = new PasswordBox { Width = 340, PlaceholderText = placeholder, HorizontalAlignment = HorizontalAlignment.Left };
            SettingsUi.WithToolTip(_box, toolTip + " Tallentuu Tallenna-painikkeella.");
            _testButton = new Button { Content = "Testaa avain" }
                .WithToolTip("Kysyy palvelulta, kelpaako avain. Testi ei tallenna avainta eikä lähetä kuittia.");
            _removeButton = new Button { Content = "Poista avain", IsEnabled = saved }
                .WithToolTip("Poistaa tallennetun avaimen tältä koneelta. Tallentuu Tallenna-painikkeella.");

            page.Root.Children.Add(SettingsUi.Label(name));
            page.Root.Children.Add(_status);
            page.Root.Children.Add(_box);
            page.Root.Children.Add(SettingsUi.Row(_testButton, _removeButton, _progress));
            page.Root.Children.Add(SettingsUi.WithToolTip(SettingsUi.Link(linkText, url), "Avaa palvelun sivun selaimeen."));

            _testButton.Click += async (_, _) => await TestAsync();
            _removeButton.Click += (_, _) =>
            {
                _remove = true;
                _box.Password = string.Empty;
                _removeButton.IsEnabled = false;
                _status.Text = "Avain poistetaan, kun tallennat.";
            };
            // Typing a new key undoes a pending removal; the new key replaces the old one on save.
            _box.PasswordChanged += (_, _) =>
            {
                if (_remove && _box.Password.Length > 0)
                {
                    _remove = false;
                    _removeButton.IsEnabled = _saved;
                    _status.Text = SettingsUi.KeyStatus(_saved);
                }
            };
        }

        public void Save(Action<string?> write)
        {
            var typed = _box.Password.Trim();
            if (typed.Length > 0)
            {
                write(typed);
            }
            else if (_remove)
            {
                write(null);
            }
        }

        private async Task TestAsync()
        {
            SettingsUi.Hide(_page._info);
            // An empty box tests the saved key, so a stored key can be checked without typing it
            // again.
            var key = _box.Password.Trim();
            if (key.Length == 0 && _saved && !_remove)
            {
                key = _readSaved() ?? string.Empty;
            }
            if (key.Length == 0)
            {
                SettingsUi.Show(_page._info, InfoBarSeverity.Warning, "Kirjoita avain kenttään ja testaa sitten.", _name);
                return;
            }

            _testButton.IsEnabled = false;
            SettingsUi.SetBusy(_progress, true);
            try
            {
                var (ok, message) = await _test(_page.Services.Http, key, CancellationToken.None);
                SettingsUi.Show(_page._info, ok ? InfoBarSeverity.Success : InfoBarSeverity.Error, message, _name);
            }
            catch (Exception ex)
            {
                AppLog.Error("[Settings.Tekoäly] Avaimen testi: " + ex.GetType().Name);
                SettingsUi.Show(_page._info, InfoBarSeverity.Error, "Avainta ei voitu testata: " + ex.Message, _name);
            }
            finally
            {
                SettingsUi.SetBusy(_progress, false);
                _testButton.IsEnabled = true;
            }
        }
    }
}
