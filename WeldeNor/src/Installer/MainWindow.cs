/*
 * Runs the installer and the uninstaller as a sequence of pages built in code, all swapped into
 * one scrolling host above a button row that is rebuilt for each page. On install, the key page
 * looks the licence key up, and the invitation result leads either to a prepared ready page (with
 * an optional code) or to the classic company form, and then to the ready page. The install itself
 * activates the licence online first, runs the install on a worker thread, saves the licence on
 * the machine and ends on the result page. The fields _typedKey, _lookup, _form and
 * _detailsRequest carry the choices between pages, and the key step resets them. On uninstall, the
 * window goes straight from the confirmation page to the same progress and result pages, and _busy
 * blocks closing the window while either run is working.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Installer;

/// <summary>
/// Asennusohjelman ikkuna, rakennettu koodissa. Asennus: lisenssiavain → valmisteltu kutsu
/// (ja käyttöönottokoodi) tai yrityksen tiedot → valmis asennettavaksi → eteneminen → tulos.
/// Lisenssi otetaan käyttöön ennen asennusta ja tallennetaan koneelle asennuksen jälkeen.
/// Poisto: vahvistus → eteneminen → tulos.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Set once in the constructor: Uninstall picks the first page and the result texts, RemoveData
    /// seeds the check box, Relocated makes the window's directory be deleted on close, and LogPath
    /// goes to the progress object.
    /// </summary>
    private readonly InstallerOptions _options;
    /// <summary>
    /// Only one page is shown at a time, because ShowPage replaces this host's content and scrolls
    /// it back to the top.
    /// </summary>
    private readonly ScrollViewer _pageHost = new() { Padding = new Thickness(32, 24, 32, 12) };
    /// <summary>
    /// The button row under the page. ShowPage clears and refills it for each page, and
    /// SetInputEnabled switches every button in it.
    /// </summary>
    private readonly StackPanel _buttons = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(32, 12, 32, 20),
    };

    // Avainsivu.
    private readonly TextBox _keyBox = Field("Lisenssiavain", "P2A-XXXXX-XXXXX-XXXXX-XXXXX");
    /// <summary>
    /// Created collapsed by Progress(). SetBusy shows it only while the key lookup runs.
    /// </summary>
    private readonly ProgressRing _keyProgress = Progress();
    /// <summary>
    /// Receives lookup errors, StayOnKey notices and activations refused because of the key.
    /// </summary>
    private readonly InfoBar _keyInfo = NewInfoBar();

    // Yrityksen tiedot (klassinen lomake).
    private readonly TextBox _businessIdBox = Field("Y-tunnus", "1234567-8");
    private readonly TextBox _nameBox = Field("Yrityksen nimi");
    private readonly TextBox _streetBox = Field("Katuosoite");
    private readonly TextBox _postalCodeBox = Field("Postinumero");
    private readonly TextBox _cityBox = Field("Postitoimipaikka");
    private readonly TextBox _emailBox = Field("Sähköposti", "nimi@yritys.fi");
    private readonly TextBox _phoneBox = Field("Puhelin", "040 123 4567");
    /// <summary>
    /// Receives validation errors, the notice of a lookup that chose the classic form, and
    /// activation failures on the classic path.
    /// </summary>
    private readonly InfoBar _detailsInfo = NewInfoBar();

    // Valmis asennettavaksi.
    private readonly InfoBar _confirmNotice = NewInfoBar();
    /// <summary>
    /// Rewritten on each ShowConfirmPage call: there is one text for a blank key, one for a
    /// prepared invitation and one for the classic form.
    /// </summary>
    private readonly TextBlock _licenceSummary = Body(string.Empty);
    /// <summary>
    /// Read only when the prepared invitation requires a code. Otherwise its panel is collapsed and
    /// its text is ignored.
    /// </summary>
    private readonly TextBox _codeBox = Field(InvitationText.CodeLabel, InvitationText.CodePlaceholder);
    /// <summary>
    /// Assigned in the constructor because it wraps _codeBox together with a hint.
    /// ShowActivationFailure also reads its Visibility to tell whether the code field was on
    /// screen.
    /// </summary>
    private readonly StackPanel _codePanel;
    /// <summary>
    /// Hidden when no key was typed, since there is then nothing to send.
    /// </summary>
    private readonly TextBlock _confirmPrivacy = Hint(string.Empty);
    private readonly ProgressRing _confirmProgress = Progress();
    private readonly InfoBar _confirmInfo = NewInfoBar();

    // Eteneminen ja tulos.
    private readonly TextBlock _progressTitle = PageTitle(string.Empty);
    /// <summary>
    /// Holds the current step text, which OnStep sets from the worker thread through the
    /// dispatcher.
    /// </summary>
    private readonly TextBlock _stepText = Body(string.Empty);
    /// <summary>
    /// The 0–100 range matches the percentages that the progress callbacks pass.
    /// </summary>
    private readonly ProgressBar _progressBar = new() { Minimum = 0, Maximum = 100 };
    /// <summary>
    /// Read-only, and it only grows: OnLog appends each line with a newline. RunAsync empties it at
    /// the start of each run.
    /// </summary>
    private readonly TextBox _logBox = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 220,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12,
    };
    /// <summary>
    /// Reused for each result: ShowDone clears its children before filling them.
    /// </summary>
    private readonly StackPanel _donePage = Stack();
    /// <summary>
    /// Built in the constructor because its label includes the data directory. Its value reaches
    /// InstallerLogic only on the uninstall path.
    /// </summary>
    private readonly CheckBox _removeDataBox;

    /// <summary>
    /// The pages below are built once, so the typed values survive moving Back and Continue between
    /// them.
    /// </summary>
    private readonly StackPanel _keyPage;
    private readonly StackPanel _detailsPage;
    private readonly StackPanel _confirmPage;
    private readonly StackPanel _progressPage;

    /// <summary>
    /// The trimmed key text. An empty string means the install runs without a licence.
    /// </summary>
    private string _typedKey = string.Empty;
    /// <summary>
    /// The raw lookup result. It is null for a blank key, and it stays null when the lookup threw.
    /// </summary>
    private InvitationLookupResult? _lookup;
    /// <summary>
    /// Holds the decision that InvitationFlow.ForForm made, or the error notice of a failed lookup,
    /// or the Details fallback that InstallAsync sets when prepared data cannot be used.
    /// </summary>
    private FormInvitation? _form;
    /// <summary>
    /// The validated request from the classic form. When it is non-null, Back on the ready page
    /// also leads to the details page instead of the key page.
    /// </summary>
    private ActivationRequest? _detailsRequest;
    /// <summary>
    /// Set only after a successful activation in InstallAsync. ShowDone shows it together with
    /// _doneText in a success notice.
    /// </summary>
    private string? _activationSummary;
    private string? _doneText;
    /// <summary>
    /// True while RunAsync works. The AppWindow.Closing handler cancels any close while it is set.
    /// </summary>
    private bool _busy;

    public MainWindow(InstallerOptions options)
    {
        _options = options;
        // The same window serves both modes, so the title and the first page both follow
        // options.Uninstall.
        Title = options.Uninstall ? "WeldeNorin poisto" : "WeldeNorin asennus";
        SystemBackdrop = new MicaBackdrop();

        // The tooltip is set before the box goes into its panel, so the box keeps it wherever the
        // panel is shown.
        ToolTipService.SetToolTip(_codeBox, InvitationText.CodeTooltip);
        _codePanel = Stack(_codeBox, Hint(InvitationText.CodeHint));
        _removeDataBox = new CheckBox
        {
            Content = $"Poista myös koneelle tallennetut kuitit, asetukset ja lisenssi ({InstallPaths.DataDir})",
            IsChecked = options.RemoveData,
        };
        // The key page reads the installed version and the running processes once, here, so its
        // notes describe the state at the moment the window opened.
        _keyPage = BuildKeyPage();
        _detailsPage = Stack(
            PageTitle("Yrityksen tiedot"),
            Body("Lisenssi otetaan käyttöön yrityksellesi. Kirjoita yrityksen Y-tunnus."),
            _businessIdBox,
            SectionHeader("Yhteystiedot"),
            Hint("Yhteystiedot ovat vapaaehtoiset, mutta jos kirjoitat jonkin niistä, täytä kaikki."),
            _nameBox, _streetBox, Row(_postalCodeBox, _cityBox), _emailBox, _phoneBox,
            _detailsInfo);
        // Only the version and folder line is fixed. The summary, notice, code panel and privacy
        // text are set by each ShowConfirmPage call.
        _confirmPage = Stack(
            PageTitle("Valmis asennettavaksi"),
            Body($"WeldeNor {AppVersion.Current} asennetaan kansioon {InstallPaths.InstallDir}."),
            _confirmNotice,
            _licenceSummary,
            _codePanel,
            _confirmPrivacy,
            Row(_confirmProgress),
            _confirmInfo);
        // Unlike the other notice bars, the user cannot dismiss this one. Only ShowConfirmPage
        // opens or hides it.
        _confirmNotice.IsClosable = false;
        _progressPage = Stack(
            _progressTitle,
            _stepText,
            _progressBar,
            new Expander
            {
                Header = "Näytä tiedot",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = _logBox,
            });

        // The star row takes all height left over, so the page scrolls while the auto-sized button
        // row below it stays visible.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_buttons, 1);
        root.Children.Add(_pageHost);
        root.Children.Add(_buttons);
        Content = root;

        // The size is set before the handlers are attached. It needs only AppWindow, which already
        // exists at this point.
        SetInitialSize();
        // Asennusta tai poistoa ei voi keskeyttää sulkemalla ikkunaa: kone jäisi puolivalmiiseen tilaan.
        AppWindow.Closing += (_, args) => args.Cancel = _busy;
        // A relocated uninstaller runs from a temporary copy, which is removed after it exits.
        Closed += (_, _) =>
        {
            // AppContext.BaseDirectory is the directory that the running copy was started from.
            if (_options.Relocated)
                InstallerLogic.ScheduleDirectoryDeletion(AppContext.BaseDirectory);
        };

        if (options.Uninstall)
            ShowUninstallPage();
        else
            ShowKeyPage();
    }

    // ---- install: key, details, ready ------------------------------------------------------

    private StackPanel BuildKeyPage()
    {
        var page = Stack(
            PageTitle("WeldeNorin asennus"),
            Body($"Asennusohjelma asentaa WeldeNorin {AppVersion.Current} ja tulostimen \"{InstallPaths.PrinterName}\" tälle tietokoneelle."));
        // A null value means nothing is installed. An empty string means an install was found
        // without a version, and it gets a note that has no version number.
        string? installed = InstallerLogic.GetInstalledVersion();
        if (installed != null)
        {
            page.Children.Add(Body(installed.Length == 0
                ? "WeldeNor on jo asennettu; asennus päivittää sen."
                : $"Tälle tietokoneelle on asennettu WeldeNor {installed}; asennus päivittää sen."));
        }
        // A running instance only adds a warning here. Closing it is left to the install.
        if (InstallerLogic.CountRunningAppProcesses() > 0)
            page.Children.Add(Hint("WeldeNor on käynnissä, ja asennus sulkee sen. Tallenna keskeneräinen kuitti ensin."));

        page.Children.Add(SectionHeader("Lisenssiavain"));
        page.Children.Add(Body("Kirjoita tilausvahvistuksesta tai tilitoimistoltasi saamasi lisenssiavain."));
        // The key field and the ring share a row, so the ring turns next to the field during the
        // lookup.
        page.Children.Add(Row(_keyBox, _keyProgress));
        page.Children.Add(Hint(InvitationFlow.KeyStepPrivacyText));
        page.Children.Add(Hint(InvitationFlow.LaterInSettingsText));
        page.Children.Add(_keyInfo);
        page.Children.Add(Link("Käyttöehdot", InstallPaths.TermsPage));
        return page;
    }

    /// <summary>
    /// The async lambda fits the Action signature, so the click handler returns at the first await
    /// while the lookup continues.
    /// </summary>
    private void ShowKeyPage() =>
        ShowPage(_keyPage, ("Peruuta", Close, false), ("Jatka", async () => await ContinueFromKeyAsync(), true));

    private void ShowDetailsPage() =>
        ShowPage(_detailsPage, ("Takaisin", ShowKeyPage, false), ("Jatka", ContinueFromDetails, true));

    /// <summary>Looks the key up; the invitation decides the next page. A blank key installs without a licence.</summary>
    private async Task ContinueFromKeyAsync()
    {
        // Clears the notice of an earlier attempt before the new key is checked.
        Hide(_keyInfo);
        _typedKey = _keyBox.Text.Trim();
        // Earlier results are dropped, so a changed key can never reuse an old invitation or an
        // old details request.
        _lookup = null;
        _form = null;
        _detailsRequest = null;
        // A blank key skips the lookup. On the ready page, PreparedInvitation and _detailsRequest
        // are both null, so the install runs without activation.
        if (_typedKey.Length == 0)
        {
            ShowConfirmPage();
            return;
        }

        FormInvitation form;
        // Inputs are disabled during the network call, so a second Continue cannot start a
        // parallel lookup.
        SetInputEnabled(false);
        SetBusy(_keyProgress, true);
        try
        {
            _lookup = await new InvitationClient().LookupAsync(_typedKey);
            // Whether an invitation is still open is decided in Helsinki time.
            form = InvitationFlow.ForForm(_lookup, GartaRo.HelsinkiToday());
        }
        catch (Exception e)
        {
            // Any failure of the lookup or of ForForm becomes a StayOnKey error, so the switch
            // below handles it like a refused key.
            form = new FormInvitation(FormInvitationStep.StayOnKey, InvitationNoticeKind.Error,
                "Avaimen tarkistus epäonnistui: " + e.Message + " " + InvitationFlow.LaterInSettingsText);
        }
        finally
        {
            // Runs on success and on failure alike, so the page never stays locked after the
            // lookup.
            SetBusy(_keyProgress, false);
            SetInputEnabled(true);
        }

        // Stored before the switch, because ShowConfirmPage reads it through PreparedInvitation.
        _form = form;
        switch (form.Step)
        {
            case FormInvitationStep.Confirm:
                ShowConfirmPage();
                break;
            case FormInvitationStep.Details:
                ShowDetailsPage();
                // The notice is shown after the page switch. When the text is null, ShowNotice
                // hides the bar instead.
                ShowNotice(_detailsInfo, form.Kind, form.Text);
                break;
            default:
                // StayOnKey and any other step keep the key page open with the notice, and the
                // focus returns to the key for correction.
                ShowNotice(_keyInfo, form.Kind, form.Text);
                FocusField(ActivationField.Key);
                break;
        }
    }

    private void ContinueFromDetails()
    {
        // Takes the raw field texts. Validate returns a request on success, or null together with
        // the list of field errors.
        var form = new ActivationForm(_typedKey, _businessIdBox.Text, _nameBox.Text, _streetBox.Text,
            _postalCodeBox.Text, _cityBox.Text, _emailBox.Text, _phoneBox.Text);
        ActivationRequest? request = form.Validate(out IReadOnlyList<ActivationFieldError> errors);
        if (request == null)
        {
            // Every error message goes on its own line, and the focus goes to the field of the
            // first error.
            Show(_detailsInfo, InfoBarSeverity.Error, string.Join(Environment.NewLine, errors.Select(e => e.Message)));
            FocusField(errors[0].Field);
            return;
        }
        // The notice is closed before leaving, so a later return to this page does not show old
        // errors.
        Hide(_detailsInfo);
        _detailsRequest = request;
        ShowConfirmPage();
    }

    /// <summary>
    /// Reached after a blank key, after a Confirm lookup and after valid classic details, and it
    /// works out which of these it is from the stored state.
    /// </summary>
    private void ShowConfirmPage()
    {
        Hide(_confirmInfo);
        InvitationInfo? prepared = PreparedInvitation;
        // A code can be required only on the prepared path, because PreparedInvitation is null
        // everywhere else.
        bool codeRequired = prepared?.CodeRequired == true;
        // The summary shows the normalised key. If Normalize returns null, the trimmed typed text
        // is shown instead.
        string key = LicenseKey.Normalize(_typedKey) ?? _typedKey;

        _licenceSummary.Text = _typedKey.Length == 0
            ? "Asennetaan ilman lisenssiavainta. Avaimen voi ottaa käyttöön myöhemmin ohjelman asetuksissa (Asetukset → Tilaus)."
            : prepared != null
                ? $"Lisenssiavain {key} otetaan käyttöön tilitoimistosi valmistelemilla tiedoilla."
                : $"Lisenssiavain {key} otetaan käyttöön yritykselle {_detailsRequest?.BusinessId}.";
        // The invitation's own text appears only on the prepared path. With a null text,
        // ShowNotice hides the bar, so classic-path notices do not repeat here.
        ShowNotice(_confirmNotice, _form?.Kind ?? InvitationNoticeKind.Info, prepared != null ? _form?.Text : null);
        _codePanel.Visibility = codeRequired ? Visibility.Visible : Visibility.Collapsed;
        _confirmPrivacy.Text = InvitationFlow.ConfirmPrivacyText(codeRequired);
        // The privacy text, chosen by whether a code is needed, shows only when a key will be
        // sent.
        _confirmPrivacy.Visibility = _typedKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Back returns to the page that led here: details when a classic request exists, and
        // otherwise the key page.
        Action back = _detailsRequest != null ? ShowDetailsPage : ShowKeyPage;
        ShowPage(_confirmPage, ("Takaisin", back, false), ("Asenna", async () => await InstallAsync(), true));
    }

    /// <summary>The invitation whose ready page is shown, or null on the classic path and without a key.</summary>
    private InvitationInfo? PreparedInvitation =>
        _form?.Step == FormInvitationStep.Confirm && _typedKey.Length > 0 ? _lookup?.Info : null;

    /// <summary>Takes the licence into use first, so a refused key leaves the computer untouched, then installs.</summary>
    private async Task InstallAsync()
    {
        Hide(_confirmInfo);
        // The classic request is the starting point. It is null with a blank key and on the
        // prepared path, where the invitation supplies it instead.
        ActivationRequest? request = _detailsRequest;
        InvitationProcountor? procountor = null;
        // A required code is checked locally before anything goes to the network. A code error
        // keeps the user on this page.
        if (PreparedInvitation is { } info)
        {
            if (InvitationFlow.ValidateCode(info, _codeBox.Text, out string? code) is { } codeError)
            {
                Show(_confirmInfo, InfoBarSeverity.Warning, codeError);
                FocusField(ActivationField.Code);
                return;
            }
            // A null request means the prepared data cannot be used. _form is then replaced with
            // Details, so PreparedInvitation becomes null from here on.
            request = info.ToActivationRequest(_typedKey, code);
            procountor = info.Procountor;
            if (request == null)
            {
                // Valmisteltuja tietoja ei voitu käyttää: siirrytään klassiseen lomakkeeseen.
                _form = new FormInvitation(FormInvitationStep.Details, InvitationNoticeKind.Info, null);
                ShowDetailsPage();
                return;
            }
        }

        // Cleared, so that text from an earlier attempt cannot reach the result page of this run.
        _activationSummary = null;
        _doneText = null;
        // Without a request (a blank key), activation is skipped and RunAsync installs without a
        // licence.
        if (request != null)
        {
            ActivationResult? result = null;
            SetInputEnabled(false);
            SetBusy(_confirmProgress, true);
            try
            {
                result = await new LicenseActivationClient().ActivateAsync(request);
            }
            catch (Exception e)
            {
                // A thrown activation leaves result null, so the method returns below and the user
                // stays on the ready page to try again.
                Show(_confirmInfo, InfoBarSeverity.Error,
                    "Lisenssin käyttöönotto epäonnistui: " + e.Message + " " + InvitationFlow.LaterInSettingsText);
            }
            finally
            {
                SetBusy(_confirmProgress, false);
                SetInputEnabled(true);
            }
            if (result == null)
                return;
            // A refused activation stops before RunAsync, so nothing on the computer has been
            // touched.
            if (!result.IsSuccess)
            {
                ShowActivationFailure(result);
                return;
            }
            _activationSummary = InvitationFlow.ActivationSummary(result);
            _doneText = InvitationFlow.DoneText(procountor);
        }

        // The activated request is passed on, so that RunAsync can store the key after a
        // successful install.
        await RunAsync(request);
    }

    /// <summary>Shows a refused activation on the page of the field to fix.</summary>
    private void ShowActivationFailure(ActivationResult result)
    {
        // failure.Focus decides the page: Key leads to the key page, another field on the classic
        // path leads to details, and everything else stays on the ready page.
        ActivationFailure failure = InvitationFlow.ForActivationFailure(result);
        // The code field counts as shown only on the prepared path with the code panel visible.
        bool codeFieldShown = PreparedInvitation != null && _codePanel.Visibility == Visibility.Visible;
        // Without a code field on the form, the key must be looked up again to bring one.
        string text = failure.Focus == ActivationField.Code && !codeFieldShown
            ? failure.Text + " " + InvitationFlow.CodeInClassicFormText
            : failure.Text;

        // This is the default for a prepared invitation and for failures that have no field to
        // focus.
        InfoBar bar = _confirmInfo;
        if (failure.Focus == ActivationField.Key)
        {
            ShowKeyPage();
            bar = _keyInfo;
        }
        else if (PreparedInvitation == null && failure.Focus != null)
        {
            // The classic form: Back from the details page leads to the key page, whose Continue
            // looks the key up again.
            ShowDetailsPage();
            // The details page carries the notice there. Its Back button leads to the key page,
            // whose Continue looks the key up again.
            bar = _detailsInfo;
        }
        // The notice is shown after any page switch, so it lands on the page that is now visible.
        ShowNotice(bar, failure.Kind, text);
        if (failure.Focus is { } field)
            FocusField(field);
    }

    // ---- uninstall ---------------------------------------------------------------------------

    private void ShowUninstallPage()
    {
        // The version is added to the text only when it is non-empty, so a null or empty value
        // gives a sentence without a number.
        string? installed = InstallerLogic.GetInstalledVersion();
        var page = Stack(
            PageTitle("WeldeNorin poisto"),
            Body($"Poisto-ohjelma poistaa WeldeNorin{(string.IsNullOrEmpty(installed) ? string.Empty : " " + installed)}, " +
                 $"tulostimen \"{InstallPaths.PrinterName}\", Käynnistä-valikon kuvakkeen ja automaattiset päivitykset tältä tietokoneelta."));
        // Nothing installed still allows the run, which then removes any leftovers.
        if (!InstallerLogic.IsAnythingInstalled())
            page.Children.Add(Hint("WeldeNoria ei löytynyt tältä tietokoneelta; poisto siivoaa mahdolliset jäänteet."));
        if (InstallerLogic.CountRunningAppProcesses() > 0)
            page.Children.Add(Hint("WeldeNor on käynnissä, ja poisto sulkee sen."));
        page.Children.Add(_removeDataBox);
        page.Children.Add(Hint("Ilman tätä valintaa kuitit, asetukset ja lisenssi jäävät koneelle uudelleenasennusta varten."));
        // Remove passes a null licence, because there is nothing to activate or save when
        // uninstalling.
        ShowPage(page, ("Peruuta", Close, false), ("Poista", async () => await RunAsync(null), true));
    }

    // ---- progress and result -----------------------------------------------------------------

    /// <summary>Runs the install or uninstall off the UI thread; a licence taken into use is stored after a successful install.</summary>
    private async Task RunAsync(ActivationRequest? licence)
    {
        // Both values are read on the UI thread before Task.Run, because the worker must not touch
        // controls.
        bool uninstall = _options.Uninstall;
        bool removeData = _removeDataBox.IsChecked == true;
        // Set before the page changes, so the window cannot be closed from this point on.
        _busy = true;
        _progressTitle.Text = uninstall ? "Poistetaan WeldeNoria..." : "Asennetaan WeldeNoria...";
        _stepText.Text = string.Empty;
        _progressBar.Value = 0;
        _logBox.Text = string.Empty;
        // No buttons are passed, so the progress page has no button row and the user cannot start
        // another action.
        ShowPage(_progressPage);

        // The callbacks come from the worker thread.
        void OnStep(string text, int percent) => DispatcherQueue.TryEnqueue(() =>
        {
            _stepText.Text = text;
            _progressBar.Value = percent;
        });
        // Each callback posts its update to the UI thread. Lines reach the log box in the order
        // they were queued.
        void OnPercent(int percent) => DispatcherQueue.TryEnqueue(() => _progressBar.Value = percent);
        void OnLog(string line) => DispatcherQueue.TryEnqueue(() => _logBox.Text += line + Environment.NewLine);

        // The same three callbacks and log path are wrapped for either mode. The progress object
        // also exposes the log file path shown at the end.
        InstallerProgress progress = uninstall
            ? InstallerProgress.ForUninstall(OnStep, OnPercent, OnLog, _options.LogPath)
            : InstallerProgress.ForInstall(OnStep, OnPercent, OnLog, _options.LogPath);
        InstallerResult? result = null;
        Exception? failure = null;
        try
        {
            // Only the InstallerLogic call runs on the thread pool. The code after the await
            // continues in the window's context.
            result = await Task.Run(() => uninstall
                ? InstallerLogic.Uninstall(removeData, progress)
                : InstallerLogic.Install(progress));
            // The licence is stored only when Install returned without throwing, so a failed
            // install never leaves a saved key behind.
            if (licence != null)
                SaveLicence(licence, progress, result);
        }
        catch (Exception e)
        {
            // The full exception text goes to the log. The result page shows only its Message.
            failure = e;
            progress.Log("Virhe: " + e);
        }
        finally
        {
            // Cleared in finally, so that the window can be closed after success or failure.
            _busy = false;
        }
        ShowDone(result, failure, progress.LogFilePath);
    }

    /// <summary>
    /// A failed save does not fail the install: it is logged and added to result.Warnings for the
    /// result page.
    /// </summary>
    private static void SaveLicence(ActivationRequest licence, InstallerProgress progress, InstallerResult result)
    {
        try
        {
            // Writes the key and business ID from the activated request, and not the raw typed
            // text.
            MachineLicense.Write(licence.LicenseKey, licence.BusinessId);
            progress.Log("Lisenssiavain tallennettu tämän tietokoneen asetuksiin.");
        }
        catch (Exception e)
        {
            progress.Log("Lisenssiavaimen tallennus epäonnistui: " + e);
            result.Warnings.Add("Lisenssi otettiin käyttöön, mutta avainta ei voitu tallentaa tälle tietokoneelle. " +
                                "Kirjoita avain ohjelman asetuksiin (Asetukset → Tilaus).");
        }
    }

    /// <summary>
    /// Success needs both a result and no exception. Anything else shows a failure page.
    /// </summary>
    private void ShowDone(InstallerResult? result, Exception? failure, string? logPath)
    {
        bool uninstall = _options.Uninstall;
        // The page is reused, so the contents of an earlier run are removed first.
        _donePage.Children.Clear();
        if (failure == null && result != null)
        {
            _donePage.Children.Add(PageTitle(uninstall ? "WeldeNor on poistettu" : "WeldeNor on asennettu"));
            if (!uninstall)
            {
                _donePage.Children.Add(Body($"Avaa WeldeNor Käynnistä-valikosta. Kuitin saat ohjelmaan myös tulostamalla sen tulostimelle \"{InstallPaths.PrinterName}\"."));
                // A success notice appears only when a licence was activated in this run. The done
                // text, when there is one, is appended after a space.
                if (_activationSummary != null)
                    _donePage.Children.Add(Notice(InfoBarSeverity.Success, _doneText == null ? _activationSummary : _activationSummary + " " + _doneText));
            }
            // Warnings are separated by a blank line, so each one reads as its own paragraph.
            if (result.Warnings.Count > 0)
                _donePage.Children.Add(Notice(InfoBarSeverity.Warning, string.Join(Environment.NewLine + Environment.NewLine, result.Warnings)));
        }
        else
        {
            _donePage.Children.Add(PageTitle(uninstall ? "Poisto epäonnistui" : "Asennus epäonnistui"));
            // Shows the exception's message, or an empty string when there is no exception.
            _donePage.Children.Add(Notice(InfoBarSeverity.Error, failure?.Message ?? string.Empty));
            if (!uninstall)
            {
                // An unexpected exception leaves the state unknown, so it is reported as incomplete.
                FailureState state = failure is InstallerException installerException ? installerException.State : FailureState.Incomplete;
                // Maps the state to a sentence: Unchanged and RolledBack say the computer is as
                // before, and Incomplete or any other state asks to run the install again.
                _donePage.Children.Add(Body(state switch
                {
                    FailureState.Unchanged => "Tietokoneelle ei tehty muutoksia.",
                    FailureState.RolledBack => "Muutokset peruttiin, ja tietokone on samassa tilassa kuin ennen asennusta.",
                    _ => "Asennus jäi kesken, eikä edellistä tilaa voitu palauttaa kokonaan. Aja asennus uudelleen, kun syy on korjattu.",
                }));
            }
        }
        // The log path can be selected, so the user can copy it.
        if (logPath != null)
        {
            TextBlock log = Hint("Loki: " + logPath);
            log.IsTextSelectionEnabled = true;
            _donePage.Children.Add(log);
        }
        // Close is the only way on from here. A relocated uninstaller then deletes its directory
        // in the Closed handler.
        ShowPage(_donePage, ("Sulje", Close, true));
    }

    // ---- building blocks (as the application's settings pages) -------------------------------

    private void ShowPage(StackPanel page, params (string Text, Action OnClick, bool Accent)[] buttons)
    {
        // Each call replaces both the page and every button, so the buttons of the previous page
        // can never remain.
        _pageHost.Content = page;
        // Scrolls back to the top without animation, so a long page never opens halfway down.
        _pageHost.ChangeView(null, 0, null, true);
        _buttons.Children.Clear();
        foreach (var (text, onClick, accent) in buttons)
        {
            var button = new Button { Content = text, MinWidth = 110 };
            // The accent style is applied only when the resource exists. Otherwise the button
            // keeps the default look.
            if (accent && Application.Current.Resources.TryGetValue("AccentButtonStyle", out object? style))
                button.Style = style as Style;
            // The tuple's action runs on each click, and the button row has no other logic.
            button.Click += (_, _) => onClick();
            _buttons.Children.Add(button);
        }
    }

    private void SetInputEnabled(bool enabled)
    {
        // Disabling the host disables every control on the page at once. The buttons sit outside
        // it and are switched one by one.
        _pageHost.IsEnabled = enabled;
        foreach (Button button in _buttons.Children.OfType<Button>())
            button.IsEnabled = enabled;
    }

    private void FocusField(ActivationField field)
    {
        // Field values without a box map to null, and then nothing gets the focus.
        TextBox? box = field switch
        {
            ActivationField.Key => _keyBox,
            ActivationField.BusinessId => _businessIdBox,
            ActivationField.Name => _nameBox,
            ActivationField.Street => _streetBox,
            ActivationField.PostalCode => _postalCodeBox,
            ActivationField.City => _cityBox,
            ActivationField.Email => _emailBox,
            ActivationField.Phone => _phoneBox,
            ActivationField.Code => _codeBox,
            _ => null,
        };
        // Queued, so a page that was just shown is laid out before the focus moves.
        if (box != null)
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                box.Focus(FocusState.Programmatic);
                // The existing text is selected, so typing a correction replaces it.
                box.SelectAll();
            });
    }

    private void SetInitialSize()
    {
        try
        {
            // Uses the work area of the display the window is on, or of the primary display.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            // The size is capped at 820×860 and then centred. Example: a 1920×1040 area gives
            // 820×860 at X+550, Y+90. A 1366×728 area gives 820×728 at X+273, Y+0.
            int width = Math.Min(820, area.Width);
            int height = Math.Min(860, area.Height);
            AppWindow.Resize(new SizeInt32(width, height));
            AppWindow.Move(new PointInt32(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2));
        }
        catch
        {
            // Oletuskoko kelpaa, jos näytön tietoja ei saada.
        }
    }

    /// <summary>
    /// A null or empty text closes the bar. Warning and Error map to matching severities, and Info
    /// or any other kind maps to Informational.
    /// </summary>
    private static void ShowNotice(InfoBar bar, InvitationNoticeKind kind, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            Hide(bar);
            return;
        }
        Show(bar, kind switch
        {
            InvitationNoticeKind.Warning => InfoBarSeverity.Warning,
            InvitationNoticeKind.Error => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational,
        }, text);
    }

    /// <summary>
    /// Sets the severity and the message before opening, so the bar never appears with old content.
    /// </summary>
    private static void Show(InfoBar bar, InfoBarSeverity severity, string message)
    {
        bar.Severity = severity;
        bar.Message = message;
        bar.IsOpen = true;
    }

    private static void Hide(InfoBar bar) => bar.IsOpen = false;

    /// <summary>
    /// Starts closed and can be dismissed. Notice and the invitation bar turn dismissal off.
    /// </summary>
    private static InfoBar NewInfoBar() => new() { IsOpen = false, IsClosable = true, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// A fresh bar for the result page, open and not dismissible. It is not kept in a field.
    /// </summary>
    private static InfoBar Notice(InfoBarSeverity severity, string message)
    {
        InfoBar bar = NewInfoBar();
        bar.IsClosable = false;
        Show(bar, severity, message);
        return bar;
    }

    private static TextBlock PageTitle(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 4),
    };

    private static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Body(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Uses the theme's secondary text brush when the resource is found. Otherwise the foreground
    /// is set to null.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Application.Current.Resources.TryGetValue("TextFillColorSecondaryBrush", out object? brush) ? brush as Brush : null,
    };

    /// <summary>
    /// A missing placeholder becomes an empty string, so no field shows stray text.
    /// </summary>
    private static TextBox Field(string header, string? placeholder = null) => new()
    {
        Header = header,
        PlaceholderText = placeholder ?? string.Empty,
        MinWidth = 280,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// A URL that is not absolute gives a null NavigateUri: the link is still shown but leads
    /// nowhere.
    /// </summary>
    private static HyperlinkButton Link(string text, string url) => new()
    {
        Content = text,
        NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri : null,
        Padding = new Thickness(0),
    };

    /// <summary>
    /// Starts collapsed and inactive, so it takes up no space until SetBusy turns it on.
    /// </summary>
    private static ProgressRing Progress() => new()
    {
        Width = 20,
        Height = 20,
        IsActive = false,
        Visibility = Visibility.Collapsed,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Activity and visibility change together, so a hidden ring never keeps animating.
    /// </summary>
    private static void SetBusy(ProgressRing ring, bool busy)
    {
        ring.IsActive = busy;
        ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        // Rows place their children side by side with the same 8-pixel spacing that pages use
        // vertically.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (UIElement child in children)
            row.Children.Add(child);
        return row;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        // The width cap keeps text and fields narrower than the window, aligned to the left.
        var stack = new StackPanel { Spacing = 8, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (UIElement child in children)
            stack.Children.Add(child);
        return stack;
    }
}
