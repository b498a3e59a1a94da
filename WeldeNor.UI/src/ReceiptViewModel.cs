/*
 * Holds the state of the main window's receipt form and moves one receipt through load, edit and
 * save. LoadAsync runs the load on the UI thread. StartReceipt clears the form and increments a
 * load version, and every awaited step compares its captured version with the current one so that
 * results from a replaced receipt are dropped. A loaded receipt is extracted under a time limit,
 * completed from settings by PrepareAsync, placed on the form by Fill and then checked against
 * Procountor's open periods and unfinished ledger. Edits go through EditReceipt or SetEdited,
 * which mark the form dirty and revalidate it. SaveAsync uses the journal for duplicate checks,
 * records a save attempt before sending to Procountor, then records or discards that attempt
 * depending on how the call ended.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.Models;
using WeldeNor.Procountor;
using WeldeNor.UI.Main;
using WeldeNor.UI.Services;

namespace WeldeNor.UI;

/// <summary>
/// Pääikkunan kuittilomakkeen tila. Lukee PDF:n tekoälytunnistuksella lomakkeelle, tarkistaa sen
/// (<see cref="ReceiptValidator"/>) ja tallentaa sen Procountoriin kuittihistorian
/// (<see cref="ProcountorSaveJournal"/>) kautta. Ei käytä WinRT-tyyppejä: esikatselun osoite on
/// <see cref="System.Uri"/>, ja ikkuna muuntaa sen itse.
/// </summary>
public sealed class ReceiptViewModel : IShellState, INotifyPropertyChanged
{
    /// <summary>Tunnistuksen enimmäiskesto; sen jälkeen kuitti täytetään käsin.</summary>
    private static readonly TimeSpan ExtractionTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// One journal per view model, used for duplicate lookup, save attempts, pending attachments
    /// and deleting inbox PDFs.
    /// </summary>
    private readonly ProcountorSaveJournal _journal = new();

    /// <summary>Tulostimen kuittikansion PDF:t, jotka poistetaan, kun ikkuna piilotetaan tai suljetaan.</summary>
    private readonly HashSet<string> _inboxPdfsToDelete = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Journal entries whose PDF still waits for upload in the current environment; reloaded by
    /// RefreshPendingAttachments and set to an empty list when the journal cannot be read.
    /// </summary>
    private IReadOnlyList<ProcountorSaveJournalEntry> _pendingAttachments = [];
    /// <summary>
    /// Reset to the first pending option on every refresh, so after an upload the next waiting
    /// entry is selected.
    /// </summary>
    private PendingAttachmentOption? _selectedPendingAttachment;
    /// <summary>
    /// One option per calendar month of Procountor's open periods, built in CheckProcountorAsync;
    /// empty while the periods are unknown.
    /// </summary>
    private IReadOnlyList<PeriodOption> _periodOptions = [];
    private IReadOnlyList<VatStatusOption> _vatStatusOptions = [];
    private bool _startNewLedger;
    /// <summary>
    /// Set after a successful save and handed out once by TakeCardSuggestion; StartReceipt clears
    /// it.
    /// </summary>
    private SavedCardEntry? _cardSuggestion;
    /// <summary>
    /// Errors from the latest posting-rule and saved-card loads; UpdateSettingsLoadWarning joins
    /// the two into SettingsLoadWarning.
    /// </summary>
    private string? _rulesLoadError;
    private string? _cardsLoadError;
    /// <summary>
    /// Stays false until RefreshEnabledExpenseTypes runs, and it is passed to every validation.
    /// </summary>
    private bool _hasEnabledExpenseTypes;

    /// <summary>True while the view model itself fills the lines, so their changes are not edits.</summary>
    private bool _filling;

    /// <summary>
    /// Full path of the form's PDF, or null when the form is empty; HasPdf, the file name and the
    /// preview URI all derive from it.
    /// </summary>
    private string? _pdfPath;
    /// <summary>
    /// Only DisablePdfPreview changes this, and only to false; StartReceipt does not reset it, so
    /// once the preview is off it stays off for this view model.
    /// </summary>
    private bool _isPdfPreviewAvailable = true;
    private string? _pdfPreviewTransientErrorMessage;
    /// <summary>
    /// The receipt record is replaced through with-expressions. Payment method, currency, purchase
    /// date and lines are kept in their own fields and merged back into the record only when
    /// saving.
    /// </summary>
    private ReceiptData? _receipt;
    private string? _paymentMethod;
    private string? _currency;
    private DateTime? _purchaseDate;
    private bool _isLoading;
    private bool _isSaving;
    private bool _isDirty;
    private string _statusMessage = string.Empty;
    private StatusSeverity _statusSeverity;
    private string? _startupWarning;
    private string? _settingsLoadWarning;
    private string _validationSummary = string.Empty;
    private bool _hasValidationErrors;
    private string? _ledgerCheckMessage;
    private string? _periodNotice;
    private bool _showCloseAfterSave;
    /// <summary>
    /// Incremented by StartReceipt. An async load or Procountor check keeps the value it started
    /// with and applies its result only while the two still match.
    /// </summary>
    private int _receiptLoadVersion;
    private string? _licenseBadgeText;
    private string? _sponsorLogoPath;
    private bool _isExpenseClaimAllowed;
    private bool _isAiExtractionAvailable;

    /// <summary>Procountorin avoimet kirjanpitokaudet latauksen ajalta; null, kun niitä ei tiedetä.</summary>
    private ProcountorFiscalPeriods? _fiscalPeriods;

    /// <summary>
    /// Reads AppServices.Current, so the services must be initialized before construction, which
    /// App.OnLaunched does first.
    /// </summary>
    public ReceiptViewModel()
    {
        // The extractor's warning (privacy notice not accepted, no AI key) is the startup warning
        // the user can close.
        _startupWarning = AppServices.Current.ExtractorWarning;
        // The pending list depends on the Procountor client's environment key, so it is ready
        // before any receipt is opened.
        RefreshPendingAttachments();
        RefreshVatStatusOptions();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LicenseProblemDetected;

    /// <summary>Ikkunan vahvistuskysely; null, kun ikkunaa ei ole.</summary>
    public Func<ConfirmationRequest, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// The lines themselves are not part of _receipt. Property changes on a line mark the form
    /// dirty through the handler attached in NewLine, except while _filling is set.
    /// </summary>
    public ObservableCollection<ReceiptLineViewModel> Lines { get; } = new();

    public string? PdfPath => _pdfPath;

    public string? PdfFileName => _pdfPath is null ? null : Path.GetFileName(_pdfPath);

    public bool HasPdf => _pdfPath is not null;

    /// <summary>
    /// The path is always made full before it is stored, so the Uri constructor receives an
    /// absolute path and yields a file URI.
    /// </summary>
    public Uri? PdfPreviewUri => _pdfPath is null ? null : new Uri(_pdfPath);

    public bool IsPdfPreviewAvailable => _isPdfPreviewAvailable;

    public bool HasPdfPreviewTransientError => !string.IsNullOrEmpty(_pdfPreviewTransientErrorMessage);

    public string PdfPreviewTransientErrorMessage => _pdfPreviewTransientErrorMessage ?? string.Empty;

    /// <summary>Luettu kuitti; null, kun lomakkeella ei ole kuittia.</summary>
    public ReceiptData? Receipt => _receipt;

    public bool HasReceipt => _receipt is not null;

    public string? VendorName
    {
        get => _receipt?.VendorName;
        // Without a loaded receipt EditReceipt returns early, so the value is dropped.
        set => EditReceipt(r => r with { VendorName = value });
    }

    /// <summary>Tallennustavan valintanapit: muistiotosite tai kululasku.</summary>
    public bool IsMemo
    {
        // Also true when there is no receipt, because a null SaveMode is not ExpenseClaim.
        get => _receipt?.SaveMode != SaveMode.ExpenseClaim;
        set
        {
            // A false value is ignored. Only the radio button that becomes checked sets the mode,
            // so an unchecked button never overrides that choice.
            if (value)
            {
                EditReceipt(r => r with { SaveMode = SaveMode.Memo });
            }
        }
    }

    public bool IsExpenseClaim
    {
        // False when there is no receipt.
        get => _receipt?.SaveMode == SaveMode.ExpenseClaim;
        set
        {
            if (value)
            {
                EditReceipt(r => r with { SaveMode = SaveMode.ExpenseClaim });
            }
        }
    }

    /// <summary>Muistio tallennetaan uuteen tositteeseen, vaikka kauden muistiotosite olisi kesken.</summary>
    public bool StartNewLedger
    {
        get => _startNewLedger;
        // Uses Set rather than SetEdited, so toggling it neither marks the form dirty nor
        // revalidates it; SaveAsync passes it on to CreateReceiptAsync.
        set => Set(ref _startNewLedger, value);
    }

    /// <summary>Procountorin avointen kausien kuukaudet.</summary>
    public IReadOnlyList<PeriodOption> PeriodOptions => _periodOptions;

    /// <summary>Valittu kirjauskausi; null, kun kausi on ostopäivän kuukausi.</summary>
    public PeriodOption? SelectedPeriod
    {
        // A receipt without an override has null year and month, so no option matches and the
        // getter returns null; the same happens with no receipt, since the first comparison
        // already fails.
        get => _periodOptions.FirstOrDefault(o => o.Year == _receipt?.OverridePeriodYear && o.Month == _receipt.OverridePeriodMonth);
        set
        {
            // A combo box whose list is replaced sends null; that is no choice.
            if (value is not null)
            {
                // Writes year and month together, so this setter never leaves a half-set override.
                EditReceipt(r => r with { OverridePeriodYear = value.Year, OverridePeriodMonth = value.Month });
            }
        }
    }

    public IReadOnlyList<VatTreatmentOption> VatTreatmentOptions => VatTreatmentOption.All;

    /// <summary>Verokäsittelyn vaihto laskee rivit uudelleen niin, että maksettu summa säilyy.</summary>
    public VatTreatmentOption? SelectedVatTreatment
    {
        // Treatment and purchase type together pick the option through KeyOf, so two options can
        // share a treatment and differ in purchase type.
        get => _receipt is { } r ? VatTreatmentOption.All.FirstOrDefault(o => o.Key == VatTreatmentOption.KeyOf(r.VatTreatment, r.PurchaseType)) : null;
        set
        {
            // Choosing the option that is already selected returns here, so the lines are not
            // recalculated a second time.
            if (value is null || _receipt is not { } receipt || value == SelectedVatTreatment)
            {
                return;
            }
            // The current lines are converted from the old treatment to the new one, with the
            // purchase date and the printed gross total as inputs.
            var lines = ReceiptVatTreatmentChange.Recalculate(Lines.Select(l => l.ToReceiptLine()).ToList(),
                receipt.VatTreatment, value.Value, _purchaseDate, receipt.PrintedGrossTotal);
            // An option without a purchase type keeps the receipt's current one. Passing the lines
            // makes EditReceipt refill the form after _receipt has taken the new treatment.
            EditReceipt(r => r with { VatTreatment = value.Value, PurchaseType = value.PurchaseType ?? r.PurchaseType }, lines);
        }
    }

    public IReadOnlyList<VatStatusOption> VatStatusOptions => _vatStatusOptions;

    public VatStatusOption? SelectedVatStatus
    {
        // The automatic option has a null Id, so it matches a receipt whose VatStatusId is null.
        get => _receipt is null ? null : _vatStatusOptions.FirstOrDefault(o => o.Id == _receipt.VatStatusId);
        set
        {
            if (value is not null)
            {
                // Choosing the automatic option writes a null VatStatusId back to the receipt.
                EditReceipt(r => r with { VatStatusId = value.Id });
            }
        }
    }

    /// <summary>Kasvaa jokaisella avauksella ja tyhjennyksellä.</summary>
    public int ReceiptLoadVersion => _receiptLoadVersion;

    public string? PaymentMethod
    {
        get => _paymentMethod;
        set => SetEdited(ref _paymentMethod, value);
    }

    public string? Currency
    {
        get => _currency;
        set
        {
            // The dependent currency properties are raised only when the value really changed.
            if (SetEdited(ref _currency, value))
            {
                OnPropertyChanged(nameof(IsForeignCurrency));
                OnPropertyChanged(nameof(CurrencyWarningText));
            }
        }
    }

    public DateTime? PurchaseDate
    {
        get => _purchaseDate;
        set
        {
            // Recomputed against the periods already fetched; nothing new is asked from
            // Procountor.
            if (SetEdited(ref _purchaseDate, value))
            {
                UpdatePeriodNotice();
            }
        }
    }

    /// <summary>
    /// False without a PDF. An empty currency counts as EUR, and " usd " normalizes to "USD", which
    /// is foreign.
    /// </summary>
    public bool IsForeignCurrency => HasPdf && NormalizedCurrency != ReceiptCurrencyConversion.Eur;

    public string CurrencyWarningText => IsForeignCurrency ? ReceiptValidator.CurrencyMessage(NormalizedCurrency) : string.Empty;

    /// <summary>Tekoälyn ja valuuttamuunnoksen huomiot kuitista.</summary>
    public string? ReviewNotes => _receipt?.Notes;

    public bool ShowExpenseClaimInfo => _receipt?.SaveMode == SaveMode.ExpenseClaim;

    public string? LedgerCheckMessage
    {
        get => _ledgerCheckMessage;
        private set => Set(ref _ledgerCheckMessage, value);
    }

    public string? PeriodNotice
    {
        get => _periodNotice;
        private set => Set(ref _periodNotice, value);
    }

    public string ValidationSummary => _validationSummary;

    public bool HasValidationErrors => _hasValidationErrors;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (Set(ref _isLoading, value))
            {
                // IsBusy depends on both flags, so it is raised whenever either one changes.
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (Set(ref _isSaving, value))
            {
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    /// <summary>
    /// AddLine, SaveAsync and RetryAttachmentAsync refuse to start while this is true.
    /// </summary>
    public bool IsBusy => _isLoading || _isSaving;

    public bool IsDirty
    {
        get => _isDirty;
        private set => Set(ref _isDirty, value);
    }

    public string StatusMessage => _statusMessage;

    public StatusSeverity StatusSeverity => _statusSeverity;

    public string? StartupWarning
    {
        get => _startupWarning;
        set => Set(ref _startupWarning, value);
    }

    /// <summary>Asetustiedostojen (tiliöintisäännöt, tunnetut kortit) latausvirheet.</summary>
    public string? SettingsLoadWarning => _settingsLoadWarning;

    public bool HasPendingAttachments => _pendingAttachments.Count > 0;

    /// <summary>
    /// Raised together with HasPendingAttachments in RefreshPendingAttachments.
    /// </summary>
    public bool CanRetryAttachment => HasPendingAttachments;

    public IReadOnlyList<PendingAttachmentOption> PendingAttachmentOptions { get; private set; } = [];

    /// <summary>Liite, jonka "Lähetä liite uudelleen" lähettää.</summary>
    public PendingAttachmentOption? SelectedPendingAttachment
    {
        get => _selectedPendingAttachment;
        set
        {
            // Null is ignored, so the chosen entry stays set until the next refresh picks the
            // first option again.
            if (value is not null)
            {
                Set(ref _selectedPendingAttachment, value);
            }
        }
    }

    /// <summary>
    /// With three waiting entries the third arm produces the message beginning with "3".
    /// </summary>
    public string PendingAttachmentsMessage => _pendingAttachments.Count switch
    {
        0 => string.Empty,
        1 => "Yhden tallennetun tositteen kuitti-PDF odottaa liittämistä Procountoriin.",
        var count => $"{count} tallennetun tositteen kuitti-PDF:t odottavat liittämistä Procountoriin."
    };

    /// <summary>Tallennus päättyi varoitukseen, joten ikkuna jää auki sulkemisnapin kanssa.</summary>
    public bool ShowCloseAfterSave
    {
        get => _showCloseAfterSave;
        private set => Set(ref _showCloseAfterSave, value);
    }

    public string? LicenseBadgeText
    {
        get => _licenseBadgeText;
        set => Set(ref _licenseBadgeText, value);
    }

    public string? SponsorLogoPath
    {
        get => _sponsorLogoPath;
        set => Set(ref _sponsorLogoPath, value);
    }

    public bool IsExpenseClaimAllowed
    {
        get => _isExpenseClaimAllowed;
        set
        {
            // The expense-claim permission is a validation input, so any change reruns the check.
            if (Set(ref _isExpenseClaimAllowed, value))
            {
                Validate();
            }
        }
    }

    public bool IsAiExtractionAvailable
    {
        get => _isAiExtractionAvailable;
        set
        {
            // A rebuilt extractor brings its own warning, or none once recognition works.
            if (Set(ref _isAiExtractionAvailable, value))
            {
                // The warning is read again only when availability actually flips.
                StartupWarning = AppServices.Current.ExtractorWarning;
            }
        }
    }

    /// <summary>
    /// Null or blank gives the EUR constant; " sek" gives "SEK". SaveAsync stores the same
    /// normalized value.
    /// </summary>
    private string NormalizedCurrency
        => string.IsNullOrWhiteSpace(_currency) ? ReceiptCurrencyConversion.Eur : _currency.Trim().ToUpperInvariant();

    public void SetStatus(string message, StatusSeverity severity)
    {
        // A null message becomes empty, so StatusMessage never returns null.
        _statusMessage = message ?? string.Empty;
        _statusSeverity = severity;
        OnPropertyChanged(nameof(StatusSeverity));
        OnPropertyChanged(nameof(StatusMessage));
    }

    public void SetStatusMessage(string message) => SetStatus(message, StatusSeverity.Informational);

    /// <summary>Lukee PDF:n tunnistuksella lomakkeelle. Ajetaan aina UI-säikeessä.</summary>
    public Task LoadAsync(string pdfPath, CancellationToken cancellationToken = default)
        => MainWindow.EnqueueAsync(() => LoadOnUiAsync(pdfPath, cancellationToken));

    /// <summary>
    /// Starts a new receipt, extracts it, fills the form and then runs the Procountor checks. Each
    /// step after an await is tied to the version that StartReceipt returned.
    /// </summary>
    private async Task LoadOnUiAsync(string pdfPath, CancellationToken cancellationToken)
    {
        // Clearing first bumps the version, so any load still running drops its result.
        var version = StartReceipt(Path.GetFullPath(pdfPath));
        // Captured locally so the later awaits keep using this receipt's path.
        var path = _pdfPath!;
        var services = AppServices.Current;
        IsLoading = true;
        SetStatus("Luetaan kuitin tietoja…", StatusSeverity.Informational);
        try
        {
            ReceiptData receipt;
            var (message, severity) = ("Kuitti luettu. Tarkista tiedot ennen tallennusta.", StatusSeverity.Informational);
            // The linked source cancels on the caller's token or after ExtractionTimeout,
            // whichever comes first.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(ExtractionTimeout);
                try
                {
                    // Only a completed extraction is reported as a successful scan.
                    receipt = await services.Processing.LoadAndExtractAsync(path, timeout.Token);
                    services.ReportScan(ScanResult.Succeeded, null);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter lets a cancellation by the caller pass through unreported. Any
                    // other failure, including the timeout, is classified, and
                    // timeout.IsCancellationRequested tells the classifier when the limit was hit.
                    var failure = ExtractionErrorClassifier.Classify(exception, timeout.IsCancellationRequested, ExtractionTimeout);
                    // Only the exception's type name and message reach the log.
                    AppLog.Error($"[ReceiptViewModel] Tunnistus epäonnistui ({failure.Code}): {exception.GetType().Name}: {exception.Message}");
                    services.ReportScan(ScanResult.Failed, failure.Code);
                    // Raised so the window can react to a licence problem; the form still
                    // continues with an empty receipt.
                    if (failure.IsLicenseProblem)
                    {
                        LicenseProblemDetected?.Invoke(this, EventArgs.Empty);
                    }
                    // The receipt is then filled in by hand.
                    receipt = new ReceiptData();
                    (message, severity) = (failure.UserMessage, failure.Severity);
                }
            }
            // Also runs for the empty receipt after a failed extraction, so the default save mode
            // still applies.
            receipt = await PrepareAsync(receipt);
            // A newer load or a clear has replaced this receipt, so its result is dropped; the
            // finally block then also leaves IsLoading to the newer load.
            if (version != _receiptLoadVersion)
            {
                return;
            }
            Fill(receipt);
            SetStatus(message, severity);
            // Cleared before the Procountor check, so the form can be edited while that check
            // runs.
            IsLoading = false;
            await CheckProcountorAsync(receipt, version);
        }
        finally
        {
            // A newer load owns the flag once it has started.
            if (version == _receiptLoadVersion)
            {
                // Also clears the flag when extraction preparation throws, unless a newer load has
                // started.
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Täydentää tunnistetun kuitin asetuksista: oletustallennustapa, tunnetun kortin maksutapa ja
    /// ulkomaisen valuutan muunnos euroiksi Procountorin päiväkurssilla.
    /// </summary>
    private async Task<ReceiptData> PrepareAsync(ReceiptData receipt)
    {
        // Rules are per company. A DefaultSaveMode that does not parse as a SaveMode leaves the
        // receipt's mode as it is.
        var rules = PostingRules.Load(AppSettings.GetProcountorCompanyName());
        // Every rules load records its error, so a broken rules file shows up in
        // SettingsLoadWarning.
        NotePostingRulesLoaded();
        if (Enum.TryParse<SaveMode>(rules.DefaultSaveMode, out var mode))
        {
            receipt = receipt with { SaveMode = mode };
        }

        if (receipt.CardLast4Digits is { Length: > 0 } digits)
        {
            var cards = SavedCards.Load();
            NoteSavedCardsLoaded();
            // The digits are normalized before lookup; a card that is not known leaves the
            // extracted payment method.
            if (SavedCards.FindByLast4(cards, SavedCards.NormalizeLast4(digits)) is { } card)
            {
                receipt = receipt with { PaymentMethod = card.PaymentMethod };
            }
        }

        // Conversion needs a purchase date for the daily rate. A null rate leaves the receipt in
        // its own currency, and so does an exception.
        if (ReceiptCurrencyConversion.NeedsConversion(receipt) && receipt.PurchaseDate is { } day)
        {
            try
            {
                if (await AppServices.Current.Procountor.GetExchangeRateAsync(receipt.Currency, day) is { } rate)
                {
                    // Only the converted receipt is kept from the conversion result.
                    receipt = ReceiptCurrencyConversion.ToEur(receipt, rate.Rate, rate.Day).Receipt;
                }
            }
            catch (Exception exception)
            {
                // The receipt stays in its own currency; validation tells how to go on.
                AppLog.Error($"[ReceiptViewModel] Valuuttakurssia ei saatu: {exception.GetType().Name}: {exception.Message}");
            }
        }
        return receipt;
    }

    /// <summary>
    /// Kertoo, lisätäänkö kuitti Procountorissa jo keskeneräiseen kauden muistiotositteeseen, ja
    /// hakee avoimet kirjanpitokaudet ostopäivän tarkistukseen.
    /// </summary>
    private async Task CheckProcountorAsync(ReceiptData receipt, int version)
    {
        // Periods are fetched before the ledger check, so a failure in HasUnfinishedLedgerAsync
        // still keeps the periods already read.
        string? ledger = null;
        ProcountorFiscalPeriods? periods = null;
        try
        {
            periods = await AppServices.Current.Procountor.GetFiscalPeriodsAsync();
            if (await AppServices.Current.Procountor.HasUnfinishedLedgerAsync(receipt))
            {
                ledger = "Procountorissa on kesken tämän kauden muistiotosite: kuitti lisätään siihen uusina riveinä.";
            }
        }
        catch (ProcountorConfigurationException)
        {
            // No connection yet: the status line already tells how to set it up.
        }
        catch (Exception exception)
        {
            AppLog.Error($"[ReceiptViewModel] Keskeneräisen tositteen haku: {exception.GetType().Name}: {exception.Message}");
        }
        // Results of a replaced receipt are dropped, as in LoadOnUiAsync.
        if (version == _receiptLoadVersion)
        {
            LedgerCheckMessage = ledger;
            _fiscalPeriods = periods;
            // Every open period is expanded to its months. For 1 November 2024 to 28 February 2025
            // the count is (2025 - 2024) * 12 + 2 - 11 + 1 = 4, giving November to February;
            // Distinct, by PeriodOption's equality, then drops months that several periods share.
            _periodOptions = periods?.OpenPeriods
                .SelectMany(p => Enumerable.Range(0, (p.End.Year - p.Start.Year) * 12 + p.End.Month - p.Start.Month + 1)
                    .Select(i => p.Start.AddMonths(i)))
                .Select(month => new PeriodOption(month.Year, month.Month)).Distinct().ToList() ?? [];
            OnPropertyChanged(nameof(PeriodOptions));
            // The new options may now match an override the receipt already carries, so the
            // selection is raised again.
            OnPropertyChanged(nameof(SelectedPeriod));
            UpdatePeriodNotice();
        }
    }

    /// <summary>Huomauttaa, kun ostopäivä ei osu mihinkään Procountorin avoimeen kauteen.</summary>
    private void UpdatePeriodNotice()
    {
        // No notice while the periods or the date are unknown. Both period ends are inclusive and
        // only the date part is compared, so 28 February is inside a period that ends on 28
        // February.
        PeriodNotice = _fiscalPeriods is { } periods && _purchaseDate is { } date
            && !periods.OpenPeriods.Any(p => p.Start <= date.Date && date.Date <= p.End)
                ? $"Ostopäivän {DecimalInput.FormatDate(date)} kausi ei ole Procountorissa avoinna kirjauksille. "
                    + "Tarkista ostopäivä tai avaa kausi Procountorissa ennen tallennusta."
                : null;
    }

    /// <summary>Vie kuitin lomakkeelle; lomake on sen jälkeen muokkaamaton.</summary>
    private void Fill(ReceiptData receipt)
    {
        // Fields are set directly instead of through their setters, so filling neither marks the
        // form dirty nor validates once per field. _receipt is set before FillLines because
        // NewLine reads its VAT treatment.
        _receipt = receipt;
        _paymentMethod = receipt.PaymentMethod;
        _currency = receipt.Currency;
        _purchaseDate = receipt.PurchaseDate;
        FillLines(receipt.Lines);
        OnPropertyChanged(nameof(PaymentMethod));
        OnPropertyChanged(nameof(Currency));
        OnPropertyChanged(nameof(IsForeignCurrency));
        OnPropertyChanged(nameof(CurrencyWarningText));
        OnPropertyChanged(nameof(PurchaseDate));
        OnPropertyChanged(nameof(ReviewNotes));
        RaiseReceiptFields();
        // A freshly filled form counts as unedited; Validate then runs once over the complete
        // form.
        IsDirty = false;
        Validate();
    }

    private void FillLines(IEnumerable<ReceiptLine> lines)
    {
        // Setting the properties of each new line fires its change handler; this flag keeps those
        // changes from counting as edits.
        _filling = true;
        try
        {
            Lines.Clear();
            foreach (var line in lines)
            {
                // NewLine attaches the dirty handler and the paid-amount mode of the current
                // treatment.
                var item = NewLine();
                item.ExpenseTypeId = line.ExpenseTypeId;
                item.ExpenseTypeName = line.ExpenseTypeName ?? string.Empty;
                item.Description = line.Description ?? string.Empty;
                item.Amount = line.Amount;
                item.VatPercent = line.VatPercent;
                Lines.Add(item);
            }
        }
        finally
        {
            // Cleared in finally, so an exception while filling does not leave edits ignored.
            _filling = false;
        }
    }

    /// <summary>Käyttäjän muutos kuitin tietoihin; rivit vaihtuvat, kun ne annetaan.</summary>
    private void EditReceipt(Func<ReceiptData, ReceiptData> change, IReadOnlyList<ReceiptLine>? lines = null)
    {
        // Nothing happens without a receipt or when the change yields an equal receipt, so
        // re-setting a value leaves the form clean.
        if (_receipt is not { } receipt || change(receipt) is not { } edited || edited == receipt)
        {
            return;
        }
        _receipt = edited;
        // Lines are refilled after _receipt changes, so new line view models take the new
        // treatment's paid-amount mode.
        if (lines is not null)
        {
            FillLines(lines);
        }
        RaiseReceiptFields();
        IsDirty = true;
        Validate();
    }

    private void RaiseReceiptFields()
    {
        // Every property that reads _receipt is raised, because any edit can change any of them.
        foreach (var name in new[]
        {
            nameof(Receipt), nameof(HasReceipt), nameof(VendorName), nameof(IsMemo), nameof(IsExpenseClaim),
            nameof(ShowExpenseClaimInfo), nameof(SelectedPeriod), nameof(SelectedVatTreatment), nameof(SelectedVatStatus)
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Aloittaa uuden kuitin annetulla PDF:llä (tai ilman) ja palauttaa sen latausversion.</summary>
    private int StartReceipt(string? pdfPath)
    {
        // Incremented first, so an awaiting load or check already sees a different version.
        _receiptLoadVersion++;
        _pdfPath = pdfPath;
        _receipt = null;
        _paymentMethod = null;
        _currency = null;
        _purchaseDate = null;
        _cardSuggestion = null;
        _fiscalPeriods = null;
        _startNewLedger = false;
        _filling = true;
        Lines.Clear();
        _filling = false;
        _pdfPreviewTransientErrorMessage = null;
        foreach (var name in new[]
        {
            nameof(ReceiptLoadVersion), nameof(PdfPath), nameof(PdfFileName), nameof(HasPdf), nameof(PdfPreviewUri),
            nameof(HasPdfPreviewTransientError), nameof(PdfPreviewTransientErrorMessage), nameof(PaymentMethod),
            nameof(Currency), nameof(IsForeignCurrency), nameof(CurrencyWarningText), nameof(PurchaseDate),
            nameof(ReviewNotes), nameof(StartNewLedger)
        })
        {
            OnPropertyChanged(name);
        }
        RaiseReceiptFields();
        // Notices from the previous receipt are cleared along with its data.
        LedgerCheckMessage = null;
        PeriodNotice = null;
        ShowCloseAfterSave = false;
        IsDirty = false;
        // With no receipt, validation yields no issues, so the error flag and the summary are
        // cleared.
        Validate();
        return _receiptLoadVersion;
    }

    /// <summary>Tyhjentää lomakkeen ja näyttää annetun ohjeen tilarivillä.</summary>
    public void ClearReceipt(string statusMessage)
    {
        // The version bump also makes a load that is still running discard its result.
        StartReceipt(null);
        SetStatus(statusMessage, StatusSeverity.Informational);
    }

    /// <summary>True, kun tallennettu kuitti on yhä lomakkeella (ei avattu toista eikä tyhjennetty).</summary>
    public bool IsSameReceiptAfterSave(int savedLoadVersion) => HasPdf && savedLoadVersion == _receiptLoadVersion;

    /// <summary>Lisää tyhjän rivin; null, kun lomaketta ei voi muokata.</summary>
    public ReceiptLineViewModel? AddLine()
    {
        // Lines can be added only to a loaded receipt and not during loading or saving.
        if (_receipt is null || IsBusy)
        {
            return null;
        }
        var line = NewLine();
        Lines.Add(line);
        IsDirty = true;
        Validate();
        return line;
    }

    private ReceiptLineViewModel NewLine()
    {
        var line = new ReceiptLineViewModel();
        // Without a receipt the line uses the Auto treatment's paid-amount mode.
        line.SetPaidAmountExcludesVat(ReceiptMath.PaidAmountExcludesVat(_receipt?.VatTreatment ?? ReceiptVatTreatment.Auto));
        // Any property change on the line counts as an edit unless the view model is filling.
        line.PropertyChanged += (_, _) =>
        {
            if (!_filling)
            {
                IsDirty = true;
                Validate();
            }
        };
        return line;
    }

    /// <summary>
    /// Marks the form dirty and revalidates only when the value really changed.
    /// </summary>
    private bool SetEdited<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!Set(ref field, value, propertyName))
        {
            return false;
        }
        IsDirty = true;
        Validate();
        return true;
    }

    /// <summary>Tarkistaa lomakkeen ja päivittää yhteenvedon.</summary>
    private void Validate()
    {
        // Stays empty when there is no receipt, so an empty form shows no errors.
        IReadOnlyList<ValidationIssue> issues = [];
        if (_receipt is { } receipt)
        {
            // PDF existence is checked on disk at each validation, so a file deleted after loading
            // is caught.
            issues = ReceiptValidator.Validate(new ReceiptValidationInput(
                PdfExists: _pdfPath is not null && File.Exists(_pdfPath),
                VendorName: receipt.VendorName,
                PurchaseDate: _purchaseDate,
                Mode: receipt.SaveMode,
                PaymentMethod: _paymentMethod,
                ExpenseClaimAllowed: _isExpenseClaimAllowed,
                VatTreatment: receipt.VatTreatment,
                Lines: Lines.Select(l => l.ToValidationInput()).ToList(),
                HasEnabledExpenseTypes: _hasEnabledExpenseTypes,
                CountryCode: receipt.VendorCountry,
                // Receipts are posted with deductible VAT, so the company is VAT liable.
                VatLiable: true,
                Currency: _currency,
                PrintedGrossTotal: receipt.PrintedGrossTotal));
        }
        // Only Error-level issues block saving; warnings still appear in the summary.
        _hasValidationErrors = issues.Any(i => i.Level == ValidationLevel.Error);
        _validationSummary = string.Join("\n", issues.Select(i => i.Message));
        OnPropertyChanged(nameof(HasValidationErrors));
        OnPropertyChanged(nameof(ValidationSummary));
    }

    /// <summary>
    /// Tallentaa kuitin Procountoriin. Kysyy ensin, jos sama kuitti löytyy kuittihistoriasta.
    /// Palauttaa true, kun tosite tallentui (liite voi silti odottaa uutta lähetystä).
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // Nothing is saved during another operation or without both a receipt and a PDF.
        if (IsBusy || _receipt is null || _pdfPath is null)
        {
            return false;
        }
        // Validated again here because the PDF or the settings may have changed since the last
        // edit.
        Validate();
        if (_hasValidationErrors)
        {
            SetStatus("Kuittia ei tallennettu: korjaa lomakkeen virheet ensin.", StatusSeverity.Error);
            return false;
        }

        var services = AppServices.Current;
        var pdfPath = _pdfPath;
        // The form's lines are copied now; later edits do not affect this save.
        var lines = Lines.Select(l => l.ToReceiptLine()).ToList();
        // The separately held fields are merged back in, and the currency is normalized so that an
        // empty value is saved as EUR.
        var receipt = _receipt with
        {
            PaymentMethod = _paymentMethod,
            Currency = NormalizedCurrency,
            PurchaseDate = _purchaseDate,
            Lines = lines
        };
        // The gross total comes from the lines and serves as the duplicate key and the journal
        // value.
        var gross = ReceiptRounding.GrossTotal(lines, receipt.VatTreatment);
        // An empty key stands for no configured environment, both here and in
        // RefreshPendingAttachments.
        var environmentKey = services.Procountor.EnvironmentKey ?? string.Empty;

        string sha;
        IReadOnlyList<ProcountorSaveJournalEntry> duplicates;
        try
        {
            // The PDF hash and the receipt details are matched against the history; read errors
            // stop the save before anything is sent.
            sha = ProcountorSaveJournal.ComputeFileSha256(pdfPath);
            duplicates = _journal.FindDuplicates(sha, receipt.VendorName, receipt.PurchaseDate, gross, receipt.Currency);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus("Kuittia ei tallennettu: " + exception.Message, StatusSeverity.Error);
            return false;
        }
        // Only the first duplicate is shown. Without a confirmation callback the save counts as
        // declined.
        if (duplicates.Count > 0)
        {
            var confirm = ConfirmAsync;
            if (confirm is null || !await confirm(new ConfirmationRequest(
                "Tallennetaanko uudelleen?",
                SaveFeedbackFormatter.FormatDuplicateQuestion(duplicates[0]),
                "Tallenna silti")))
            {
                SetStatus("Tallennus peruttiin.", StatusSeverity.Informational);
                return false;
            }
        }

        IsSaving = true;
        SetStatus("Tallennetaan Procountoriin…", StatusSeverity.Informational);
        try
        {
            ProcountorSaveJournalEntry attempt;
            try
            {
                // The attempt is written before Procountor is called, so a crash during the call
                // leaves a trace that later duplicate checks find. The ids of the confirmed
                // duplicates go with it.
                attempt = _journal.BeginSaveAttempt(sha, receipt, gross, environmentKey, duplicates.Select(d => d.Id).ToList(), pdfPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                SetStatus("Kuittia ei tallennettu: " + exception.Message, StatusSeverity.Error);
                return false;
            }

            ProcountorSaveResult result;
            try
            {
                // The stream is disposed when the call ends, whether it succeeds or fails.
                await using var pdf = File.OpenRead(pdfPath);
                result = await services.Procountor.CreateReceiptAsync(receipt, lines, pdf, _startNewLedger);
            }
            catch (Exception exception)
            {
                AppLog.Error($"[ReceiptViewModel] Tallennus epäonnistui: {exception.GetType().Name}: {exception.Message}");
                // Only a failure known to have left nothing in Procountor drops the attempt; any
                // other stays in the history as uncertain, so the next save asks first.
                var nothingSaved = exception is ProcountorApiException { OutcomeUnknown: false }
                    or ProcountorConfigurationException or ProcountorValidationException or VoucherException or IOException or ArgumentException;
                // API errors carry their own text for the user; other exceptions use their
                // message.
                var message = exception is ProcountorApiException api ? api.UserMessage : exception.Message;
                if (nothingSaved)
                {
                    // A failed discard is only logged, and the status below is still shown.
                    TryDiscard(attempt.Id);
                    SetStatus("Kuittia ei tallennettu: " + message, StatusSeverity.Error);
                }
                else
                {
                    // The attempt stays in the history as uncertain, so the next save of the same
                    // receipt asks first.
                    SetStatus("Tallennus epäonnistui: " + message
                        + " Tarkista Procountorista, tallentuiko tosite, ennen kuin yrität uudelleen.", StatusSeverity.Error);
                }
                return false;
            }

            var (feedback, severity) = SaveFeedbackFormatter.FormatSaveResult(result);
            try
            {
                // The earlier attempt is completed under its own id with the result from
                // Procountor.
                _journal.Record(sha, receipt, gross, result, pdfPath, environmentKey, attempt.Id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("[ReceiptViewModel] Tallennusta ei voitu kirjata kuittihistoriaan: " + exception.Message);
                // The voucher is saved even when the journal write fails, so the method still
                // returns true with a warning.
                feedback += " Tallennusta ei voitu kirjata kuittihistoriaan: " + exception.Message;
                severity = StatusSeverity.Warning;
            }
            IsDirty = false;
            // Any result other than Success keeps the window open with a close button.
            ShowCloseAfterSave = severity != StatusSeverity.Success;
            // Only PDFs in a printer inbox folder are scheduled for deletion;
            // DeletePendingInboxPdfs removes them later.
            if (InboxPdfPolicy.IsInInbox(pdfPath, InboxDirectories()))
            {
                _inboxPdfsToDelete.Add(pdfPath);
            }
            // The suggestion is computed from the saved receipt, so it reflects the payment method
            // actually used.
            _cardSuggestion = SuggestCard(receipt);
            // The saved result may leave its attachment waiting, so the pending list is read
            // again.
            RefreshPendingAttachments();
            SetStatus(feedback, severity);
            return true;
        }
        finally
        {
            // Runs on every path once IsSaving has been set, including the early returns inside.
            IsSaving = false;
        }
    }

    private void TryDiscard(string attemptId)
    {
        try
        {
            // Removes an attempt that Procountor is known not to have kept.
            _journal.DiscardSaveAttempt(attemptId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("[ReceiptViewModel] Tallennusyritystä ei voitu poistaa kuittihistoriasta: " + exception.Message);
        }
    }

    /// <summary>Lähettää valitun tallennetun tositteen odottavan kuitti-PDF:n uudelleen, tositetta toistamatta.</summary>
    public async Task RetryAttachmentAsync()
    {
        // Requires a selected pending entry and no running operation.
        if (IsBusy || _selectedPendingAttachment?.Entry is not { } entry)
        {
            return;
        }
        IsSaving = true;
        SetStatus("Lähetetään kuitti-PDF:ää Procountoriin…", StatusSeverity.Informational);
        string? error = null;
        try
        {
            // Reads the PDF from the path stored in the journal; this is why inbox PDFs with
            // pending attachments are kept.
            await using var pdf = File.OpenRead(entry.PdfPath);
            await AppServices.Current.Procountor.RetryAttachmentAsync(entry.ToSaveResult(), pdf);
            // Marked only after the upload succeeded; a failure leaves the entry pending.
            _journal.MarkAttachmentUploaded(entry.Id);
        }
        catch (Exception exception)
        {
            AppLog.Error($"[ReceiptViewModel] Liitteen uudelleenlähetys: {exception.GetType().Name}: {exception.Message}");
            error = exception is ProcountorApiException api ? api.UserMessage : exception.Message;
        }
        finally
        {
            IsSaving = false;
            // Refreshed in either case, so the list and selection match the journal afterwards.
            RefreshPendingAttachments();
        }
        if (error is null)
        {
            SetStatus("Kuitti-PDF liitettiin tositteeseen.", StatusSeverity.Success);
        }
        else
        {
            SetStatus("Kuitti-PDF:n lähetys epäonnistui: " + error + " Tosite on tallessa – lähetä vain liite uudelleen.", StatusSeverity.Error);
        }
    }

    private void RefreshPendingAttachments()
    {
        try
        {
            // Only entries of the current environment are listed.
            _pendingAttachments = _journal.GetPendingAttachments(AppServices.Current.Procountor.EnvironmentKey ?? string.Empty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("[ReceiptViewModel] Odottavia liitteitä ei voitu lukea: " + exception.Message);
            _pendingAttachments = [];
        }
        PendingAttachmentOptions = _pendingAttachments.Select(e => new PendingAttachmentOption(e)).ToList();
        // Set directly rather than through the setter, so a refresh can also clear the selection
        // when nothing is pending.
        _selectedPendingAttachment = PendingAttachmentOptions.FirstOrDefault();
        OnPropertyChanged(nameof(PendingAttachmentOptions));
        OnPropertyChanged(nameof(SelectedPendingAttachment));
        OnPropertyChanged(nameof(PendingAttachmentsMessage));
        OnPropertyChanged(nameof(CanRetryAttachment));
        OnPropertyChanged(nameof(HasPendingAttachments));
    }

    /// <summary>
    /// Ehdotus kortin muistamisesta: kortti ei ole vielä tunnettu, korttilistassa on tilaa ja
    /// kortin viimeiset kuitit on tallennettu samalla maksutavalla.
    /// </summary>
    private SavedCardEntry? SuggestCard(ReceiptData receipt)
    {
        try
        {
            // A suggestion needs card digits and a payment method.
            if (receipt.CardLast4Digits is not { Length: > 0 } digits || string.IsNullOrWhiteSpace(receipt.PaymentMethod))
            {
                return null;
            }
            var last4 = SavedCards.NormalizeLast4(digits);
            var cards = SavedCards.Load();
            NoteSavedCardsLoaded();
            // Nothing is suggested when the digits do not normalize to four characters, when the
            // card list could not be read, when the card is already known or when four cards are
            // already saved; with three saved cards the check continues.
            if (last4.Length != 4 || SavedCards.LastLoadError != null
                || SavedCards.FindByLast4(cards, last4) != null || (cards.Cards?.Count ?? 0) >= 4)
            {
                return null;
            }
            // The save is counted in the card history only after all these checks pass; true means
            // the last SuggestAfter saves used this method.
            return CardHistory.RecordSave(last4, receipt.PaymentMethod)
                ? new SavedCardEntry { Last4Digits = last4, PaymentMethod = receipt.PaymentMethod }
                : null;
        }
        catch (Exception exception)
        {
            // Any failure only means no suggestion, so it cannot fail a save that already went
            // through.
            AppLog.Error("[ReceiptViewModel] Korttiehdotus: " + exception.Message);
            return null;
        }
    }

    /// <summary>Antaa tallennuksen jälkeisen korttiehdotuksen kerran.</summary>
    public SavedCardEntry? TakeCardSuggestion()
    {
        var suggestion = _cardSuggestion;
        // Cleared so that the suggestion is given only once.
        _cardSuggestion = null;
        return suggestion;
    }

    /// <summary>Toteuttaa käyttäjän valinnan korttiehdotukseen. Ei koske lomakkeen tilaan.</summary>
    public void ResolveCardSuggestion(SavedCardEntry suggestion, CardSuggestionChoice choice)
    {
        // Dismissed writes nothing, so the suggestion can come again after later saves.
        switch (choice)
        {
            case CardSuggestionChoice.Remember:
                var config = SavedCards.Load();
                // An unreadable card list is not overwritten.
                if (SavedCards.LastLoadError is { } error)
                {
                    // Thrown to the caller, so the window can report that the card was not
                    // remembered.
                    throw new IOException(error);
                }
                // A card that is already known is not added a second time.
                if (SavedCards.FindByLast4(config, suggestion.Last4Digits) is null)
                {
                    config.Cards ??= new List<SavedCardEntry>();
                    config.Cards.Add(suggestion);
                    SavedCards.Save(config);
                }
                break;
            case CardSuggestionChoice.Never:
                CardHistory.Never(suggestion.Last4Digits);
                break;
        }
    }

    /// <summary>Maksutavan näyttönimi valitun yrityksen tiliöintisäännöistä.</summary>
    public string PaymentMethodLabel(string paymentMethod)
    {
        // The payment method is matched case-insensitively; without a non-blank label the raw
        // method is returned.
        var rules = PostingRules.Load(AppSettings.GetProcountorCompanyName());
        NotePostingRulesLoaded();
        var label = rules.PaymentMethods?.FirstOrDefault(p =>
            string.Equals(p.PaymentMethod, paymentMethod, StringComparison.OrdinalIgnoreCase))?.Label;
        return string.IsNullOrWhiteSpace(label) ? paymentMethod : label;
    }

    /// <summary>Kirjaa tiliöintisääntöjen viimeisimmän latauksen virheen asetusvaroitukseen.</summary>
    public void NotePostingRulesLoaded()
    {
        _rulesLoadError = PostingRules.LastLoadError;
        UpdateSettingsLoadWarning();
    }

    /// <summary>Kirjaa tunnettujen korttien viimeisimmän latauksen virheen asetusvaroitukseen.</summary>
    public void NoteSavedCardsLoaded()
    {
        _cardsLoadError = SavedCards.LastLoadError;
        UpdateSettingsLoadWarning();
    }

    private void UpdateSettingsLoadWarning()
    {
        // Blank errors are skipped, and two errors are joined on separate lines.
        var warning = string.Join("\n", new[] { _rulesLoadError, _cardsLoadError }.Where(e => !string.IsNullOrWhiteSpace(e)));
        if (warning.Length == 0)
        {
            warning = null;
        }
        // Raised only when the combined text changes.
        if (!string.Equals(warning, _settingsLoadWarning, StringComparison.Ordinal))
        {
            _settingsLoadWarning = warning;
            OnPropertyChanged(nameof(SettingsLoadWarning));
        }
    }

    /// <summary>Lukee valitun yrityksen käytössä olevat kulutyypit uudelleen ja tarkistaa lomakkeen.</summary>
    public void RefreshEnabledExpenseTypes()
    {
        // Any enabled expense type account is enough; Validate then runs with the new flag.
        var rules = PostingRules.Load(AppSettings.GetProcountorCompanyName());
        NotePostingRulesLoaded();
        _hasEnabledExpenseTypes = rules.ExpenseTypeAccounts.Any(a => a.IsEnabled);
        Validate();
    }

    /// <summary>Lukee ympäristön tallennetut ALV-tilat valintoihin; automaattinen valinta on ensin.</summary>
    public void RefreshVatStatusOptions()
    {
        // The automatic option comes first with a null Id; a stored status without a description
        // shows its name.
        _vatStatusOptions =
        [
            new VatStatusOption(null, "Automaattinen (ALV-asetusten mukaan)"),
            .. ProcountorVatStatusConfigProvider.Load().Statuses.Select(s => new VatStatusOption(s.Id, s.Description ?? s.Name)),
        ];
        OnPropertyChanged(nameof(VatStatusOptions));
        OnPropertyChanged(nameof(SelectedVatStatus));
    }

    public void DisablePdfPreview(string message)
    {
        // Acts only once, so repeated preview failures do not overwrite the status line again.
        if (!_isPdfPreviewAvailable)
        {
            return;
        }
        _isPdfPreviewAvailable = false;
        OnPropertyChanged(nameof(IsPdfPreviewAvailable));
        SetStatus(message, StatusSeverity.Warning);
    }

    public void SetPdfPreviewTransientError(string message)
    {
        _pdfPreviewTransientErrorMessage = message;
        OnPropertyChanged(nameof(PdfPreviewTransientErrorMessage));
        OnPropertyChanged(nameof(HasPdfPreviewTransientError));
    }

    public void ClearPdfPreviewTransientError()
    {
        // No event is raised when there is nothing to clear.
        if (_pdfPreviewTransientErrorMessage is null)
        {
            return;
        }
        _pdfPreviewTransientErrorMessage = null;
        OnPropertyChanged(nameof(PdfPreviewTransientErrorMessage));
        OnPropertyChanged(nameof(HasPdfPreviewTransientError));
    }

    /// <summary>Merkitsee lomakkeen kuittikansion PDF:n poistettavaksi ilman tallennusta (savutesti).</summary>
    public void ScheduleInboxDeletionForSmokeTest()
    {
        // Schedules the same inbox PDF that a successful save would.
        if (_pdfPath is not null && InboxPdfPolicy.IsInInbox(_pdfPath, InboxDirectories()))
        {
            _inboxPdfsToDelete.Add(_pdfPath);
        }
    }

    /// <summary>Poistaa käsitellyt kuittikansion PDF:t; PDF, jonka liite odottaa lähetystä, jää.</summary>
    public void DeletePendingInboxPdfs()
    {
        // Iterates over a copy because successful deletions remove paths from the set.
        foreach (var path in _inboxPdfsToDelete.ToList())
        {
            try
            {
                // False keeps the path in the set, so a later call tries it again.
                if (_journal.TryDeletePdfWithoutPendingAttachments(path))
                {
                    _inboxPdfsToDelete.Remove(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("[ReceiptViewModel] Kuittikansion PDF:ää ei voitu poistaa: " + exception.Message);
            }
        }
    }

    /// <summary>WeldeNor PDF -tulostimen kuittikansio: asennuksen rekisteröimä ja oletuspaikka.</summary>
    private static IEnumerable<string> InboxDirectories()
    {
        // The default folder under common application data is always included; a registered folder
        // is added after it.
        var folders = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WeldeNor", "inbox")
        };
        try
        {
            // Registry.GetValue returns the default null when the key or value is absent, so only
            // a string value is added.
            if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeNor", "InboxPath", null) is string registered)
            {
                folders.Add(registered);
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException)
        {
            AppLog.Error("[ReceiptViewModel] Kuittikansion polkua ei voitu lukea: " + exception.Message);
        }
        return folders;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false without raising an event when the value is unchanged, which the callers
        // use to skip dependent work.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
