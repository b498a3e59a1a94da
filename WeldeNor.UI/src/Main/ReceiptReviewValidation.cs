/*
 * Defines the inputs and results of a receipt review check: severity levels, issues optionally
 * tied to a line number and code, and per-line and per-receipt data.
 */
using System;
using System.Collections.Generic;
using WeldeNor.Models;

namespace WeldeNor.UI.Main;

public enum ValidationLevel
{
    Ok,
    Info,
    Warning,
    Error,
}

public sealed record ValidationIssue(
    ValidationLevel Level,
    string Message,
    int? LineNumber = null,
    string? Code = null);

/// <summary>
/// Each amount keeps its raw text, a validity flag and a parsed value, so a check can tell
/// unparsable input from a parsed zero.
/// </summary>
public sealed record LineValidationInput(
    string? ExpenseTypeCode,
    string? AmountText,
    bool AmountTextValid,
    decimal Amount,
    string? VatText,
    bool VatTextValid,
    decimal VatPercent);

public sealed record ReceiptValidationInput(
    string? VendorName,
    DateTime? PurchaseDate,
    string? Currency,
    SaveMode Mode,
    bool ExpenseClaimAllowed,
    ReceiptVatTreatment VatTreatment,
    IReadOnlyList<LineValidationInput> Lines,
    decimal? PrintedGrossTotal,
    bool HasEnabledExpenseTypes,
    bool PdfExists,
    string? PaymentMethod = null);
