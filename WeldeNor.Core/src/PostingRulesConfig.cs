#nullable enable
using System.Text.Json.Serialization;

namespace WeldeNor.Core;

/// <summary>
/// In-memory view of posting rules: either the generic rule set or a single company's rules.
/// </summary>
public sealed class PostingRulesConfig
{
    public List<PaymentMethodRule> PaymentMethods { get; set; } = new();

    public List<ExpenseTypeAccountRule> ExpenseTypeAccounts { get; set; } = new();

    /// <summary>
    /// This property is derived and never stored. It hides rules whose method is not one of the
    /// five supported values.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<PaymentMethodRule> SelectablePaymentMethods =>
        PaymentMethods.Where(r => PostingRules.IsSupportedPaymentMethod(r.PaymentMethod));

    public string? DefaultSaveMode { get; set; }
    public int? DefaultExpensePartnerId { get; set; }
    public string? DefaultExpenseBankAccount { get; set; }
    public int? DefaultExpenseVatStatus { get; set; }
    public string? AlwaysSuggestedExpenseAccount { get; set; }
    public AppliedSponsorSettings? AppliedSponsorSettings { get; set; }
    public AppliedCompanySettings? AppliedCompanySettings { get; set; }
}

public sealed class AppliedCompanySettings
{
    public string? Source { get; set; }
    public string? Issuer { get; set; }
    public string? PackageId { get; set; }
    public DateTimeOffset? AppliedAt { get; set; }
    /// <summary>
    /// These dictionaries use ordinal comparison, so keys are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Declined { get; set; } = new(StringComparer.Ordinal);
}

public sealed class AppliedSponsorSettings
{
    public string? AlwaysSuggestedExpenseAccount { get; set; }
    /// <summary>
    /// This dictionary uses the default string comparer, which is also case-sensitive.
    /// </summary>
    public Dictionary<string, string> PaymentAccounts { get; set; } = new();
}

public sealed class PaymentMethodRule
{
    public string PaymentMethod { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string LiabilityAccount { get; set; } = string.Empty;
}

public sealed class ExpenseTypeAccountRule
{
    public string AccountCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Whether VAT on costs booked to this account is treated as non-deductible.
    /// <c>null</c> means the built-in default (<see cref="DefaultVatNonDeductible"/>) applies.
    /// </summary>
    public bool? VatNonDeductible { get; set; }

    /// <summary>
    /// The effective value of <see cref="VatNonDeductible"/> with the built-in default resolved.
    /// </summary>
    [JsonIgnore]
    public bool IsVatNonDeductible => VatNonDeductible ?? DefaultVatNonDeductible(Name);

    /// <summary>
    /// Built-in default used when <see cref="VatNonDeductible"/> is not set:
    /// entertainment ("edustus") accounts are non-deductible.
    /// </summary>
    public static bool DefaultVatNonDeductible(string accountName) =>
        accountName?.Contains("edustus", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// The storable value for an override — <c>null</c> when it sits at the built-in
    /// default, so only a deliberate departure from the default is written down.
    /// </summary>
    public static bool? StoredVatNonDeductible(string accountName, bool nonDeductible) =>
        nonDeductible == DefaultVatNonDeductible(accountName) ? null : nonDeductible;
}
