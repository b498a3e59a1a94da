/*
 * Models a receipt as a record holding vendor, date, payment, VAT and period details plus a list
 * of line items, with enums classifying how it is saved, what was bought and how VAT applies. Many
 * enum members are aliases that share another member's value, so comparisons and switches see only
 * the distinct underlying values.
 */
namespace WeldeNor.Models;

public enum SaveMode
{
    Memo,
    ExpenseClaim,
    /// <summary>
    /// LedgerReceipt, MemoJournal and VoucherOnly equal Memo, so SaveMode has just two distinct
    /// values and parsing any of these names yields Memo.
    /// </summary>
    LedgerReceipt = Memo,
    MemoJournal = Memo,
    VoucherOnly = Memo
}

public enum ReceiptPurchaseType
{
    Unknown,
    Goods,
    Good = Goods,
    Services,
    Mixed
}

public enum ReceiptVatTreatment
{
    Auto,
    Domestic,
    ForeignVatNonDeductible,
    EuReverseCharge,
    OutsideEu,
    NonEuReverseCharge,
    /// <summary>
    /// Every name from here on aliases one of the six members above, so a switch may list only one
    /// name per value and ToString may print any alias.
    /// </summary>
    Automatic = Auto,
    Unknown = Auto,
    DomesticFinnish = Domestic,
    Normal = Domestic,
    ForeignVat = ForeignVatNonDeductible,
    ForeignNonDeductible = ForeignVatNonDeductible,
    NoVatCommunity = EuReverseCharge,
    ForeignNoVat = OutsideEu,
    NonEuGoods = OutsideEu,
    NoVatNonTaxable = OutsideEu,
    NonEuServiceReverseCharge = NonEuReverseCharge,
    InternationalServiceReverseCharge = NonEuReverseCharge,
    NoVatReverseCharge = NonEuReverseCharge,
    PaidAmountExcludesVat = NonEuReverseCharge
}

public sealed class ReceiptLine
{
    public int? ExpenseTypeId { get; init; }
    public string? ExpenseTypeName { get; init; }
    public decimal Amount { get; init; }
    public decimal VatPercent { get; init; }
    public string? Description { get; init; }
}

/// <summary>
/// Record equality compares Lines by list reference, not by the lines it contains.
/// </summary>
public sealed record ReceiptData
{
    public SaveMode SaveMode { get; init; }

    public string? VendorName { get; init; }
    public string? VendorCountry { get; init; }

    public int? VatStatusId { get; init; }
    public ReceiptVatTreatment VatTreatment { get; init; }
    public ReceiptPurchaseType PurchaseType { get; init; }

    public DateTime? PurchaseDate { get; init; }
    public string? PaymentMethod { get; init; }
    public string Currency { get; init; } = "EUR";
    public string? Notes { get; init; }

    public decimal? PrintedGrossTotal { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? VendorReference { get; init; }
    public string? VendorBusinessId { get; init; }
    public string? VendorAddress { get; init; }
    public string? CardLast4Digits { get; init; }

    public int? OverridePeriodYear { get; init; }
    public int? OverridePeriodMonth { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a receipt built without lines can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<ReceiptLine> Lines { get; init; } = Array.Empty<ReceiptLine>();
}
