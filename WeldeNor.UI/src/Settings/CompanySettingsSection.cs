/*
 * Builds the settings panel for shared company settings, where a user imports a settings package
 * from a file, previews it and applies it, answers pending confirmations for settings they changed
 * themselves, and exports the current rules to a package file. ImportAsync parses the chosen file
 * and stores the package and its id in _imported and _importedId, and ShowPreview lays out the
 * merge plan. ApplyImported and DecidePending both turn checkbox ticks into accepted and declined
 * key sets and pass them to Services.ApplyCompanySettings through Run. Both apply paths are
 * refused while the host is busy or other rule edits are unsaved.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WeldeNor.Core;
using WeldeNor.Core.CompanySettings;
using WeldeNor.UI.Main;
using WeldeNor.UI.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Yrityksen asetussisältö: olemassa olevaan sisältöön liitetty paketin
/// esikatselu ja käyttöönotto, oman asetuksen vahvistuspyynnöt sekä viennin
/// napit.
/// </summary>
internal sealed class CompanySettingsSection
{
    /// <summary>
    /// Caps only the automatic-change bullets in the preview. For example, 15 automatic changes
    /// give 12 bullets plus one bullet for the remaining 3. Confirmation checkboxes are never
    /// capped.
    /// </summary>
    private const int MaxListedChanges = 12;

    public StackPanel Root { get; }

    private AppServices Services => _context.Services;

    private readonly SettingsContext _context;
    /// <summary>
    /// Host-supplied check. While it returns true, BlockedByUnsavedChanges refuses every apply.
    /// </summary>
    private readonly Func<bool> _isBusy;
    private readonly TextBlock _status = SettingsUi.Body(string.Empty);
    private readonly InfoBar _info = SettingsUi.InfoBar();

    private readonly StackPanel _pendingPanel;
    private readonly TextBlock _pendingHeader = SettingsUi.Label(string.Empty);
    private readonly StackPanel _pendingList = SettingsUi.Stack(2);
    private readonly InfoBar _pendingInfo = SettingsUi.InfoBar();
    private readonly Button _pendingApply;
    private readonly Button _pendingKeep;
    /// <summary>
    /// The pending object the confirmation list was last built from. It is compared by reference
    /// with Services.PendingCompanySettings to tell whether that object was replaced after the list
    /// was shown.
    /// </summary>
    private PendingCompanySettings? _shownPending;

    private readonly Button _importButton;
    private readonly StackPanel _previewPanel;
    private readonly TextBlock _previewHeader = SettingsUi.Label(string.Empty);
    private readonly TextBlock _previewSource = SettingsUi.Hint(string.Empty);
    private readonly InfoBar _previewWarning = SettingsUi.InfoBar();
    private readonly TextBlock _autoHeader = SettingsUi.Body("Nämä muutokset otetaan käyttöön:");
    private readonly StackPanel _autoList = SettingsUi.Stack(2);
    private readonly TextBlock _confirmHeader = SettingsUi.Body(string.Empty);
    private readonly StackPanel _confirmList = SettingsUi.Stack(2);
    private readonly InfoBar _previewInfo = SettingsUi.InfoBar();
    private readonly Button _previewApply;
    private readonly Button _previewCancel;
    /// <summary>
    /// Set together with _importedId only after a successful parse, and cleared together by
    /// HidePreview. ApplyImported does nothing unless both are set.
    /// </summary>
    private CompanySettingsPackage? _imported;
    private string? _importedId;

    /// <summary>
    /// Refresh fills this box only while it is blank, so a name the user typed survives later
    /// refreshes.
    /// </summary>
    private readonly TextBox _issuerBox = new()
    {
        Width = 360,
        HorizontalAlignment = HorizontalAlignment.Left,
        MaxLength = 200,
    };
    private readonly Button _exportButton;

    public CompanySettingsSection(SettingsContext context, Func<bool> isBusy)
    {
        _context = context;
        _isBusy = isBusy;

        _pendingApply = new Button { Content = "Ota valitut käyttöön", Style = SettingsUi.AccentButtonStyle };
        SettingsUi.WithToolTip(_pendingApply, "Korvaa valitut omat asetuksesi tilitoimiston tai yrityksen asetuksilla. " +
            "Valitsematta jätetyt säilyvät, eikä niitä kysytä uudelleen.");
        _pendingKeep = new Button { Content = "Pidä omat asetukseni" };
        SettingsUi.WithToolTip(_pendingKeep, "Omat asetuksesi säilyvät. Samoja muutoksia ei kysytä uudelleen; uusi muutos kysytään.");
        _pendingPanel = SettingsUi.Stack(6,
            _pendingHeader,
            SettingsUi.Body("Olet muuttanut näitä asetuksia itse, joten niitä ei korvattu ilman lupaasi. " +
                "Valitse muutokset, jotka otetaan käyttöön. Valitsematta jätetyt hylätään, ja omat asetuksesi säilyvät."),
            _pendingList,
            _pendingInfo,
            SettingsUi.Row(_pendingApply, _pendingKeep));
        // Stays hidden until RefreshPending finds a pending object.
        _pendingPanel.Visibility = Visibility.Collapsed;

        _importButton = new Button { Content = "Tuo asetukset tiedostosta…" };
        SettingsUi.WithToolTip(_importButton, "Avaa tilitoimistolta tai yrityksen pääkäyttäjältä saadun asetustiedoston (.p2asettings). " +
            "Näet muutokset ennen käyttöönottoa.");

        _previewApply = new Button { Content = "Ota käyttöön", Style = SettingsUi.AccentButtonStyle };
        SettingsUi.WithToolTip(_previewApply, "Ottaa paketin asetukset käyttöön. Omat asetuksesi korvataan vain valituilta osin.");
        _previewCancel = new Button { Content = "Peruuta" };
        SettingsUi.WithToolTip(_previewCancel, "Mitään ei oteta käyttöön.");
        _previewPanel = SettingsUi.Stack(6,
            _previewHeader, _previewSource, _previewWarning,
            _autoHeader, _autoList,
            _confirmHeader, _confirmList,
            _previewInfo,
            SettingsUi.Row(_previewApply, _previewCancel));
        _previewPanel.Visibility = Visibility.Collapsed;

        SettingsUi.WithToolTip(_issuerBox, "Nimi, joka näytetään asetukset saavalle käyttäjälle, " +
            "esimerkiksi tilitoimiston tai yrityksen nimi.");
        _exportButton = new Button { Content = "Vie yrityksen asetukset tiedostoon…" };
        SettingsUi.WithToolTip(_exportButton, "Tallentaa tämän koneen kulutyypit, aina ehdotettavan tilin, maksutapojen vastatilit " +
            "ja tallennustavan tiedostoon. Kululaskun saaja, IBAN ja kortit eivät tule mukaan.");

        Root = SettingsUi.Stack(8,
            SettingsUi.SectionHeader("Tilitoimiston tai yrityksen asetukset"),
            SettingsUi.Body("Tilitoimisto tai yrityksen pääkäyttäjä voi antaa yrityksen yhteiset tiliöintiasetukset: " +
                "kulutyypit, aina ehdotettavan tilin, maksutapojen vastatilit ja tallennustavan. Ne saadaan tiedostona " +
                "tai automaattisesti tilauksen mukana. Jos olet muuttanut jotain näistä asetuksista itse, " +
                "ohjelma kysyy ennen kuin korvaa sen. Kululaskun saaja, IBAN ja tunnetut kortit eivät koskaan siirry."),
            _status,
            _info,
            _pendingPanel,
            SettingsUi.Row(_importButton),
            _previewPanel,
            SettingsUi.Label("Antajan nimi"),
            _issuerBox,
            SettingsUi.Row(_exportButton));

        // With keepAll true, Choices puts every key in the declined set whatever its tick state.
        _pendingApply.Click += (_, _) => DecidePending(keepAll: false);
        _pendingKeep.Click += (_, _) => DecidePending(keepAll: true);
        _importButton.Click += async (_, _) => await ImportAsync();
        _previewApply.Click += (_, _) => ApplyImported();
        _previewCancel.Click += (_, _) => HidePreview();
        _exportButton.Click += async (_, _) => await ExportAsync();

        // Fills the status line, the default issuer name and any pending confirmations before the
        // section is first shown.
        Refresh();
    }

    public void Refresh()
    {
        // On a load error the status line is blanked rather than showing stale text.
        var rules = _context.LoadRules(out var error);
        _status.Text = error is null
            ? CompanySettingsText.Status(rules!.AppliedCompanySettings)
            : string.Empty;
        if (string.IsNullOrWhiteSpace(_issuerBox.Text))
        {
            _issuerBox.Text = DefaultIssuer() ?? string.Empty;
        }
        RefreshPending();
    }

    /// <summary>
    /// Tries three sources in order: the sponsor name when the licence tier is ProHome and the name
    /// is non-empty, then Services.CompanyName, then the stored company name read through SafeRead.
    /// It returns null if all of them give nothing.
    /// </summary>
    private string? DefaultIssuer()
    {
        var status = Services.LicenseStatus;
        if (status.Tier == Core.Licensing.LicenseTier.ProHome)
        {
            var sponsor = status.Sponsor?.Name;
            if (!string.IsNullOrEmpty(sponsor))
                return sponsor;
        }
        return Services.CompanyName ?? SafeRead(AppSettings.GetProcountorCompanyName);
    }

    /// <summary>
    /// Rebuilding the checkboxes would clear the user's ticks, so the list is rebuilt only when the
    /// pending object changed, when the list is empty, or when force is set.
    /// </summary>
    private void RefreshPending(bool force = false)
    {
        var pending = Services.PendingCompanySettings;
        // A pending object with zero confirmations leaves the list empty, so it is rebuilt on
        // every call; that is harmless.
        if (!force && ReferenceEquals(pending, _shownPending) && _pendingList.Children.Count > 0)
            return;
        _shownPending = pending;

        _pendingList.Children.Clear();
        SettingsUi.Hide(_pendingInfo);
        if (pending is null)
        {
            _pendingPanel.Visibility = Visibility.Collapsed;
            return;
        }
        _pendingHeader.Text = $"{CompanySettingsText.IssuerName(pending.Package.Issuer)} päivitti asetuksia: " +
            $"{CompanySettingsText.Changes(pending.Confirmations.Count)} odottaa vahvistustasi";
        foreach (var change in pending.Confirmations)
            _pendingList.Children.Add(ChangeBox(change));
        _pendingPanel.Visibility = Visibility.Visible;
    }

    private void DecidePending(bool keepAll)
    {
        SettingsUi.Hide(_pendingInfo);
        // Nothing was shown, so there is nothing to decide.
        if (_shownPending is not { } pending)
            return;
        // The pending object was replaced while the user was choosing. The list is rebuilt and the
        // stale ticks are discarded instead of being applied to different changes. The user is
        // told only if something is still pending.
        if (!ReferenceEquals(pending, Services.PendingCompanySettings))
        {
            RefreshPending(force: true);
            if (_shownPending is not null)
                SettingsUi.Show(_pendingInfo, InfoBarSeverity.Informational,
                    "Tilitoimiston tai yrityksen muutokset päivittyivät sillä välin. Tarkista valinnat ja yritä uudelleen.");
            return;
        }
        if (BlockedByUnsavedChanges(_pendingInfo))
            return;
        var (accepted, declined) = Choices(_pendingList, keepAll);
        // Applies the exact package object that was shown, under its own stored id and the current
        // rules company key.
        Run(() => Services.ApplyCompanySettings(pending.Package, pending.PackageId,
            "valtenor.ai", accepted, declined, _context.RulesCompanyKey));
    }

    private async Task ImportAsync()
    {
        SettingsUi.Hide(_info);
        // Clears any earlier imported package before the picker opens, so cancelling the picker
        // leaves nothing to apply.
        HidePreview();
        try
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            };
            picker.FileTypeFilter.Add(".p2asettings");
            picker.FileTypeFilter.Add(".json");
            // Desktop WinUI pickers need an owner window handle before they can be shown.
            // GetActiveWindow supplies the active window of the calling thread.
            InitializeWithWindow.Initialize(picker, GetActiveWindow());
            var file = await picker.PickSingleFileAsync();
            if (file is null)
                return;

            // Rejects files over 1,048,576 bytes before reading them, so an oversized file is
            // never loaded into memory.
            if (new System.IO.FileInfo(file.Path).Length > 1048576)
            {
                SettingsUi.Show(_info, InfoBarSeverity.Error, "Tiedosto on liian suuri asetuspaketiksi.",
                    heading: "Asetuksia ei tuotu");
                return;
            }
            var bytes = await System.IO.File.ReadAllBytesAsync(file.Path);
            // Parse signals failure with null. The generic message covers a failure that reports
            // no error text.
            var parsed = CompanySettingsPackage.Parse(bytes, out var error);
            if (parsed is null)
            {
                SettingsUi.Show(_info, InfoBarSeverity.Error, error ?? "Tiedostoa ei voitu lukea.",
                    heading: "Asetuksia ei tuotu");
                return;
            }
            _imported = parsed;
            // The id is derived from the raw file bytes, not from the parsed object.
            _importedId = CompanySettingsPackage.IdOf(bytes);
            ShowPreview(parsed);
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Settings.Ylläpito] Asetuspaketin tuonti: {ex.GetType().Name}: {ex.Message}");
            SettingsUi.Show(_info, InfoBarSeverity.Error, $"Tiedostoa ei voitu lukea: {ex.Message}",
                heading: "Asetuksia ei tuotu");
        }
    }

    private void ShowPreview(CompanySettingsPackage package)
    {
        var rules = _context.LoadRules(out var loadError);
        if (loadError is not null)
        {
            SettingsUi.Show(_info, InfoBarSeverity.Error, SettingsUi.FriendlyLoadError("Tiliöintisääntöjen tiedosto", loadError),
                heading: "Asetuksia ei tuotu");
            return;
        }
        // The plan is built from the rules as loaded at preview time. It splits the package into
        // automatic changes and changes that need confirmation because the user edited those
        // settings.
        var plan = CompanySettingsMerger.Plan(rules!, package);

        _previewHeader.Text = $"Asetuspaketti: {CompanySettingsText.Source(package)}";
        _previewSource.Text = CompanySettingsText.PreviouslyDeclined(plan.PreviouslyDeclined) ?? string.Empty;
        // The previously-declined hint is shown only when the plan counts at least one.
        _previewSource.Visibility = plan.PreviouslyDeclined > 0 ? Visibility.Visible : Visibility.Collapsed;

        SettingsUi.Hide(_previewInfo);
        // CompanyMismatch yields warning text or null. Only a mismatch shows the warning; applying
        // is still allowed.
        if (CompanySettingsText.CompanyMismatch(package, _context.RulesCompanyKey) is { } mismatch)
            SettingsUi.Show(_previewWarning, InfoBarSeverity.Warning, mismatch, heading: "Eri yritys");
        else
            SettingsUi.Hide(_previewWarning);

        _autoList.Children.Clear();
        var automatic = plan.Automatic;
        foreach (var change in automatic.Take(MaxListedChanges))
            _autoList.Children.Add(SettingsUi.Bullet(change.Description));
        if (automatic.Count > MaxListedChanges)
            _autoList.Children.Add(SettingsUi.Bullet($"ja {CompanySettingsText.Changes(automatic.Count - MaxListedChanges)} lisää"));
        _autoHeader.Visibility = automatic.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _autoList.Visibility = automatic.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _confirmList.Children.Clear();
        var confirmations = plan.Confirmations;
        // This header text is fixed and is only shown or hidden.
        _confirmHeader.Text = "Olet muuttanut näitä asetuksia itse. Valitse, korvataanko ne paketin arvoilla; valitsematta jätetyt hylätään, ja omat asetuksesi säilyvät:";
        foreach (var change in confirmations)
            _confirmList.Children.Add(ChangeBox(change));
        _confirmHeader.Visibility = confirmations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _confirmList.Visibility = confirmations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // When nothing differs, the automatic header is reused for a "nothing to change" message
        // and forced visible even though its list is hidden. The else branch restores the normal
        // text that an earlier preview may have replaced.
        if (plan.Changes.Count == 0)
        {
            _autoHeader.Text = "Asetuksesi vastaavat jo pakettia. Mitään ei tarvitse muuttaa.";
            _autoHeader.Visibility = Visibility.Visible;
        }
        else
            _autoHeader.Text = "Nämä muutokset otetaan käyttöön:";

        _previewPanel.Visibility = Visibility.Visible;
        // Queued at low priority so scrolling happens after the new content is laid out. The
        // boolean result of TryEnqueue is ignored.
        _ = _context.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => _previewPanel.StartBringIntoView());
    }

    private void ApplyImported()
    {
        SettingsUi.Hide(_previewInfo);
        if (_imported is not { } package || _importedId is not { } id)
            return;
        if (BlockedByUnsavedChanges(_previewInfo))
            return;
        // Unlike the pending panel, the preview has no keep-all button, so only ticked boxes are
        // accepted.
        var (accepted, declined) = Choices(_confirmList, keepAll: false);
        Run(() => Services.ApplyCompanySettings(package, id,
            "file", accepted, declined, _context.RulesCompanyKey));
    }

    private void HidePreview()
    {
        // Also used as the cancel action. Dropping the package here prevents ApplyImported from
        // acting on a preview the user closed.
        _imported = null;
        _importedId = null;
        SettingsUi.Hide(_previewInfo);
        _previewPanel.Visibility = Visibility.Collapsed;
        _autoList.Children.Clear();
        _confirmList.Children.Clear();
    }

    private async Task ExportAsync()
    {
        SettingsUi.Hide(_info);
        // Unsaved edits are refused first so the exported file matches the saved rules. A missing
        // delegate counts as no unsaved edits.
        if (_context.HasUnsavedRuleChanges?.Invoke() == true)
        {
            SettingsUi.Show(_info, InfoBarSeverity.Warning,
                "Tallenna ensin muut asetusmuutokset, jotta ne tulevat mukaan tiedostoon.",
                heading: "Asetuksia ei viety");
            return;
        }
        var rules = _context.LoadRules(out var loadError);
        if (loadError is not null)
        {
            SettingsUi.Show(_info, InfoBarSeverity.Error, SettingsUi.FriendlyLoadError("Tiliöintisääntöjen tiedosto", loadError),
                heading: "Asetuksia ei viety");
            return;
        }
        try
        {
            // Falls back to the service company name when the rules have no company key. The same
            // key feeds both the package and the suggested file name.
            var companyKey = _context.RulesCompanyKey ?? Services.CompanyName;
            // A single timestamp is used for both the package and the file name so the two agree.
            var now = DateTimeOffset.Now;
            var package = CompanySettingsPackage.FromRules(rules!, _issuerBox.Text, companyKey, now);

            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(
                    CompanySettingsPackage.SuggestedFileName(companyKey, now)),
            };
            picker.FileTypeChoices.Add("WeldeNor-asetukset", [".p2asettings"]);
            InitializeWithWindow.Initialize(picker, GetActiveWindow());
            var file = await picker.PickSaveFileAsync();
            if (file is null)
                return;

            // Writes to the path the user confirmed, replacing any existing file there.
            await System.IO.File.WriteAllBytesAsync(file.Path, package.ToJsonBytes());
            SettingsUi.Show(_info, InfoBarSeverity.Success, CompanySettingsText.ExportSummary(package, file.Name),
                heading: "Asetukset viety");
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Settings.Ylläpito] Asetusten vienti: {ex.GetType().Name}: {ex.Message}");
            SettingsUi.Show(_info, InfoBarSeverity.Error, $"Tiedostoa ei voitu tallentaa: {ex.Message}",
                heading: "Asetuksia ei viety");
        }
    }

    private static CheckBox ChangeBox(CompanySettingChange change)
    {
        // The key in Tag is what Choices reads back. Boxes start unticked, so an untouched change
        // is declined.
        var box = new CheckBox
        {
            Content = change.Description,
            Tag = change.Key,
            IsChecked = false,
        };
        return SettingsUi.WithToolTip(box,
            "Valitse, jos haluat korvata oman asetuksesi tällä arvolla.");
    }

    /// <summary>
    /// Sorts each checkbox whose Tag is a string into exactly one of the two sets; boxes without a
    /// string Tag are skipped. Example: box A ticked and box B unticked with keepAll false gives
    /// accepted {A} and declined {B}. With keepAll true it gives declined {A, B}. Duplicate keys
    /// collapse because the sets compare keys ordinally.
    /// </summary>
    private static (System.Collections.Generic.HashSet<string> Accepted, System.Collections.Generic.HashSet<string> Declined) Choices(
        Panel list, bool keepAll)
    {
        var accepted = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var declined = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var box in list.Children.OfType<CheckBox>())
        {
            if (box.Tag is not string key)
                continue;
            if (!keepAll && box.IsChecked == true)
                accepted.Add(key);
            else
                declined.Add(key);
        }
        return (accepted, declined);
    }

    /// <summary>
    /// The busy check comes first, so a busy host shows the wait message even when edits are also
    /// unsaved. The warning is shown in the given InfoBar so it appears next to the button that was
    /// pressed.
    /// </summary>
    private bool BlockedByUnsavedChanges(InfoBar near)
    {
        if (_isBusy())
        {
            SettingsUi.Show(near, InfoBarSeverity.Informational,
                "Odota, että käynnissä oleva toiminto päättyy, ja yritä sitten uudelleen.");
            return true;
        }
        // A null delegate or a false result both let the apply proceed.
        if (_context.HasUnsavedRuleChanges?.Invoke() != true)
            return false;
        SettingsUi.Show(near, InfoBarSeverity.Warning,
            "Tallenna tai peru ensin muut asetusmuutokset. Asetusten käyttöönotto lataa asetusikkunan uudelleen.",
            heading: "Asetuksia ei otettu käyttöön");
        return true;
    }

    /// <summary>
    /// On success the preview is cleared before reporting. If the apply throws, the preview and the
    /// ticks stay in place so the user can try again, and the error always goes to the top InfoBar.
    /// </summary>
    private void Run(Func<CompanySettingsApplyResult> apply)
    {
        try
        {
            var result = apply();
            HidePreview();
            var message = CompanySettingsText.Result(result);
            // When the host provides a full reload, the success notice is handed to it, which
            // reloads the settings window. Otherwise this section shows the message and refreshes
            // itself, which also rebuilds the pending list.
            if (_context.ReloadAll is { } reload)
                reload(new SettingsNotice("yllapito", InfoBarSeverity.Success,
                    "Asetukset päivitetty", message));
            else
            {
                SettingsUi.Show(_info, InfoBarSeverity.Success, message, heading: "Asetukset päivitetty");
                Refresh();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Settings.Ylläpito] Asetuspaketin käyttöönotto: {ex.GetType().Name}: {ex.Message}");
            SettingsUi.Show(_info, InfoBarSeverity.Error, $"Asetuksia ei voitu ottaa käyttöön: {ex.Message}",
                heading: "Asetuksia ei otettu käyttöön");
        }
    }

    /// <summary>
    /// Win32 call returning the active window attached to the calling thread's message queue, used
    /// as the owner of the file pickers.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetActiveWindow();
    /// <summary>
    /// Turns any exception from the reader into null so DefaultIssuer can fall through to an empty
    /// issuer name.
    /// </summary>
    private static string? SafeRead(Func<string> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return null;
        }
    }
}
