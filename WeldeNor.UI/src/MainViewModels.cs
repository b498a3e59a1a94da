/*
 * View-model types for entering receipts: VAT breakdown rows, VAT status and accounting-period
 * choices, editable receipt lines, an async command and a pending-attachment choice.
 * ReceiptLineViewModel keeps each numeric input both as raw text and as a parsed decimal. The text
 * setters parse through DecimalInput, store 0 when parsing fails, and then raise change events for
 * every property derived from the input. Other code pushes extra state in through the internal
 * setters (paid-amount treatment, rate error, required-field highlighting) and reads the line back
 * with ToReceiptLine or ToValidationInput.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using WeldeNor.Core;
using WeldeNor.Models;
using WeldeNor.Procountor;
using WeldeNor.UI.Main;

namespace WeldeNor.UI;

public sealed record VatBreakdownRowViewModel(decimal VatPercent, decimal NetAmount, decimal VatAmount)
{
    /// <summary>
    /// Gross total of a breakdown row, e.g. net 100 and VAT 25.5 give 125.5.
    /// </summary>
    public decimal TotalWithVat => NetAmount + VatAmount;
}

public sealed record VatStatusOption(int? Id, string DisplayName);

/// <summary>
/// Kirjanpitovuoden/kuukauden valinta (esim. 2026-01).
/// IsClosed näkyy valintatekstissä.
/// </summary>
public sealed record PeriodOption(int Year, int Month, bool IsClosed = false)
{
    /// <summary>
    /// KeyOf pads the year to four digits and the month to two, so Year 987, Month 3, closed, shows
    /// as "0987-03 (suljettu)".
    /// </summary>
    public string DisplayName => IsClosed ? $"{Value} (suljettu)" : Value;

    public string Value => KeyOf(Year, Month);

    /// <summary>
    /// Controls that render the object itself, rather than a named property, show the same text as
    /// DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;

    public static string KeyOf(DateTime date) => KeyOf(date.Year, date.Month);

    public static string KeyOf(int year, int month) => $"{year:D4}-{month:D2}";

    /// <summary>
    /// Rejects input shorter than seven characters, then needs at least two '-' separated integers
    /// with a month in 1–12. Parts after the second are ignored and the year is not range-checked.
    /// Out values are meaningful only when this returns true, because a parsed year stays set if
    /// the month fails.
    /// </summary>
    public static bool TryParse(string value, out int year, out int month)
    {
        // Zeroed first so both outputs are defined on the early return.
        year = 0;
        month = 0;
        if (string.IsNullOrWhiteSpace(value) || value.Length < 7)
        {
            return false;
        }

        var parts = value.Split('-');
        return parts.Length >= 2
            && int.TryParse(parts[0], out year)
            && int.TryParse(parts[1], out month)
            && month is >= 1 and <= 12;
    }
}

public sealed class ReceiptLineViewModel : INotifyPropertyChanged
{
    private const string AmountHelp = "Veroton summa (ilman ALV:tä). Kuitin loppusumma sisältää ALV:n – vertaa Verollinen-sarakkeeseen.";
    private const string VatHelp = "ALV-kanta. 1.1.2026 alkaen: 25,5 (yleinen), 13,5 (ruoka, ravintola, majoitus, henkilökuljetus, lääkkeet), 10 (kirjat, lehdet), 0. Ulkomaisilla kuiteilla 0, jos ALV ei ole vähennettävissä.";

    private int? _expenseTypeId;
    private string _expenseTypeName;
    /// <summary>
    /// Amount text starts empty, while the VAT text below starts as a formatted 0, so a new line
    /// has a valid 0 % rate but no amount.
    /// </summary>
    private string _amountText = string.Empty;
    private decimal _amount;
    private string _vatPercentText = DecimalInput.FormatPercent(0m);
    private decimal _vatPercent;
    private string _description;
    private string _vatRateError;
    private bool _paidAmountExcludesVat;
    private bool _isAmountTextValid = true;
    private bool _isVatTextValid = true;
    /// <summary>
    /// When set, IsAmountValid and IsVatValid also require non-empty input, and a non-zero amount.
    /// </summary>
    private bool _highlightRequired;

    public int? ExpenseTypeId
    {
        get => _expenseTypeId;
        set
        {
            if (_expenseTypeId == value)
            {
                return;
            }

            _expenseTypeId = value;
            OnPropertyChanged();
        }
    }

    public string ExpenseTypeName
    {
        // The backing field is null only before the first set, because the setter normalizes null
        // to empty.
        get => _expenseTypeName ?? string.Empty;
        set
        {
            var normalized = value ?? string.Empty;
            if (_expenseTypeName == normalized)
            {
                return;
            }

            _expenseTypeName = normalized;
            OnPropertyChanged();
        }
    }

    public string Description
    {
        get => _description ?? string.Empty;
        set
        {
            var normalized = value ?? string.Empty;
            if (_description == normalized)
            {
                return;
            }

            _description = normalized;
            OnPropertyChanged();
        }
    }

    /// <summary>Veroton rivisumma. Tekstikentässä käytetään <see cref="AmountText"/>; virheellinen teksti asettaa arvoksi 0.</summary>
    public decimal Amount
    {
        get => _amount;
        // Writes the formatted text straight to the field instead of going through AmountText, so
        // it is not re-parsed. AmountText and the derived state are notified even if the value is
        // unchanged.
        set
        {
            _amountText = DecimalInput.FormatAmount(value);
            _isAmountTextValid = true;
            SetAmountCore(value);
            OnPropertyChanged(nameof(AmountText));
            RaiseAmountState();
        }
    }

    /// <summary>ALV-prosentti. Tekstikentässä käytetään <see cref="VatPercentText"/>.</summary>
    public decimal VatPercent
    {
        get => _vatPercent;
        set
        {
            _vatPercentText = DecimalInput.FormatPercent(value);
            _isVatTextValid = true;
            SetVatCore(value);
            OnPropertyChanged(nameof(VatPercentText));
            RaiseVatState();
        }
    }

    public string AmountText
    {
        get => _amountText;
        set
        {
            var text = value ?? string.Empty;
            if (_amountText == text)
            {
                return;
            }

            _amountText = text;
            // Invalid text sets the amount to 0, so Gross and totals count the line as zero while
            // IsAmountTextValid flags the error.
            var valid = DecimalInput.TryParse(text, out var parsed);
            var validChanged = _isAmountTextValid != valid;
            _isAmountTextValid = valid;
            SetAmountCore(valid ? parsed : 0m);

            // Validity is notified only when it flips, e.g. typing "12," then "12,5" raises
            // nothing extra if both parse.
            if (validChanged)
            {
                OnPropertyChanged(nameof(IsAmountTextValid));
            }

            RaiseAmountState();
        }
    }

    public string VatPercentText
    {
        get => _vatPercentText;
        set
        {
            var text = value ?? string.Empty;
            if (_vatPercentText == text)
            {
                return;
            }

            _vatPercentText = text;
            var valid = DecimalInput.TryParse(text, out var parsed);
            var validChanged = _isVatTextValid != valid;
            _isVatTextValid = valid;
            SetVatCore(valid ? parsed : 0m);

            if (validChanged)
            {
                OnPropertyChanged(nameof(IsVatTextValid));
            }

            RaiseVatState();
        }
    }

    public bool IsAmountTextValid => _isAmountTextValid;

    public bool IsVatTextValid => _isVatTextValid;

    /// <summary>Summa on kelvollinen luku; pakollisten kenttien korostuksessa se ei myöskään saa olla tyhjä eikä 0.</summary>
    public bool IsAmountValid => _isAmountTextValid && (!_highlightRequired || (!string.IsNullOrWhiteSpace(_amountText) && _amount != 0m));

    /// <summary>ALV-prosentti on kelvollinen luku, sille ei ole asetettu kantavirhettä, ja pakollisten kenttien korostuksessa kenttä ei ole tyhjä.</summary>
    public bool IsVatValid => _isVatTextValid && _vatRateError is null && (!_highlightRequired || !string.IsNullOrWhiteSpace(_vatPercentText));

    public string AmountToolTip
    {
        get
        {
            // Text errors take priority, and an empty text gets a different message from a
            // non-number. The required-field message appears only when the text parses.
            if (!_isAmountTextValid)
            {
                return string.IsNullOrWhiteSpace(_amountText)
                    ? "Veroton summa puuttuu. Kirjoita summa numeroina, esim. 12,50."
                    : "Summa ei ole luku. Kirjoita esim. 12,50 tai -12,50 (hyvitys). Desimaalierottimeksi käy pilkku tai piste, ei tuhaterottimia.";
            }

            return IsAmountValid ? AmountHelp : "Veroton summa puuttuu tai on 0. Kirjoita rivin summa tai poista rivi.";
        }
    }

    public string VatToolTip
    {
        get
        {
            if (!_isVatTextValid)
            {
                return "ALV-prosentti ei ole luku. Kirjoita esim. 25,5 tai 0.";
            }

            // A rate error set from outside replaces the general help text.
            return _vatRateError ?? VatHelp;
        }
    }

    /// <summary>Rivin verollinen summa (veroton + ALV) veroottomasta summasta ja valitusta ALV-prosentista. Vertaa kuitin riviin.</summary>
    public decimal Gross => ReceiptMath.LineGross(_amount, _vatPercent, _paidAmountExcludesVat ? ReceiptVatTreatment.PaidAmountExcludesVat : ReceiptVatTreatment.Normal);

    /// <summary>
    /// Shows a dash when either text fails to parse or the amount is empty, so a half-typed line
    /// shows no total.
    /// </summary>
    public string GrossText => _isAmountTextValid && _isVatTextValid && !string.IsNullOrWhiteSpace(_amountText)
        ? DecimalInput.FormatAmount(Gross)
        : "–";

    public string GrossToolTip
        => _paidAmountExcludesVat
            ? "Rivin maksettu summa. EU-ostossa käännetyllä verovelvollisuudella kuitilla ei ole ALV:tä, joten maksettu summa on veroton summa."
            : "Rivin verollinen summa (veroton + ALV). Vertaa kuitin riviin.";

    /// <summary>
    /// This flag feeds only the gross properties, so only those are notified.
    /// </summary>
    internal void SetPaidAmountExcludesVat(bool value)
    {
        if (_paidAmountExcludesVat == value)
        {
            return;
        }
        _paidAmountExcludesVat = value;
        OnPropertyChanged(nameof(Gross));
        OnPropertyChanged(nameof(GrossText));
        OnPropertyChanged(nameof(GrossToolTip));
    }

    /// <summary>
    /// Null clears the error. Any non-null string makes IsVatValid false and becomes the VAT
    /// tooltip.
    /// </summary>
    internal void SetVatRateError(string error)
    {
        if (_vatRateError == error)
        {
            return;
        }

        _vatRateError = error;
        OnPropertyChanged(nameof(IsVatValid));
        OnPropertyChanged(nameof(VatToolTip));
    }

    /// <summary>
    /// VatToolTip is not raised because it does not read the highlight flag.
    /// </summary>
    internal void SetHighlightRequired(bool value)
    {
        if (_highlightRequired == value)
        {
            return;
        }

        _highlightRequired = value;
        OnPropertyChanged(nameof(IsAmountValid));
        OnPropertyChanged(nameof(AmountToolTip));
        OnPropertyChanged(nameof(IsVatValid));
    }

    /// <summary>
    /// Raises only Amount, and only when the value actually changes. Callers raise the dependent
    /// properties through RaiseAmountState.
    /// </summary>
    private void SetAmountCore(decimal value)
    {
        if (_amount == value)
        {
            return;
        }

        _amount = value;
        OnPropertyChanged(nameof(Amount));
    }

    private void SetVatCore(decimal value)
    {
        if (_vatPercent == value)
        {
            return;
        }

        _vatPercent = value;
        OnPropertyChanged(nameof(VatPercent));
    }

    private void RaiseAmountState()
    {
        OnPropertyChanged(nameof(IsAmountValid));
        OnPropertyChanged(nameof(AmountToolTip));
        OnPropertyChanged(nameof(Gross));
        OnPropertyChanged(nameof(GrossText));
    }

    private void RaiseVatState()
    {
        OnPropertyChanged(nameof(IsVatValid));
        OnPropertyChanged(nameof(VatToolTip));
        OnPropertyChanged(nameof(Gross));
        OnPropertyChanged(nameof(GrossText));
    }

    /// <summary>
    /// A blank expense type name becomes null, while Description stays an empty string rather than
    /// null.
    /// </summary>
    public ReceiptLine ToReceiptLine()
        => new() { ExpenseTypeId = ExpenseTypeId, ExpenseTypeName = string.IsNullOrWhiteSpace(ExpenseTypeName) ? null : ExpenseTypeName, Amount = Amount, VatPercent = VatPercent, Description = Description };

    /// <summary>
    /// Passes the raw texts with their parse flags, so validation can tell empty, zero and
    /// non-numeric input apart.
    /// </summary>
    internal LineValidationInput ToValidationInput()
        => new(_amountText, _isAmountTextValid, _amount, _vatPercentText, _isVatTextValid, _vatPercent, ExpenseTypeName);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed class RelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Without a predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public async void Execute(object? parameter)
    {
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            // async void -metodista poikkeus nousisi muuten käsittelemättömänä ja voisi
            // sulkea ohjelman. Kirjataan se siis lokiin ja jätetään käyttöliittymä auki.
            AppLog.Error($"[RelayCommand] Execute failed: {ex}");
        }
    }

    /// <summary>
    /// Must be called by the owner whenever the predicate's inputs change, because nothing else
    /// raises CanExecuteChanged.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public event EventHandler? CanExecuteChanged;
}

public sealed record PendingAttachmentOption(ProcountorSaveJournalEntry Entry)
{
    /// <summary>
    /// Shows the save time converted to local time and only the file name of the PDF path.
    /// </summary>
    public string DisplayName => $"Lähetys {Entry.SavedAtUtc.ToLocalTime():d.M.yyyy HH:mm} – {Path.GetFileName(Entry.PdfPath)}";
}
