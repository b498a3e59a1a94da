using WeldeNor.Core.Licensing;

namespace WeldeNor.Core;

/// <summary>The AI services a receipt can be read with.</summary>
public enum ExtractorKind
{
    /// <summary>No service is available; receipts are filled in by hand.</summary>
    None,
    /// <summary>valtenor.ai's route to OpenRouter, included in the subscription.</summary>
    GartaRo,
    /// <summary>The user's own Anthropic key.</summary>
    Claude,
    /// <summary>The user's own Moonshot key.</summary>
    Moonshot,
}

/// <summary>
/// Which service reads the receipts, which one (if any) takes over when it cannot answer, and the
/// warning to show about the choice.
/// </summary>
public sealed record ExtractorPlan(ExtractorKind Primary, ExtractorKind? Fallback, string? Warning);

/// <summary>
/// Chooses the extraction services from the subscription tier and the AI settings.
/// </summary>
public static class ExtractorPlanner
{
    private const string NoKeyWarning = "Kuitin tunnistukseen tarvitaan tekoälyavain. Lisää avain kohdassa Asetukset → Tekoäly – siihen asti kuitit täytetään käsin.";

    /// <summary>
    /// Tiers that include valtenor.ai's extraction use it. Only the free version may fall back to
    /// the user's own key, and only when the user has allowed it. The other tiers read with the
    /// user's own key: the chosen provider when its key is stored, otherwise the provider whose key
    /// is.
    /// </summary>
    public static ExtractorPlan Choose(LicenseTier tier, string? provider, bool hasClaudeKey, bool hasMoonshotKey, bool allowFallback)
    {
        ExtractorKind own = OwnKey(provider, hasClaudeKey, hasMoonshotKey);
        if (tier.UsesGartaRoExtraction())
        {
            ExtractorKind? fallback = tier == LicenseTier.Free && allowFallback && own != ExtractorKind.None ? own : null;
            return new ExtractorPlan(ExtractorKind.GartaRo, fallback, null);
        }

        return own == ExtractorKind.None
            ? new ExtractorPlan(ExtractorKind.None, null, NoKeyWarning)
            : new ExtractorPlan(own, null, null);
    }

    private static ExtractorKind OwnKey(string? provider, bool hasClaudeKey, bool hasMoonshotKey)
    {
        // The stored choice is "Claude" or "Moonshot"; without a choice Claude comes first.
        bool moonshotFirst = string.Equals(provider, "Moonshot", StringComparison.OrdinalIgnoreCase);
        if (moonshotFirst && hasMoonshotKey)
            return ExtractorKind.Moonshot;
        if (hasClaudeKey)
            return ExtractorKind.Claude;
        return hasMoonshotKey ? ExtractorKind.Moonshot : ExtractorKind.None;
    }
}
