using WeldeNor.Models;

namespace WeldeNor.UI.Main;

/// <summary>One entry in the editor's VAT-treatment dropdown.</summary>
public sealed record VatTreatmentOption(
    ReceiptVatTreatment Value,
    string DisplayName,
    /// <summary>Which EU good/service the receipt carries; only consulted for the EU reverse-charge entries, which share a stored value.</summary>
    ReceiptPurchaseType? PurchaseType = null)
{
    /// <summary>
    /// Only EU goods gets a distinct key; EU services keeps the plain enum name, so both entries
    /// can't round-trip to the same key.
    /// </summary>
    private const string EuGoodsKey = "EuReverseCharge.Goods";
    /// <summary>
    /// Used because the EU value belongs to two dropdown entries and the label must name neither
    /// goods nor services.
    /// </summary>
    private const string EuLabel = "EU-osto, käännetty verovelvollisuus";

    /// <summary>
    /// Key that tells the two EU reverse-charge entries apart, since they share a stored value.
    /// </summary>
    public string Key => KeyOf(Value, PurchaseType.GetValueOrDefault());

    /// <summary>Key for a stored treatment and purchase type.</summary>
    public static string KeyOf(ReceiptVatTreatment value, ReceiptPurchaseType purchaseType)
        => value == ReceiptVatTreatment.EuReverseCharge && purchaseType == ReceiptPurchaseType.Goods
            ? EuGoodsKey
            : value.ToString();

    /// <summary>Human-readable name for a saved value, for the balance gate's recovery line; falls back to the enum name.</summary>
    public static string LabelOf(ReceiptVatTreatment value)
        => value == ReceiptVatTreatment.EuReverseCharge
            ? EuLabel
            : All.FirstOrDefault(o => o.Value == value)?.DisplayName ?? value.ToString();

    /// <summary>Reverse-mapping from saved key back to the storage value. Returns false for unknown keys.</summary>
    public static bool TryParseKey(string key, out ReceiptVatTreatment value)
        => TryParseKey(key, out value, out _);

    /// <summary>
    /// Reverse-mapping from saved key back to the storage value and, for the EU entries, the
    /// purchase type that belongs to the restored semantic entry. Returns false for unknown keys.
    /// </summary>
    public static bool TryParseKey(string key, out ReceiptVatTreatment value, out ReceiptPurchaseType? purchaseType)
    {
        // Ordinal comparison: keys are enum names or the fixed goods key, so case or culture must
        // not match a different entry.
        var match = All.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.Ordinal));
        // For an unknown key value becomes the enum default; callers must check the return value
        // rather than trust it.
        value = match?.Value ?? default;
        purchaseType = match?.PurchaseType;
        return match is not null;
    }

    /// <summary>
    /// The dropdown shows the display name through ToString.
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>
    /// The full list, in display order. Automatic sits first.
    /// </summary>
    public static IReadOnlyList<VatTreatmentOption> All { get; } =
    [
        new(ReceiptVatTreatment.Automatic, "Automaattinen (myyjän maan mukaan)"),
        new(ReceiptVatTreatment.DomesticFinnish, "Kotimainen (Suomen ALV vähennetään)"),
        new(ReceiptVatTreatment.ForeignVat, "Ulkomainen ALV, ei vähennettävä"),
        new(ReceiptVatTreatment.EuReverseCharge, "EU-tavaraosto, käännetty verovelvollisuus", ReceiptPurchaseType.Goods),
        new(ReceiptVatTreatment.EuReverseCharge, "EU-palveluosto, käännetty verovelvollisuus", ReceiptPurchaseType.Services),
        new(ReceiptVatTreatment.NonEuReverseCharge, "EU:n ulkopuolinen palvelu, käännetty verovelvollisuus"),
        new(ReceiptVatTreatment.ForeignNoVat, "EU:n ulkopuolinen osto ilman ALV:tä"),
    ];
}
