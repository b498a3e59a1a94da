/*
 * Lets the user send settings to another machine or receive them from one, and also hosts the
 * company settings section at the top. The constructor builds both halves of the page and wires
 * their events. On the sending side, RefreshSendOptions decides which checkboxes are offered.
 * CreateTransferAsync then checks the password, builds and seals a bundle, stores it through
 * TransferClient, and records it as pending so RefreshPending and CancelAsync can list or withdraw
 * it. On the receiving side, FetchAsync redeems and opens a code, ShowPreview parks the bundle in
 * _received, and ApplyAsync writes it, reconnects services and reloads the settings. Both busy
 * setters write the shared _busy flag and disable both main buttons, so only one create, fetch or
 * apply can run at a time.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Transfer;
using WeldeNor.Procountor;
using WeldeNor.UI.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace WeldeNor.UI.Settings;

// Moves the settings from one computer to another: the sending computer seals the chosen sections with a new one-time code
// and a password of the sender's choosing; the receiving computer fetches them, shows exactly which sections will be taken
// into use, and only then writes them, backing up its own settings first.
internal sealed class MaintenancePage : SettingsPage
{
    /// <summary>
    /// Serves as this page's Key and as the address for notices: the constructor shows only a
    /// notice whose PageKey equals this value, and ApplyAsync sends its result under the same key.
    /// </summary>
    public const string PageKey = "yllapito";

    // Sending.
    private readonly InfoBar _noticeBar;
    /// <summary>
    /// The license, Procountor and AI checkboxes start without text; RefreshSendOptions fills in
    /// their labels and hides any whose data does not exist on this machine.
    /// </summary>
    private readonly CompanySettingsSection _companySettings;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _sendLicense;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _sendProcountor;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _sendAi;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _sendRules;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _sendPersonal;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _colleague;
    private readonly Microsoft.UI.Xaml.Controls.CheckBox _swapDevice;
    private readonly TextBlock _colleagueNote;
    private readonly PasswordBox _password;
    private readonly PasswordBox _passwordAgain;
    private readonly TextBlock _passwordHint;
    private readonly Button _createButton;
    private readonly ProgressRing _createProgress;
    private readonly TextBlock _createText;
    private readonly InfoBar _sendInfo;
    private readonly TextBox _codeBox;
    private readonly TextBlock _expiryText;
    private readonly StackPanel _resultPanel;
    private readonly Button _emailButton;
    private readonly StackPanel _pendingList;
    private readonly StackPanel _pendingPanel;

    // Receiving.
    private readonly TextBox _receiveCodeBox;
    private readonly PasswordBox _receivePassword;
    private readonly Button _fetchButton;
    private readonly ProgressRing _fetchProgress;
    private readonly TextBlock _fetchText;
    private readonly InfoBar _receiveInfo;
    private readonly StackPanel _previewLines;
    private readonly TextBlock _previewHeader;
    private readonly TextBlock _previewSource;
    private readonly TextBlock _previewSwap;
    private readonly Button _applyButton;
    private readonly Button _discardButton;
    private readonly StackPanel _previewPanel;

    // One code is shown at a time; creating another replaces it, and the old one stays listed as pending.
    private string? _code;
    /// <summary>
    /// Lookup value of the code on screen; CancelAsync compares it with the cancelled transfer to
    /// decide whether the result panel must be cleared.
    /// </summary>
    private string? _codeLookup;
    private DateTimeOffset _expiresAt;
    /// <summary>
    /// Mode of the code on screen, so the email and the copied message describe the same kind of
    /// transfer that was sealed.
    /// </summary>
    private TransferMode _codeMode;
    /// <summary>
    /// Bundle fetched and opened but not yet written; it is non-null only between a successful
    /// preview and Apply or Discard.
    /// </summary>
    private SettingsBundle? _received;
    /// <summary>
    /// True while a create, fetch or apply is in progress; ServicesChanged and the company settings
    /// section read it so they do not refresh the page in the middle of an operation.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Builds every control first, then adds them to Root in on-screen order, and wires events
    /// last. The initial RefreshSendOptions and RefreshPending calls then see fully built controls.
    /// </summary>
    public MaintenancePage(SettingsContext context) : base(context)
    {
        _noticeBar = SettingsUi.InfoBar();
        // All the send options default to checked, but Checked() also requires visibility, so an
        // option that RefreshSendOptions hides is never included even though it stays ticked.
        _sendLicense = new Microsoft.UI.Xaml.Controls.CheckBox { IsChecked = true };
        _sendProcountor = new Microsoft.UI.Xaml.Controls.CheckBox { IsChecked = true };
        _sendAi = new Microsoft.UI.Xaml.Controls.CheckBox { IsChecked = true };
        _sendRules = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "Tiliöintiasetukset: kulutyypit, maksutavat ja vastatilit, tallennustapa", IsChecked = true };
        _sendPersonal = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "Omat tiedot: kululaskujen saaja, IBAN ja tunnetut kortit", IsChecked = true };
        _colleague = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "Siirto on työkaverille: omat tiedot jätetään pois" };
        _swapDevice = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "Vaihdan konetta: poista tämä kone lisenssin käytöstä, kun uusi kone on otettu käyttöön" };
        _colleagueNote = SettingsUi.Hint("Työkaveri voi tallentaa tositteita yrityksen Procountoriin tällä yhteydellä. Kululaskujen saaja, IBAN, tunnetut kortit ja oma integraatiotunnus eivät siirry.");
        _password = new PasswordBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        _passwordAgain = new PasswordBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        _passwordHint = SettingsUi.Hint(string.Empty);
        _createProgress = SettingsUi.Progress();
        _createText = SettingsUi.Hint(string.Empty);
        _sendInfo = SettingsUi.InfoBar();
        _codeBox = new TextBox { IsReadOnly = true, Width = 400, HorizontalAlignment = HorizontalAlignment.Left, FontFamily = new FontFamily("Consolas"), FontSize = 16 };
        _expiryText = SettingsUi.Body(string.Empty);
        _pendingList = SettingsUi.Stack(4);
        _receiveCodeBox = new TextBox
        {
            PlaceholderText = "P2S-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Width = 400,
            MaxHeight = 96,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _receivePassword = new PasswordBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        _fetchProgress = SettingsUi.Progress();
        _fetchText = SettingsUi.Hint(string.Empty);
        _receiveInfo = SettingsUi.InfoBar();
        _previewLines = SettingsUi.Stack(2);
        _previewHeader = SettingsUi.Label(string.Empty);
        _previewSource = SettingsUi.Hint(string.Empty);
        _previewSwap = SettingsUi.Body(string.Empty);

        Root.Children.Add(SettingsUi.PageTitle("Ylläpito"));
        Root.Children.Add(_noticeBar);

        // The section gets a delegate rather than a copy of _busy, so it sees the current value
        // each time it asks.
        _companySettings = new CompanySettingsSection(context, () => _busy);
        Root.Children.Add(_companySettings.Root);

        // --- Sending -------------------------------------------------------------------------------------------------
        Root.Children.Add(SettingsUi.SectionHeader("Siirrä asetukset toiselle koneelle"));
        Root.Children.Add(SettingsUi.Body("Ota WeldeNor käyttöön toisella koneellasi samoilla asetuksilla. Ohjelma salaa asetukset valitsemallasi salasanalla ja antaa siirtokoodin, jonka lähetät sähköpostilla toiselle koneelle. Toisella koneella valitse Asetukset → Ylläpito → Aktivoi toiselta koneelta."));
        Root.Children.Add(SettingsUi.Label("Mukaan"));
        Root.Children.Add(SettingsUi.Stack(0, _sendLicense, _sendProcountor, _sendAi, _sendRules, _sendPersonal));
        Root.Children.Add(SettingsUi.Stack(0, _colleague, _colleagueNote, _swapDevice));
        // Hidden until the colleague option is ticked; RefreshSendOptions toggles it together with
        // the personal-data checkbox.
        _colleagueNote.Visibility = Visibility.Collapsed;
        _colleagueNote.Margin = new Thickness(28, 0, 0, 4);
        SettingsUi.WithToolTip(_password, "Valitse salasana, jonka muistat toisella koneella. Vähintään 8 merkkiä.");
        SettingsUi.WithToolTip(_passwordAgain, "Sama salasana uudelleen.");
        Root.Children.Add(SettingsUi.Label("Salasana"));
        Root.Children.Add(_password);
        Root.Children.Add(SettingsUi.Label("Salasana uudelleen"));
        Root.Children.Add(_passwordAgain);
        Root.Children.Add(_passwordHint);
        _createButton = SettingsUi.WithToolTip(new Button { Content = "Luo siirtokoodi", Style = SettingsUi.AccentButtonStyle },
            "Salaa valitut asetukset ja tallentaa ne transfer.example:iin enintään 7 vuorokaudeksi. transfer.example ei pysty avaamaan niitä.");
        Root.Children.Add(SettingsUi.Row(_createButton, _createProgress, _createText));
        Root.Children.Add(_sendInfo);

        _emailButton = SettingsUi.WithToolTip(new Button { Content = "Luo sähköposti", Style = SettingsUi.AccentButtonStyle },
            "Avaa koneen sähköpostiohjelman viestillä, jossa on siirtokoodi ja ohjeet. Salasanaa ei ole viestissä.");
        var copyCode = SettingsUi.WithToolTip(new Button { Content = "Kopioi koodi" },
            "Kopioi siirtokoodin leikepöydälle.");
        var copyMessage = SettingsUi.WithToolTip(new Button { Content = "Kopioi viesti" },
            "Kopioi koko viestin leikepöydälle, esimerkiksi verkkopostiin liitettäväksi.");
        // Stays collapsed until a code has been created; CancelAsync collapses it again when the
        // code it shows is cancelled.
        _resultPanel = SettingsUi.Stack(6, SettingsUi.Label("Siirtokoodi"), _codeBox, _expiryText,
            SettingsUi.Row(_emailButton, copyCode, copyMessage));
        _resultPanel.Visibility = Visibility.Collapsed;
        Root.Children.Add(_resultPanel);

        // Only shown when the pending store has at least one entry; RefreshPending rebuilds its
        // rows each time.
        _pendingPanel = SettingsUi.Stack(4, SettingsUi.Label("Noutamattomat siirrot"), _pendingList);
        _pendingPanel.Visibility = Visibility.Collapsed;
        Root.Children.Add(_pendingPanel);

        // --- Receiving -----------------------------------------------------------------------------------------------
        Root.Children.Add(SettingsUi.SectionHeader("Aktivoi toiselta koneelta"));
        Root.Children.Add(SettingsUi.Body("Liitä siirtokoodi tai koko sähköpostiviesti ja kirjoita salasana, joka valittiin siirtoa tehdessä. Ohjelma hakee asetukset transfer.example:sta, ja siirto poistetaan sieltä samalla. Näet ennen käyttöönottoa, mitä asetuksia otetaan käyttöön."));
        SettingsUi.WithToolTip(_receiveCodeBox, "Siirtokoodi muodossa P2S-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX. Voit liittää myös koko viestin.");
        SettingsUi.WithToolTip(_receivePassword, "Salasana, joka valittiin siirtoa tehdessä.");
        Root.Children.Add(SettingsUi.Label("Siirtokoodi"));
        Root.Children.Add(_receiveCodeBox);
        Root.Children.Add(SettingsUi.Label("Salasana"));
        Root.Children.Add(_receivePassword);
        _fetchButton = SettingsUi.WithToolTip(new Button { Content = "Hae asetukset" },
            "Hakee asetukset transfer.example:sta ja näyttää ne. Mitään ei oteta käyttöön ennen kuin valitset Ota käyttöön.");
        Root.Children.Add(SettingsUi.Row(_fetchButton, _fetchProgress, _fetchText));
        Root.Children.Add(_receiveInfo);

        _applyButton = SettingsUi.WithToolTip(new Button { Content = "Ota käyttöön", Style = SettingsUi.AccentButtonStyle },
            "Ottaa asetukset käyttöön tällä koneella. Nykyisistä asetuksista tehdään ensin varmuuskopio.");
        _discardButton = SettingsUi.WithToolTip(new Button { Content = "Hylkää" },
            "Hylkää haetut asetukset. Siirto on jo poistettu transfer.example:sta, joten se pitää tehdä uudelleen.");
        // The apply and discard buttons live only inside this panel, so while it is collapsed no
        // fetched bundle can be applied.
        _previewPanel = SettingsUi.Stack(6, _previewHeader, _previewLines, _previewSource, _previewSwap,
            SettingsUi.Body("Ota asetukset käyttöön vain, jos loit koodin itse tai sait sen tuntemaltasi työkaverilta. Tämän koneen nykyiset asetukset korvataan, ja niistä tehdään varmuuskopio. Siirto on jo poistettu transfer.example:sta, joten Hylkää-valinnan jälkeen se pitää tehdä uudelleen."),
            SettingsUi.Row(_applyButton, _discardButton));
        _previewPanel.Visibility = Visibility.Collapsed;
        Root.Children.Add(_previewPanel);

        // --- Events --------------------------------------------------------------------------------------------------
        _colleague.Checked += (_, _) => RefreshSendOptions();
        _colleague.Unchecked += (_, _) => RefreshSendOptions();
        _createButton.Click += async (_, _) => await CreateTransferAsync();
        _emailButton.Click += async (_, _) => await OpenEmailAsync();
        copyCode.Click += (_, _) => Copy(_code, "Siirtokoodi kopioitu leikepöydälle.");
        // Passes null when no code exists yet, and Copy returns without doing anything on null, so
        // the button is harmless before a code is created.
        copyMessage.Click += (_, _) => Copy(_code is null ? null : "WeldeNor: siirtokoodi toiselle koneelle"
            + Environment.NewLine + Environment.NewLine
            + TransferEmail.Body(_code, _expiresAt, _codeMode, timeZone: null), "Viesti kopioitu leikepöydälle.");
        _fetchButton.Click += async (_, _) => await FetchAsync();
        _applyButton.Click += async (_, _) => await ApplyAsync();
        _discardButton.Click += (_, _) => Discard();
        // Service changes made elsewhere refresh the option labels and the company section, but
        // not while _busy, so the controls an operation depends on are not rewritten mid-run.
        context.ServicesChanged += (_, _) => { if (!_busy) { RefreshSendOptions(); _companySettings.Refresh(); } };

        RefreshSendOptions();
        RefreshPending();
        // A notice addressed to this page is shown once; clearing Context.Notice first keeps a
        // later construction of the page from showing it again.
        if (context.Notice is { PageKey: PageKey } notice)
        {
            context.Notice = null;
            SettingsUi.Show(_noticeBar, notice.Severity, notice.Message, notice.Title);
        }
    }

    public override string Key => PageKey;

    public override string Title => "Ylläpito";

    /// <summary>
    /// Each time the page is shown again, the option labels, the pending list and the company
    /// section are re-read, since settings may have changed on other pages.
    /// </summary>
    public override void OnShown()
    {
        RefreshSendOptions();
        RefreshPending();
        _companySettings.Refresh();
    }

    /// <summary>
    /// Consumes Context.PendingTransferCode exactly once: null means nothing was handed over, and a
    /// blank value only moves focus to the code box.
    /// </summary>
    public override void OnRequested()
    {
        var pending = Context.PendingTransferCode;
        if (pending is null)
        {
            return;
        }

        Context.PendingTransferCode = null;
        if (string.IsNullOrWhiteSpace(pending))
        {
            FocusLater(_receiveCodeBox);
            return;
        }

        // If a valid code can be found inside the handed-over text, only its canonical form is
        // kept; otherwise the trimmed text is left for the user to correct, and FetchAsync
        // validates it again.
        _receiveCodeBox.Text = TransferCode.TryFind(pending, out var canonical) ? canonical : pending.Trim();
        SettingsUi.Show(_receiveInfo, InfoBarSeverity.Informational,
            "Siirtokoodi siirrettiin tähän. Kirjoita salasana ja valitse Hae asetukset.", "Aktivoi toiselta koneelta");
        FocusLater(_receivePassword);
    }

    // --- Sending -----------------------------------------------------------------------------------------------------

    private void RefreshSendOptions()
    {
        var status = Services.LicenseStatus;
        var key = SafeRead(AppSettings.GetLicenseKey);
        var companyName = Services.CompanyName ?? SafeRead(AppSettings.GetProcountorCompanyName);
        var forColleague = _colleague.IsChecked == true;

        // The license option is offered only when a key can be read; its label comes from
        // LicenseText.
        SetOption(_sendLicense, key is not null, key is null ? string.Empty : "Lisenssi: " + LicenseText(status, key));
        SetOption(_sendProcountor, Safe(AppSettings.HasProcountorApiKey),
            "Procountor-yhteys" + (string.IsNullOrWhiteSpace(companyName) ? string.Empty : ": " + companyName));

        var keys = new List<string>();
        // Each stored AI key adds its provider name to the label. With two keys the label reads
        // "Tekoälyavain (A ja B)"; with none the option is hidden.
        if (Safe(AppSettings.HasClaudeApiKey)) keys.Add("Claude");
        if (Safe(AppSettings.HasMoonshotApiKey)) keys.Add("Moonshot");
        SetOption(_sendAi, keys.Count > 0, "Tekoälyavain (" + string.Join(" ja ", keys) + ")");

        _sendPersonal.Visibility = forColleague ? Visibility.Collapsed : Visibility.Visible;
        _colleagueNote.Visibility = forColleague ? Visibility.Visible : Visibility.Collapsed;

        // A device swap is offered only for a paid, active license that is not a developer
        // override, and never in colleague mode.
        var swap = key is not null && status.IsPaidActive && !status.IsDevOverride;
        _swapDevice.Visibility = swap && !forColleague ? Visibility.Visible : Visibility.Collapsed;
        // Unticks the swap option whenever it is hidden, so a tick left over from an earlier state
        // cannot carry into a later transfer.
        if (forColleague || !swap)
        {
            _swapDevice.IsChecked = false;
        }

        _passwordHint.Text = forColleague
            ? "Salasanaa ei lähetetä minnekään, eikä se ole sähköpostissa. Kerro se työkaverille muuta kautta kuin sähköpostilla, esimerkiksi puhelimessa."
            : "Salasanaa ei lähetetä minnekään, eikä se ole sähköpostissa. Tarvitset sen toisella koneella.";
    }

    /// <summary>
    /// Changes only visibility and label and leaves IsChecked alone, so the user's choice survives
    /// a refresh that hides and later re-shows the option.
    /// </summary>
    private static void SetOption(Microsoft.UI.Xaml.Controls.CheckBox box, bool available, string text)
    {
        box.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        box.Content = text;
    }

    /// <summary>
    /// Builds the text that follows the "Lisenssi: " label. A known license gives its display name
    /// plus an en dash and the company. For the Business tier, a leading "Lisenssi: " is removed
    /// from the display name so the label does not repeat it. Without license details, only a
    /// masked form of the key is shown.
    /// </summary>
    private static string LicenseText(LicenseStatus status, string key)
    {
        if (status.HasKey && status.State != LicenseState.None)
        {
            var description = status.Tier == LicenseTier.Business
                ? status.DisplayName.Replace("Lisenssi: ", string.Empty, StringComparison.Ordinal)
                : status.DisplayName;
            return string.IsNullOrWhiteSpace(status.Company) ? description : description + " – " + status.Company;
        }

        return LicenseKey.Mask(key);
    }

    /// <summary>
    /// Checks run in order (privacy consent, password length, matching passwords), and each failure
    /// returns before any work is done. Only then does the method build, seal and upload the
    /// bundle, and on success record the code as current and pending.
    /// </summary>
    private async Task CreateTransferAsync()
    {
        SettingsUi.Hide(_sendInfo);
        if (!AppServices.IsPrivacyAccepted)
        {
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Warning,
                "Hyväksy ensin tietosuojailmoitus kohdassa Tietoja. Siirto käyttää transfer.example-palvelua.");
            return;
        }

        // The password goes only into TransferCrypto; it is never stored or logged.
        if (!TransferCrypto.IsAcceptablePassword(_password.Password))
        {
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Warning,
                "Salasanassa pitää olla vähintään 8 merkkiä.");
            return;
        }

        // Both entries are normalized before an ordinal comparison, so two spellings that
        // normalize to the same password count as equal.
        if (!string.Equals(TransferCrypto.NormalizePassword(_password.Password),
                TransferCrypto.NormalizePassword(_passwordAgain.Password), StringComparison.Ordinal))
        {
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Warning, "Salasanat eivät ole samat. Kirjoita sama salasana molempiin kenttiin.");
            return;
        }

        // Colleague mode drops personal data regardless of its checkbox, and also drops the device
        // swap below.
        var mode = _colleague.IsChecked == true ? TransferMode.Colleague : TransferMode.OwnDevice;
        var contents = new TransferContents(
            license: Checked(_sendLicense),
            procountor: Checked(_sendProcountor),
            ai: Checked(_sendAi),
            rules: Checked(_sendRules),
            personal: mode == TransferMode.OwnDevice && Checked(_sendPersonal));
        // The swap key is read only for a ticked, visible swap option in own-device mode; null
        // tells CreateAsync that no swap is requested.
        var swapKey = Checked(_swapDevice) && mode == TransferMode.OwnDevice ? SafeRead(AppSettings.GetLicenseKey) : null;
        var password = _password.Password;

        // From here, every return in the try block still passes through finally, which clears the
        // busy state.
        SetSendBusy(true, "Salataan asetuksia…");
        string code;
        try
        {
            // If the Procountor base URL is misconfigured, SafeEnvironment yields null instead of
            // aborting the transfer.
            var inputs = SettingsTransfer.ReadCurrent(SafeEnvironment());
            var bundle = SettingsBundle.Build(inputs, mode, contents, DateTimeOffset.UtcNow);
            // Every section can end up empty, for example when all visible options are unticked,
            // and no code is generated in that case.
            if (bundle.IsEmpty)
            {
                SettingsUi.Show(_sendInfo, InfoBarSeverity.Warning, "Siirrettävää ei ole. Valitse ainakin yksi kohta.");
                return;
            }

            // A fresh code is generated for each transfer; keys derived from it and the password
            // both seal the bundle and authenticate it to the service.
            code = TransferCode.Generate();
            // Key derivation (600 000 rounds) runs off the UI thread: several seconds there would freeze the window.
            using var keys = await Task.Run(() => TransferCrypto.DeriveKeys(code, password));
            var envelope = TransferCrypto.Seal(bundle.ToJsonBytes(), keys);
            _createText.Text = "Tallennetaan transfer.example:iin…";

            // The envelope is already sealed here, so TransferClient only ever receives the
            // encrypted bytes and the derived keys.
            var result = await new TransferClient().CreateAsync(keys, envelope, swapKey);
            if (!result.IsSuccess)
            {
                SettingsUi.Show(_sendInfo, InfoBarSeverity.Error, result.Message, "Siirtokoodia ei luotu");
                return;
            }

            // The screen state changes only after the service accepts the transfer; on failure the
            // previous code, if any, stays shown.
            _code = code;
            _codeLookup = keys.Lookup;
            _expiresAt = result.ExpiresAt!.Value;
            _codeMode = mode;
            // Records the cancel token under the lookup so the transfer can be withdrawn later
            // from the pending list, even after a restart.
            PendingTransferStore.Default.Add(new PendingTransfer(keys.Lookup, result.CancelToken, DateTimeOffset.UtcNow, _expiresAt, mode, result.DeviceSwap));

            // Both password fields are cleared once the code exists, so they are not kept on
            // screen longer than needed.
            _password.Password = string.Empty;
            _passwordAgain.Password = string.Empty;
            _codeBox.Text = code;
            _expiryText.Text = "Voimassa " + TransferEmail.FormatExpiry(_expiresAt) + " asti ja toimii kerran. Lähetä koodi sähköpostilla toiselle koneelle; salasanaa ei ole viestissä."
                + (result.DeviceSwap ? " Tämä kone poistuu lisenssin käytöstä, kun uusi kone on otettu käyttöön." : string.Empty);
            _resultPanel.Visibility = Visibility.Visible;
            RefreshPending();
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Success, "Valitse Luo sähköposti, tai kopioi koodi tai koko viesti.", "Siirtokoodi luotu");
            BringIntoViewLater(_resultPanel);
        }
        catch (Exception exception)
        {
            AppLog.Error("[Settings.Ylläpito] Siirtokoodin luonti: " + exception.GetType().Name + ": " + exception.Message);
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Error, "Siirtokoodin luonti epäonnistui: " + exception.Message, "Siirtokoodia ei luotu");
            return;
        }
        finally
        {
            SetSendBusy(false, string.Empty);
            // The result panel may also be visible from an earlier code when this attempt failed;
            // focus then still goes to the email button.
            if (_resultPanel.Visibility == Visibility.Visible)
            {
                FocusLater(_emailButton);
            }
        }
    }

    // A launch failure leaves the code on screen for copying.
    private async Task OpenEmailAsync()
    {
        if (_code is null)
        {
            return;
        }

        var launched = false;
        try
        {
            // LaunchUriAsync returning false and throwing are handled the same way below: the user
            // gets the copy-message hint.
            launched = await Launcher.LaunchUriAsync(TransferEmail.MailtoUri(_code, _expiresAt, _codeMode));
        }
        catch (Exception exception)
        {
            AppLog.Error("[Settings.Ylläpito] Sähköpostin avaus: " + exception.GetType().Name);
        }

        if (!launched)
        {
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Warning,
                "Sähköpostiohjelmaa ei voitu avata. Valitse Kopioi viesti ja liitä viesti sähköpostiin itse.", "Sähköposti");
        }
    }

    /// <summary>
    /// Does nothing for a null or empty text. Flush keeps the text on the clipboard after the
    /// application closes, and any clipboard error is logged by type only and shown as a hint to
    /// copy by hand.
    /// </summary>
    private void Copy(string? text, string done)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            Clipboard.Flush();
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Success, done);
        }
        catch (Exception exception)
        {
            AppLog.Error("[Settings.Ylläpito] Leikepöytä: " + exception.GetType().Name);
            SettingsUi.Show(_sendInfo, InfoBarSeverity.Error, "Leikepöydälle kopiointi epäonnistui. Valitse koodi kentästä ja kopioi se itse.");
        }
    }

    // --- Pending transfers ---------------------------------------------------------------------------------------------

    private void RefreshPending()
    {
        var pending = PendingTransferStore.Default.Load();
        _pendingList.Children.Clear();
        foreach (var transfer in pending)
        {
            var cancel = SettingsUi.WithToolTip(new Button { Content = "Peru siirto" }, "Poistaa siirron transfer.example:sta, jolloin siirtokoodi ei enää toimi.");
            var text = SettingsUi.Body("Voimassa " + TransferEmail.FormatExpiry(transfer.ExpiresAt) + " asti"
                + (transfer.Mode == TransferMode.Colleague ? " (työkaverille)" : string.Empty)
                + (transfer.DeviceSwap ? " (koneen vaihto)" : string.Empty));
            text.VerticalAlignment = VerticalAlignment.Center;
            var row = SettingsUi.Row(text, cancel);
            cancel.Click += async (_, _) => await CancelAsync(transfer, cancel);
            _pendingList.Children.Add(row);
        }

        _pendingPanel.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The button stays disabled while the request runs. Both a confirmed cancel and an
    /// already-gone transfer remove the store entry, since in either case the code no longer works.
    /// </summary>
    private async Task CancelAsync(PendingTransfer transfer, Button button)
    {
        button.IsEnabled = false;
        SettingsUi.Hide(_sendInfo);
        var outcome = await new TransferClient().CancelAsync(transfer.Lookup, transfer.CancelToken);
        switch (outcome)
        {
            case TransferCancelOutcome.Cancelled:
                PendingTransferStore.Default.Remove(transfer.Lookup);
                SettingsUi.Show(_sendInfo, InfoBarSeverity.Informational, "Siirto peruttu. Siirtokoodi ei enää toimi.");
                break;
            case TransferCancelOutcome.AlreadyGone:
                PendingTransferStore.Default.Remove(transfer.Lookup);
                SettingsUi.Show(_sendInfo, InfoBarSeverity.Informational, "Siirto oli jo otettu käyttöön toisella koneella tai vanhentunut.");
                break;
            // Any other outcome keeps the entry and re-enables the button so the user can retry,
            // and returns before the list is rebuilt.
            default:
                SettingsUi.Show(_sendInfo, InfoBarSeverity.Error, "transfer.example:iin ei saatu yhteyttä, joten siirtoa ei peruttu. Yritä uudelleen.");
                button.IsEnabled = true;
                return;
        }

        // When the cancelled transfer is the code on screen, the code is cleared and hidden so it
        // cannot be emailed or copied after it stops working.
        if (string.Equals(transfer.Lookup, _codeLookup, StringComparison.Ordinal))
        {
            _code = null;
            _codeLookup = null;
            _resultPanel.Visibility = Visibility.Collapsed;
        }

        RefreshPending();
    }

    /// <summary>
    /// Disables the fetch button as well as the create button, so a receive cannot start while a
    /// send is running; SetReceiveBusy mirrors this for the other direction.
    /// </summary>
    private void SetSendBusy(bool busy, string text)
    {
        _busy = busy;
        _createButton.IsEnabled = !busy;
        _fetchButton.IsEnabled = !busy;
        SettingsUi.SetBusy(_createProgress, busy);
        _createText.Text = text;
    }

    // --- Receiving ---------------------------------------------------------------------------------------------------

    private async Task FetchAsync()
    {
        SettingsUi.Hide(_receiveInfo);
        HidePreview();
        if (!AppServices.IsPrivacyAccepted)
        {
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Warning,
                "Hyväksy ensin tietosuojailmoitus kohdassa Tietoja. Asetukset haetaan transfer.example-palvelusta.");
            return;
        }

        // TryFind picks the code out of a whole pasted message; the canonical code found is
        // written back into the box so the user sees what is used.
        if (!TransferCode.TryFind(_receiveCodeBox.Text, out var code))
        {
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Warning,
                string.IsNullOrWhiteSpace(_receiveCodeBox.Text)
                    ? "Liitä siirtokoodi tai koko sähköpostiviesti kenttään."
                    : "Siirtokoodia ei löytynyt. Koodi on muotoa P2S-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX; tarkista, ettei siinä ole kirjoitusvirhettä.");
            return;
        }

        _receiveCodeBox.Text = code;
        var password = _receivePassword.Password;
        // Only a blank password is rejected here; a wrong password shows up later as a redeem or
        // open failure.
        if (string.IsNullOrWhiteSpace(password))
        {
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Warning, "Kirjoita salasana, joka valittiin siirtoa tehdessä.");
            return;
        }

        SetReceiveBusy(true, "Haetaan asetuksia…");
        try
        {
            using var keys = await Task.Run(() => TransferCrypto.DeriveKeys(code, password));
            var result = await new TransferClient().RedeemAsync(keys);
            if (!result.IsSuccess)
            {
                if (result.Outcome == TransferRedeemOutcome.CannotOpenYet)
                {
                    // For this outcome the password field is emptied and a warning rather than an
                    // error is shown, inviting another try with a new password.
                    _receivePassword.Password = string.Empty;
                }

                SettingsUi.Show(_receiveInfo, result.Outcome == TransferRedeemOutcome.CannotOpenYet ? InfoBarSeverity.Warning : InfoBarSeverity.Error,
                    result.Message, "Asetuksia ei haettu");
                return;
            }

            SettingsBundle bundle;
            try
            {
                // Decryption and JSON parsing share one try block, so a wrong key and a damaged
                // payload both lead to the same message.
                bundle = SettingsBundle.FromJsonBytes(TransferCrypto.Open(result.Payload, keys)).ForImport();
            }
            catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or FormatException)
            {
                AppLog.Error("[Settings.Ylläpito] Siirtopaketin avaus: " + exception.GetType().Name);
                SettingsUi.Show(_receiveInfo, InfoBarSeverity.Error,
                    "Siirtoa ei voitu avata, ja se on poistettu transfer.example:sta. Tee siirto uudelleen toimivalla koneella.", "Asetuksia ei haettu");
                return;
            }

            // A bundle from a newer schema is refused before preview, since this build cannot be
            // sure it reads every field correctly.
            if (bundle.Schema > SettingsBundle.CurrentSchema)
            {
                SettingsUi.Show(_receiveInfo, InfoBarSeverity.Error,
                    "Siirto on tehty uudemmalla WeldeNorin versiolla. Päivitä ohjelma ja tee siirto uudelleen.", "Asetuksia ei haettu");
                return;
            }

            // The password field is cleared only once the bundle is open and accepted.
            _receivePassword.Password = string.Empty;
            _fetchText.Text = "Tarkistetaan Procountor-yhteyttä…";
            var procountor = await VerifyProcountorAsync(bundle);
            ShowPreview(bundle, procountor, result);
        }
        catch (Exception exception)
        {
            AppLog.Error("[Settings.Ylläpito] Asetusten haku: " + exception.GetType().Name + ": " + exception.Message);
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Error, "Asetusten haku epäonnistui: " + exception.Message, "Asetuksia ei haettu");
            return;
        }
        finally
        {
            SetReceiveBusy(false, string.Empty);
            // Focus goes to the apply button when a preview was shown, otherwise back to the fetch
            // button so the user can retry.
            FocusLater(_previewPanel.Visibility == Visibility.Visible ? _applyButton : _fetchButton);
        }
    }

    // Test the transferred key BEFORE anything is written, so a typo in the developer key or the company key is caught while
    // the old settings are still intact. A failed test does not block applying: the user may be on a network that only
    // allows Procountor later, and the settings can be tested again on the settings page.
    private async Task<(string? CompanyName, string? Problem)> VerifyProcountorAsync(SettingsBundle bundle)
    {
        // No Procountor section means nothing to test, and (null, null) makes ShowPreview show the
        // plain confirmation.
        if (bundle.Procountor is null)
        {
            return (null, null);
        }

        try
        {
            var procountor = bundle.Procountor!;
            // Builds auth settings from the bundle's own values, so the test uses the transferred
            // key and not this machine's stored one.
            var settings = new ProcountorAuthSettings(procountor.BaseUrl ?? "https://api.procountor.com",
                procountor.ApiKey, procountor.ClientId, procountor.ClientSecret, procountor.RedirectUri);
            var auth = Services.CreateProcountorAuth(settings);
            var result = await Services.TestConnectionAsync(auth);
            // A failed test is returned as a problem text instead of an exception, so the preview
            // still opens.
            return result.Success ? (result.CompanyName, null) : (null, result.Message);
        }
        catch (Exception exception)
        {
            AppLog.Error("[Settings.Ylläpito] Procountor-tarkistus: " + exception.GetType().Name + ": " + exception.Message);
            return (null, exception.Message);
        }
    }

    /// <summary>
    /// Stores the bundle in _received, which is what arms ApplyAsync, and fills the header, bullet
    /// lines, source note and device-swap note.
    /// </summary>
    private void ShowPreview(SettingsBundle bundle, (string? CompanyName, string? Problem) procountor, TransferRedeemResult result)
    {
        _received = bundle;
        var preview = SettingsTransfer.Preview(bundle, procountor.CompanyName, null);
        _previewHeader.Text = "Nämä asetukset otetaan käyttöön tällä koneella (Windows-käyttäjä " + Environment.UserName + "):";
        _previewLines.Children.Clear();
        foreach (var line in preview.Lines)
        {
            _previewLines.Children.Add(SettingsUi.Bullet(line));
        }

        // An empty preview still shows a single "Ei asetuksia" bullet, so the list never looks
        // blank.
        if (preview.Lines.Count == 0)
        {
            _previewLines.Children.Add(SettingsUi.Bullet("Ei asetuksia"));
        }

        _previewSource.Text = (preview.SourceDescription ?? string.Empty)
            + (bundle.TransferMode == TransferMode.Colleague ? " Siirto on työkaverin paketti: omat tietosi säilyvät." : string.Empty);
        _previewSwap.Text = result.DeviceSwapped
            ? "Lisenssin laitepaikka siirrettiin tälle koneelle, ja lähettävä kone poistettiin lisenssin käytöstä."
            : string.Empty;
        _previewSwap.Visibility = result.DeviceSwapped ? Visibility.Visible : Visibility.Collapsed;
        _previewPanel.Visibility = Visibility.Visible;

        // A Procountor problem turns the message into a warning, but apply stays possible.
        if (procountor.Problem is not null)
        {
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Warning,
                "Procountor-yhteyttä ei voitu tarkistaa: " + procountor.Problem + " Voit silti ottaa asetukset käyttöön ja testata yhteyden myöhemmin kohdassa Procountor.",
                "Tarkista ennen käyttöönottoa");
        }
        else
        {
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Informational, "Tarkista asetukset ja valitse Ota käyttöön.", "Asetukset haettu");
        }

        BringIntoViewLater(_previewPanel);
    }

    /// <summary>
    /// Writes the fetched bundle with SettingsTransfer.Apply. Reconnects Procountor and refreshes
    /// or activates the license only when those sections were actually applied, then asks the
    /// context to reload everything with a notice addressed to this page.
    /// </summary>
    private async Task ApplyAsync()
    {
        var bundle = _received;
        if (bundle is null)
        {
            return;
        }

        SetReceiveBusy(true, "Otetaan asetuksia käyttöön…");
        // Apply and discard are disabled during the run; HidePreview in finally turns them back on
        // for the next preview.
        _applyButton.IsEnabled = _discardButton.IsEnabled = false;
        var messages = new List<string>();
        var severity = InfoBarSeverity.Success;
        try
        {
            // Local time is passed here, while the send side stamps the bundle with UTC.
            var applied = SettingsTransfer.Apply(bundle, DateTimeOffset.Now);
            // Cleared as soon as Apply returns, so the same bundle cannot be applied twice even if
            // a later step fails.
            _received = null;
            if (applied.Applied.Count > 0)
            {
                messages.Add("Otettiin käyttöön: " + ListText(applied.Applied) + ".");
            }

            if (applied.Errors.Count > 0)
            {
                severity = InfoBarSeverity.Warning;
                messages.Add("Ei otettu käyttöön: " + string.Join(" ", applied.Errors));
            }

            // A missing backup directory is treated as a failed apply: the collected messages are
            // shown as an error and no reload is requested.
            if (applied.BackupDirectory is null)
            {
                SettingsUi.Show(_receiveInfo, InfoBarSeverity.Error, string.Join(" ", messages), "Asetuksia ei otettu käyttöön");
                return;
            }

            // The check relies on Apply reporting exactly "Procountor-yhteys" in its applied list;
            // a section the bundle carried but that failed to apply is skipped.
            if (bundle.Procountor is not null && applied.Applied.Contains("Procountor-yhteys"))
            {
                _fetchText.Text = "Muodostetaan Procountor-yhteyttä…";
                Services.RebuildProcountorClient();
                // Passes null rather than the bundle's settings, unlike VerifyProcountorAsync,
                // after the client has been rebuilt.
                var auth = Services.CreateProcountorAuth(null);
                var connection = await Services.TestConnectionAsync(auth);
                Services.ApplyConnection(connection);
                if (connection.Success)
                {
                    _fetchText.Text = "Haetaan ALV-asetuksia ja kulutilejä…";
                    // Defaults are fetched only after a successful connection; an error from this
                    // step lowers the result to a warning but does not undo anything.
                    var defaultsError = (await Services.EnsureProcountorDefaultsAsync(auth)).Error;
                    if (defaultsError is not null)
                    {
                        severity = InfoBarSeverity.Warning;
                        messages.Add(defaultsError);
                    }
                }
                else
                {
                    severity = InfoBarSeverity.Warning;
                    messages.Add("Procountor-yhteys ei vielä toimi: " + connection.Message);
                }
            }

            if (bundle.License is { } license && applied.Applied.Contains("Lisenssi"))
            {
                _fetchText.Text = "Tarkistetaan lisenssiä…";
                var status = await Services.RefreshLicenseAsync(refresh: true);
                // A missing license state after the key was written triggers activation. If
                // activation gives no status, the earlier status is kept.
                if (status.State == LicenseState.Missing)
                {
                    status = await ActivateLicenseAsync(license, messages) ?? status;
                }

                if (status.State == LicenseState.GraceNoLicense)
                {
                    severity = InfoBarSeverity.Warning;
                }

                messages.Add(SubscriptionPage.CleanMessage(status.Message));
            }
            else
            {
                // RebuildExtractor runs only on the branch where no license was applied.
                Services.RebuildExtractor();
            }

            messages.Add("Aiemmat asetukset ovat tallessa kansiossa " + applied.BackupDirectory + ".");
            // The success message is not shown in _receiveInfo; it travels as a notice under this
            // page's key, and the constructor shows it. If ReloadAll is null, no notice is
            // delivered.
            Context.ReloadAll?.Invoke(new SettingsNotice(PageKey, severity,
                severity == InfoBarSeverity.Success ? "Asetukset otettu käyttöön" : "Asetukset otettu osittain käyttöön",
                string.Join(" ", messages)));
        }
        catch (Exception exception)
        {
            AppLog.Error("[Settings.Ylläpito] Käyttöönotto: " + exception.GetType().Name + ": " + exception.Message);
            SettingsUi.Show(_receiveInfo, InfoBarSeverity.Error, "Käyttöönotto epäonnistui: " + exception.Message, "Asetuksia ei otettu käyttöön");
        }
        finally
        {
            SetReceiveBusy(false, string.Empty);
            HidePreview();
        }
    }

    /// <summary>
    /// Tries to activate the stored key on this machine. Null means activation did not happen, and
    /// a hint telling the user what to enter on the subscription page has been added to messages.
    /// </summary>
    private async Task<LicenseStatus?> ActivateLicenseAsync(BundleLicense license, List<string> messages)
    {
        // Without a business ID there is nothing to activate with, so the user is told to enter it
        // on the subscription page, where the key is already saved.
        if (license.BusinessId is null)
        {
            messages.Add("Ota lisenssi käyttöön tällä koneella kohdassa Tilaus: avain on jo tallennettu, kirjoita vain Y-tunnus.");
            return null;
        }

        var result = await new LicenseActivationClient().ActivateAsync(new ActivationRequest(license.Key, license.BusinessId));
        if (!result.IsSuccess)
        {
            messages.Add(result.IsCodeProblem
                ? "Ota lisenssi käyttöön tällä koneella kohdassa Tilaus: avain on jo tallennettu, kirjoita vain käyttöönottokoodi, jonka sait tilitoimistoltasi."
                : result.Message);
            return null;
        }

        return await Services.RefreshLicenseAsync(refresh: true);
    }

    /// <summary>
    /// Drops the fetched bundle and hides its preview; nothing was written, so this machine's
    /// settings are unchanged.
    /// </summary>
    private void Discard()
    {
        _received = null;
        HidePreview();
        SettingsUi.Show(_receiveInfo, InfoBarSeverity.Informational,
            "Haetut asetukset hylättiin. Jos haluat ottaa ne käyttöön, tee siirto uudelleen toimivalla koneella.");
    }

    /// <summary>
    /// Besides hiding the panel, clears the bullet lines and re-enables both buttons so the next
    /// preview starts from a clean state.
    /// </summary>
    private void HidePreview()
    {
        _previewPanel.Visibility = Visibility.Collapsed;
        _previewLines.Children.Clear();
        _applyButton.IsEnabled = _discardButton.IsEnabled = true;
    }

    private void SetReceiveBusy(bool busy, string text)
    {
        _busy = busy;
        _fetchButton.IsEnabled = !busy;
        _createButton.IsEnabled = !busy;
        SettingsUi.SetBusy(_fetchProgress, busy);
        _fetchText.Text = text;
    }

    // --- Shared helpers ----------------------------------------------------------------------------------------------

    private static bool Checked(Microsoft.UI.Xaml.Controls.CheckBox box) => box.Visibility == Visibility.Visible && box.IsChecked == true;

    /// <summary>
    /// Queued at low priority so the scroll happens after panels that were just made visible have
    /// been laid out.
    /// </summary>
    private void BringIntoViewLater(FrameworkElement element)
    {
        Context.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => element.StartBringIntoView());
    }

    /// <summary>
    /// Queued at low priority for the same reason, so focus lands on controls that have just become
    /// visible or enabled.
    /// </summary>
    private void FocusLater(Microsoft.UI.Xaml.Controls.Control control)
    {
        Context.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => control.Focus(FocusState.Programmatic));
    }

    /// <summary>
    /// Lowercases the first letter of each item except empty ones and those starting with
    /// "Procountor", and joins them with commas and a final " ja ". For example, ["Lisenssi",
    /// "Procountor-yhteys", "Tekoälyavain"] gives "lisenssi, Procountor-yhteys ja tekoälyavain".
    /// One item is returned as is, and an empty list gives an empty string.
    /// </summary>
    internal static string ListText(IReadOnlyList<string> items)
    {
        var parts = items.Select(i => i.StartsWith("Procountor", StringComparison.Ordinal) || i.Length == 0
                ? i : char.ToLowerInvariant(i[0]) + i[1..]).ToList();
        return parts.Count > 1 ? string.Join(", ", parts.Take(parts.Count - 1)) + " ja " + parts[^1] : string.Concat(parts);
    }

    /// <summary>
    /// Only a Procountor configuration error becomes null; any other exception still propagates.
    /// </summary>
    private static string? SafeEnvironment() { try { return ProcountorEnvironment.GetEnvironmentName(AppSettings.GetProcountorBaseUrl()); } catch (ProcountorConfigurationException) { return null; } }
    /// <summary>
    /// Any exception counts as false, which hides the option that depends on this setting.
    /// </summary>
    private static bool Safe(Func<bool> read) { try { return read(); } catch { return false; } }
    private static string? SafeRead(Func<string?> read) { try { return read(); } catch { return null; } }
}
