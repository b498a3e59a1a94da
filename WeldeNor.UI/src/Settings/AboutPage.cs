/*
 * Builds a settings page that shows the app version and subscription tier, checks for and installs
 * updates, links to help and support, opens the log and rules folders, copies support details to
 * the clipboard, and records privacy consent. The constructor creates the controls once and wires
 * their click handlers. Refresh then fills in the values that depend on services, and runs again
 * whenever the context raises ServicesChanged. Update checking and installing share the update
 * info bar, the release link and the _updating flag, which stops Refresh from resetting the
 * release controls mid-install. Updating takes two clicks: the update button only reveals a
 * confirmation row, and its confirm button starts the install.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Updates;
using WeldeNor.Procountor;
using WeldeNor.UI.Services;

namespace WeldeNor.UI.Settings;

/// <summary>Tietoja: versio, päivitykset, ohjeet, tietosuoja ja lisenssit.</summary>
internal sealed class AboutPage : SettingsPage
{
    public const string PageKey = "tietoja";

    private readonly Button _checkUpdatesButton;
    private readonly Button _updateNowButton;
    /// <summary>
    /// Confirmation row holding the warning text and the confirm and cancel buttons. It is hidden
    /// until ShowUpdateConfirm, and hidden again by cancel, by UpdateNowAsync, and by ShowRelease
    /// when no newer release is known.
    /// </summary>
    private readonly StackPanel _updateConfirm;
    /// <summary>
    /// True only while UpdateNowAsync runs. Refresh skips ShowRelease then, so a ServicesChanged
    /// event during an install cannot collapse the update button or the confirmation row.
    /// </summary>
    private bool _updating;
    private readonly Button _showPrivacyButton;
    /// <summary>
    /// Its body is _privacyContent, which Refresh rebuilds. Its action button is _acceptButton, so
    /// consent is given inside the popup rather than on the page.
    /// </summary>
    private readonly ReadingPopup _privacyPopup;
    private readonly Button _acceptButton;
    private readonly Button _revokeButton;
    private readonly TextBlock _versionText = SettingsUi.Body(string.Empty);
    private readonly TextBlock _tierText = SettingsUi.Body(string.Empty);
    private readonly TextBlock _updateConfirmText = SettingsUi.Body(string.Empty);
    private readonly ProgressRing _progress = SettingsUi.Progress();
    private readonly InfoBar _updateInfo = SettingsUi.InfoBar();
    /// <summary>
    /// Starts hidden. ShowRelease sets its text, tooltip and target. The failure paths of
    /// UpdateNowAsync reveal it again as a manual download route.
    /// </summary>
    private readonly HyperlinkButton _releaseLink =
        SettingsUi.Link("Avaa julkaisun sivu", "https://valtenor.ai/weldenor");
    private readonly InfoBar _supportInfo = SettingsUi.InfoBar();
    private readonly StackPanel _privacyContent = new StackPanel { Spacing = 8 };
    private readonly TextBlock _privacyState = SettingsUi.Body(string.Empty);
    private readonly InfoBar _privacyInfo = SettingsUi.InfoBar();

    public AboutPage(SettingsContext context) : base(context)
    {
        Root.Children.Add(SettingsUi.PageTitle("Tietoja"));
        Root.Children.Add(SettingsUi.Label("WeldeNor"));
        Root.Children.Add(_versionText);
        Root.Children.Add(_tierText);

        _checkUpdatesButton = SettingsUi.WithToolTip(
            new Button { Content = "Tarkista päivitykset" },
            "Kysyy valtenor.ai:sta, onko uudempi versio saatavilla.");
        // Starts collapsed. Only ShowRelease makes it visible, and only when a newer release
        // exists and automatic updating is available.
        _updateNowButton = SettingsUi.WithToolTip(
            new Button { Content = "Päivitä nyt", Visibility = Visibility.Collapsed },
            "Lataa ja asentaa uuden version. " +
            "WeldeNor sulkeutuu asennuksen ajaksi ja avautuu sen jälkeen uudelleen. " +
            "Windows ei kysy käyttöoikeuksia.");
        Root.Children.Add(
            SettingsUi.Row(_checkUpdatesButton, _updateNowButton, _progress));

        // Vahvistus näkyy erillisellä rivillä, jotta sen pitkä teksti ei puristaisi
        // painikkeita pysty­kirjaimiksi kapeassa ikkunassa.
        var confirmButton = SettingsUi.WithToolTip(
            new Button { Content = "Päivitä" },
            "Aloittaa päivityksen. WeldeNor sulkeutuu, kun uusi versio on ladattu ja tarkistettu.");
        var cancelButton = SettingsUi.WithToolTip(
            new Button { Content = "Peruuta" },
            "Päivitystä ei aloiteta.");
        // Kept on its own row under the buttons. It stays collapsed until ShowUpdateConfirm has
        // written the warning text for the current state.
        _updateConfirm = SettingsUi.Stack(6,
            _updateConfirmText,
            SettingsUi.Row(confirmButton, cancelButton));
        _updateConfirm.Visibility = Visibility.Collapsed;
        Root.Children.Add(_updateConfirm);

        // Hidden until ShowRelease finds a release whose page address parses as an absolute URI.
        _releaseLink.Visibility = Visibility.Collapsed;
        SettingsUi.WithToolTip(_releaseLink,
            "Avaa uuden version sivun valtenor.ai:ssa. Lataa ja asenna päivitys sieltä.");
        Root.Children.Add(_updateInfo);
        Root.Children.Add(_releaseLink);

        // Käyttöohje, UKK, tietosuojaseloste, tuki, lokit ja tukitietojen kopiointi
        Root.Children.Add(SettingsUi.SectionHeader("Ohjeet ja tuki"));
        Root.Children.Add(SettingsUi.WithToolTip(
            SettingsUi.Link("Käyttöohje", "https://valtenor.ai/weldenor/ohje"),
            "Avaa käyttöohjeen selaimeen."));
        Root.Children.Add(SettingsUi.WithToolTip(
            SettingsUi.Link("Usein kysytyt kysymykset", "https://valtenor.ai/weldenor/ukk"),
            "Avaa usein kysytyt kysymykset selaimeen."));
        Root.Children.Add(SettingsUi.WithToolTip(
            SettingsUi.Link("Tietosuojaseloste", "https://valtenor.ai/weldenor/tietosuoja"),
            "Avaa tietosuojaselosteen selaimeen."));
        Root.Children.Add(SettingsUi.WithToolTip(
            SettingsUi.Link("Käyttöehdot", "https://valtenor.ai/weldenor/kayttoehdot"),
            "Avaa WeldeNorin käyttöehdot selaimeen."));
        Root.Children.Add(SettingsUi.WithToolTip(
            SettingsUi.Link("Tuki: tuki@calnovan.fi", "mailto:tuki@calnovan.fi"),
            "Avaa uuden sähköpostiviestin tukeen. Kerro viestissä, mitä teit ja mitä tapahtui."));

        var folderButton = SettingsUi.WithToolTip(
            new Button { Content = "Avaa lokikansio" },
            "Avaa kansion, jossa ohjelman virhelokit ovat. " +
            "Tuki voi pyytää lähettämään lokin vianselvitystä varten.");
        var rulesButton = SettingsUi.WithToolTip(
            new Button { Content = "Avaa asetuskansio" },
            "Avaa kansion, jossa tiliöintisäännöt ja kortit ovat. " +
            "Kirjanpitäjän toimittaman sääntötiedoston voi kopioida tänne.");
        var supportButton = SettingsUi.WithToolTip(
            new Button { Content = "Kopioi tukitiedot" },
            "Kopioi leikepöydälle ohjelman version, käyttöjärjestelmän, Procountor-ympäristön, " +
            "kirjautumistavan ja Procountorin yritystunnuksen. Liitä ne tukipyyntöön. " +
            "Mukana ei ole avaimia, salasanoja eikä nimiä.");
        Root.Children.Add(SettingsUi.Row(folderButton, rulesButton, supportButton));
        Root.Children.Add(_supportInfo);

        // Tietosuoja ja kolmannen osapuolen lisenssit aukeavat omina näkymiinsä.
        _acceptButton = SettingsUi.WithToolTip(
            new Button { Content = "Hyväksyn", Style = SettingsUi.AccentButtonStyle },
            "Ottaa tekoälytunnistuksen käyttöön. Tallentuu heti.");
        _privacyPopup = new ReadingPopup(
            "Tietosuoja: mitä tietoja koneeltasi lähtee",
            _privacyContent,
            _acceptButton);
        _showPrivacyButton = SettingsUi.WithToolTip(
            new Button { Content = "Näytä tietosuojailmoitus" },
            "Näyttää, mitä tietoja koneelta lähtee ja minne. Voit hyväksyä ilmoituksen siellä.");
        _revokeButton = SettingsUi.WithToolTip(
            new Button { Content = "Peru hyväksyntä" },
            "Ottaa tekoälytunnistuksen pois käytöstä: kuitteja ei lähetetä tunnistettavaksi, " +
            "ja ne täytetään käsin. Tallentuu heti.");
        Root.Children.Add(SettingsUi.SectionHeader("Tietosuoja ja lisenssit"));
        Root.Children.Add(_privacyState);
        Root.Children.Add(SettingsUi.Row(_showPrivacyButton, _revokeButton));
        Root.Children.Add(_privacyInfo);

        // Built once with fixed text. Unlike the privacy popup, it is never rebuilt on Refresh.
        var thirdPartyPopup = new ReadingPopup(
            "Kolmannen osapuolen ohjelmistot",
            SettingsUi.Stack(8,
                SettingsUi.Body(
                    "WeldeNor PDF -tulostin perustuu clawPDF-ohjelmaan ja käyttää Ghostscriptiä ja iTextiä, " +
                    "jotka kaikki ovat GNU AGPL-3.0 -lisenssin alaisia. Tulostimen porttimonitori on GNU GPL-2.0 " +
                    "-lisenssin alainen. Toimitamme niiden lähdekoodin muutoksineen ja käännösohjeineen maksutta " +
                    "kenelle tahansa vähintään kolmen vuoden ajan kunkin version julkaisusta ja niin kauan kuin " +
                    "tarjoamme versiolle tukea. Pyydä se osoitteesta tuki@calnovan.fi ja kerro ohjelman versio."),
                SettingsUi.Link(
                    "GNU AGPL-3.0 -lisenssin teksti",
                    "https://www.gnu.org/licenses/agpl-3.0.html"),
                SettingsUi.Link(
                    "GNU GPL-2.0 -lisenssin teksti",
                    "https://www.gnu.org/licenses/old-licenses/gpl-2.0.html"),
                SettingsUi.Body(
                    "PDF-esikatselu käyttää Microsoft Edge WebView2 -komponenttia ja käyttöliittymä " +
                    "Windows App SDK:ta Microsoftin lisenssiehdoin.")));

        var showThirdParty = SettingsUi.WithToolTip(
            new Button { Content = "Näytä kolmannen osapuolen ohjelmistot" },
            "Näyttää ohjelman käyttämät avoimen lähdekoodin ohjelmistot, niiden lisenssit " +
            "ja lähdekoodin saatavuuden.");
        Root.Children.Add(SettingsUi.Row(showThirdParty));

        // The async handlers await their task. Each method disables its own button and re-enables
        // it in a finally block.
        _checkUpdatesButton.Click += async (_, _) => await CheckUpdatesAsync();
        _updateNowButton.Click += (_, _) => ShowUpdateConfirm();
        cancelButton.Click += (_, _) => _updateConfirm.Visibility = Visibility.Collapsed;
        confirmButton.Click += async (_, _) => await UpdateNowAsync();
        // Log folder is LocalApplicationData\WeldeNor\Logs. ShowFolderResult treats a null return
        // from OpenFolder as success and any other string as an error message to show.
        folderButton.Click += (_, _) => ShowFolderResult(SettingsUi.OpenFolder(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WeldeNor", "Logs")));
        rulesButton.Click += (_, _) => ShowFolderResult(SettingsUi.OpenFolder(PostingRules.RulesDirectory));
        supportButton.Click += (_, _) => CopySupportInfo();
        _showPrivacyButton.Click += (_, _) => _privacyPopup.Show(_showPrivacyButton);
        showThirdParty.Click += (_, _) => thirdPartyPopup.Show(showThirdParty);
        // The popup is hidden first. Then SetPrivacy saves the choice and calls Refresh, which
        // collapses the accept button and shows the revoke button.
        _acceptButton.Click += (_, _) =>
        {
            _privacyPopup.Hide();
            SetPrivacy(true);
        };
        _revokeButton.Click += (_, _) => SetPrivacy(false);

        // Refresh also runs right away, because the constructor leaves the version, tier and
        // privacy texts empty.
        Context.ServicesChanged += (_, _) => Refresh();
        Refresh();
    }

    public override string Key => PageKey;

    public override string Title => "Tietoja";

    /// <summary>Näyttää tietosuojailmoituksen, kun sivu avataan eikä ilmoitusta
    /// ole vielä hyväksytty.</summary>
    public override void OnRequested()
    {
        // The stored flag is read on every request. Once consent is saved, the popup stops opening
        // by itself when the page is shown.
        if (!AppServices.IsPrivacyAccepted)
            _privacyPopup.ShowWhenLoaded(_showPrivacyButton);
    }

    private void Refresh()
    {
        _versionText.Text = "Versio " + GartaRo.Display(GartaRo.AppVersion);
        var status = Services.LicenseStatus;
        // With tier None only the display name is shown. For any other tier the display name gets
        // the "Tilaus: " prefix.
        _tierText.Text = status.Tier == LicenseTier.None
            ? status.DisplayName
            : "Tilaus: " + status.DisplayName;

        // Tietosuojailmoitus rakennetaan uudelleen tilauksen mukaan.
        _privacyContent.Children.Clear();
        // When a key is present but the license state is Blocked, the notice is built with a null
        // tier even if Tier is set. Otherwise the current tier is passed. The old content is
        // cleared first, so each call leaves exactly one notice.
        _privacyContent.Children.Add(PrivacyNotice.BuildContent(
            status is { HasKey: true, State: LicenseState.Blocked }
                ? (LicenseTier?)null
                : status.Tier));

        var accepted = AppServices.IsPrivacyAccepted;
        _privacyState.Text = accepted
            ? "Olet hyväksynyt tietosuojailmoituksen, joten kuitit voidaan tunnistaa tekoälyllä."
            : "Tietosuojailmoitusta ei ole hyväksytty. Tekoälytunnistus on pois käytöstä, " +
              "ja kuitit täytetään käsin.";
        // Accept and revoke are mutually exclusive. While consent is missing, the show button gets
        // the accent style. ClearValue returns it to its default style after acceptance.
        _acceptButton.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
        _revokeButton.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
        if (accepted) _showPrivacyButton.ClearValue(FrameworkElement.StyleProperty);
        else _showPrivacyButton.Style = SettingsUi.AccentButtonStyle;

        // The release controls come from the last known check result in Services.LatestVersion.
        if (!_updating) ShowRelease(Services.LatestVersion);
    }

    /// <summary>
    /// Saves first, then refreshes. If saving throws, Refresh and the success message are both
    /// skipped, so the page keeps showing the previous state and only the error text is added.
    /// </summary>
    private void SetPrivacy(bool accepted)
    {
        try
        {
            Services.SetPrivacyAccepted(accepted);
            Refresh();
            SettingsUi.Show(_privacyInfo, InfoBarSeverity.Success,
                accepted
                    ? "Hyväksytty. Tallennettu – kuitit voidaan nyt tunnistaa tekoälyllä."
                    : "Hyväksyntä peruttu. Tallennettu – kuitteja ei lähetetä tunnistettavaksi.");
        }
        catch (Exception ex)
        {
            SettingsUi.Show(_privacyInfo, InfoBarSeverity.Error,
                "Valintaa ei voitu tallentaa: " + ex.Message);
        }
    }

    private async Task CheckUpdatesAsync()
    {
        // Before each check, the link is hidden and its tooltip reset to the manual download
        // wording. This means a link left over from an earlier result does not stay on screen.
        SettingsUi.Hide(_updateInfo);
        _releaseLink.Visibility = Visibility.Collapsed;
        SettingsUi.WithToolTip(_releaseLink,
            "Avaa uuden version sivun valtenor.ai:ssa. Lataa ja asenna päivitys sieltä.");
        _checkUpdatesButton.IsEnabled = false;
        SettingsUi.SetBusy(_progress, true);
        try
        {
            var result = await Services.CheckForUpdatesAsync(true);
            // A null result means the check could not be made. The early return still passes
            // through the finally block, which re-enables the button.
            if (result is null)
            {
                SettingsUi.Show(_updateInfo, InfoBarSeverity.Informational,
                    "Päivityksiä ei voitu tarkistaa juuri nyt. Yritä myöhemmin uudelleen.");
                return;
            }
            // UpdateAvailable maps to Warning and Current to Success. Any other state maps to
            // Informational.
            var severity = result.State switch
            {
                VersionCheckState.UpdateAvailable => InfoBarSeverity.Warning,
                VersionCheckState.Current => InfoBarSeverity.Success,
                _ => InfoBarSeverity.Informational
            };
            var message = result.Message;
            // The policy note is appended only when a newer version exists and the policy flag is
            // set. A current version gets no note.
            if (result.IsNewerAvailable && AutoUpdateClient.IsDisabledByPolicy)
                message += " Järjestelmänvalvoja on poistanut automaattiset päivitykset käytöstä.";
            SettingsUi.Show(_updateInfo, severity, message);
            // Re-applies button and link visibility from this fresh result instead of the stored
            // one.
            ShowRelease(result);
        }
        finally
        {
            SettingsUi.SetBusy(_progress, false);
            _checkUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>Näyttää päivityspainikkeen ja julkaisulinkin, kun uudempi versio
    /// on saatavilla.</summary>
    private void ShowRelease(VersionCheckResult? result)
    {
        // Any of the three conditions hides both update controls. The pattern binds release only
        // when it is non-null.
        if (result is null || !result.IsNewerAvailable || result.Release is not { } release)
        {
            _updateNowButton.Visibility = Visibility.Collapsed;
            _updateConfirm.Visibility = Visibility.Collapsed;
            return;
        }
        var canAutoUpdate = AutoUpdateClient.IsAvailable;
        _updateNowButton.Content = "Päivitä nyt (" + release.Version + ")";
        _updateNowButton.Visibility = canAutoUpdate
            ? Visibility.Visible
            : Visibility.Collapsed;
        // With automatic updating, the release notes address is preferred and Page is the fallback
        // when Notes is null. Without automatic updating, Page is used, since the user must
        // download from there.
        var pageText = canAutoUpdate ? (release.Notes ?? release.Page) : release.Page;
        // If the text is not an absolute URI, the link keeps whatever visibility and target it
        // already had.
        if (Uri.TryCreate(pageText, UriKind.Absolute, out var page))
        {
            _releaseLink.Content = canAutoUpdate
                ? "Mitä uutta versiossa " + release.Version + "? (valtenor.ai)"
                : "Lataa WeldeNor " + release.Version + " (valtenor.ai)";
            SettingsUi.WithToolTip(_releaseLink, canAutoUpdate
                ? "Avaa uuden version tiedot valtenor.ai:ssa."
                : "Avaa uuden version sivun valtenor.ai:ssa. Lataa ja asenna päivitys sieltä.");
            _releaseLink.NavigateUri = page;
            _releaseLink.Visibility = Visibility.Visible;
        }
    }

    private void ShowUpdateConfirm()
    {
        // A null Shell makes the comparison false, so the confirmation proceeds. Only an active
        // save blocks it.
        if (Context.Shell?.IsSaving == true)
        {
            SettingsUi.Show(_updateInfo, InfoBarSeverity.Warning,
                "Kuitin tallennus Procountoriin on kesken. Odota, että se valmistuu, ja päivitä sitten.");
            return;
        }
        var message = "WeldeNor sulkeutuu, kun uusi versio on ladattu ja tarkistettu, " +
                      "ja avautuu uudelleen asennuksen jälkeen (yleensä muutama minuutti). " +
                      "Windows ei kysy käyttöoikeuksia. " +
                      "Asetuksiin tehdyt tallentamattomat muutokset menetetään.";
        // The unsaved-receipt warning is added only when the shell reports a dirty receipt.
        if (Context.Shell?.IsDirty == true)
            message += " Muokattua kuittia ei ole tallennettu Procountoriin: muutokset menetetään, " +
                       "mutta kuitin PDF jää koneelle.";
        _updateConfirmText.Text = message;
        _updateConfirm.Visibility = Visibility.Visible;
    }

    private async Task UpdateNowAsync()
    {
        // Hides the confirmation and raises _updating before any await, so a Refresh during the
        // install cannot reset the update controls. Both buttons stay disabled until the finally
        // block.
        _updateConfirm.Visibility = Visibility.Collapsed;
        _updating = true;
        _updateNowButton.IsEnabled = false;
        _checkUpdatesButton.IsEnabled = false;
        SettingsUi.SetBusy(_progress, true);
        SettingsUi.Show(_updateInfo, InfoBarSeverity.Informational, "Käynnistetään päivitystä…");
        try
        {
            // Each progress report replaces the info bar text. The awaited value is the final
            // status, which may be null.
            var status = await AutoUpdateClient.RunNowAsync(status =>
                SettingsUi.Show(_updateInfo, InfoBarSeverity.Informational, status.Message));
            switch (status?.State)
            {
                // The message stays visible for one second. Then the registered CloseForUpdate
                // callback is used if present, otherwise the application exits directly.
                case UpdateState.Installed:
                    SettingsUi.Show(_updateInfo, InfoBarSeverity.Informational, status.Message);
                    // Annetaan viestin näkyä hetken ennen sulkemista.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    if (Services.CloseForUpdate is { } close)
                        close();
                    else
                        Microsoft.UI.Xaml.Application.Current.Exit();
                    break;
                case UpdateState.DisabledByPolicy:
                case UpdateState.Reinstalled:
                    SettingsUi.Show(_updateInfo, InfoBarSeverity.Success, status.Message);
                    break;
                case UpdateState.Failed:
                    SettingsUi.Show(_updateInfo, InfoBarSeverity.Error, status.Message);
                    // A failed install reveals the release link so the user can download by hand.
                    // The link points to whatever address ShowRelease last set.
                    _releaseLink.Visibility = Visibility.Visible;
                    break;
                // Matches both a null status and a null State, because of the null-conditional in
                // the switch.
                case null:
                    SettingsUi.Show(_updateInfo, InfoBarSeverity.Error,
                        "Päivitys ei käynnistynyt. Lataa uusi versio valtenor.ai:sta ja asenna se itse.");
                    _releaseLink.Visibility = Visibility.Visible;
                    break;
                // Status is non-null here, since null reached the case above.
                default:
                    SettingsUi.Show(_updateInfo, InfoBarSeverity.Warning, status.Message);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception message is logged and shown. The release link is revealed as the
            // manual route.
            AppLog.Error("[AboutPage] Päivitä nyt: " + ex.Message);
            SettingsUi.Show(_updateInfo, InfoBarSeverity.Error, ex.Message);
            _releaseLink.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs even when the app is about to close, restoring the flag, spinner and both
            // buttons.
            _updating = false;
            SettingsUi.SetBusy(_progress, false);
            _updateNowButton.IsEnabled = true;
            _checkUpdatesButton.IsEnabled = true;
        }
    }

    private void ShowFolderResult(string? error)
    {
        // A null result means the folder opened, so any earlier error in the shared support info
        // bar is cleared.
        if (error is null) SettingsUi.Hide(_supportInfo);
        else SettingsUi.Show(_supportInfo, InfoBarSeverity.Error, error);
    }

    private void CopySupportInfo()
    {
        try
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(ProcountorSupportInfo.BuildCurrentSupportText());
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            // Flush keeps the copied text on the clipboard after the app closes, which matters
            // because the app may close before the user pastes.
            Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            SettingsUi.Show(_supportInfo, InfoBarSeverity.Success,
                "Tukitiedot kopioitu leikepöydälle. Liitä ne tukipyyntöön.");
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            AppLog.Error("[AboutPage] Tukitietojen kopiointi: " + ex.GetType().Name);
            SettingsUi.Show(_supportInfo, InfoBarSeverity.Error,
                "Tukitietoja ei voitu kopioida leikepöydälle. Yritä uudelleen.");
        }
    }
}
