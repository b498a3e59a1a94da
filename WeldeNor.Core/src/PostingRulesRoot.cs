#nullable enable

namespace WeldeNor.Core;

/// <summary>
/// On-disk shape of posting-rules.json: one generic config plus optional
/// per-company overrides keyed by <see cref="CompanyPostingRules.CompanyName"/>.
/// </summary>
public sealed class PostingRulesRoot
{
    /// <summary>The generic (non-company-specific) rule set, kept at the file root.</summary>
    public List<PaymentMethodRule> PaymentMethods { get; set; } = new();

    /// <summary>
    /// These generic fields mirror PostingRulesConfig one to one. A new field must also be added to
    /// ToConfig and to the generic branch of PostingRules.SaveTo, or it is silently dropped.
    /// </summary>
    public List<ExpenseTypeAccountRule> ExpenseTypeAccounts { get; set; } = new();

    public string? DefaultSaveMode { get; set; }

    public int? DefaultExpensePartnerId { get; set; }

    public string? DefaultExpenseBankAccount { get; set; }

    public int? DefaultExpenseVatStatus { get; set; }

    public string? AlwaysSuggestedExpenseAccount { get; set; }

    public AppliedSponsorSettings? AppliedSponsorSettings { get; set; }

    public AppliedCompanySettings? AppliedCompanySettings { get; set; }

    /// <summary>Per-company overrides, keyed by company name.</summary>
    public List<CompanyPostingRules>? Companies { get; set; }

    /// <summary>The generic rule set as a <see cref="PostingRulesConfig"/>.</summary>
    public PostingRulesConfig ToConfig() => new()
    {
        PaymentMethods = PaymentMethods,
        ExpenseTypeAccounts = ExpenseTypeAccounts,
        DefaultSaveMode = DefaultSaveMode,
        DefaultExpensePartnerId = DefaultExpensePartnerId,
        DefaultExpenseBankAccount = DefaultExpenseBankAccount,
        DefaultExpenseVatStatus = DefaultExpenseVatStatus,
        AlwaysSuggestedExpenseAccount = AlwaysSuggestedExpenseAccount,
        AppliedSponsorSettings = AppliedSponsorSettings,
        AppliedCompanySettings = AppliedCompanySettings
    };
}

/// <summary>A rule set scoped to one company.</summary>
public sealed class CompanyPostingRules
{
    /// <summary>Company (entity) name, e.g. "Esimerkki Oy".</summary>
    public string CompanyName { get; set; } = string.Empty;

    /// <summary>
    /// Rules can still be null after reading JSON. LoadFrom then uses the generic set, and
    /// Normalize leaves a null Rules as it is.
    /// </summary>
    public PostingRulesConfig Rules { get; set; } = new();
}
