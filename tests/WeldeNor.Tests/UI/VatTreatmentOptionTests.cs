/*
 * Checks the VAT treatment option table. Every key must be unique and must parse back to its
 * entry's value and purchase type. The EU reverse-charge goods entry keeps its own key, while
 * services and unknown purchases share one. Parsing is case sensitive and leaves default out
 * values on failure.
 */
using WeldeNor.Models;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class VatTreatmentOptionTests
{
    [Fact]
    public void EveryEntryRoundTripsThroughItsKeyAndTheEuEntriesStayApart()
    {
        // If the distinct key count is lower than the entry count, two entries share a key, and
        // that key could not round-trip to both of them.
        Assert.Equal(VatTreatmentOption.All.Count, VatTreatmentOption.All.Select(o => o.Key).Distinct().Count());
        foreach (var option in VatTreatmentOption.All)
        {
            Assert.True(VatTreatmentOption.TryParseKey(option.Key, out var value, out var purchaseType));
            Assert.Equal(option.Value, value);
            Assert.Equal(option.PurchaseType, purchaseType);
        }

        // A stored EU purchase of goods finds the goods entry, anything else the plain one.
        Assert.NotEqual(
            VatTreatmentOption.KeyOf(ReceiptVatTreatment.EuReverseCharge, ReceiptPurchaseType.Goods),
            VatTreatmentOption.KeyOf(ReceiptVatTreatment.EuReverseCharge, ReceiptPurchaseType.Services));
        Assert.Equal(
            VatTreatmentOption.KeyOf(ReceiptVatTreatment.EuReverseCharge, ReceiptPurchaseType.Services),
            VatTreatmentOption.KeyOf(ReceiptVatTreatment.EuReverseCharge, ReceiptPurchaseType.Unknown));
    }

    [Fact]
    public void KeysAreCaseSensitive()
    {
        // This key differs from a real key only in letter case, so it must be refused.
        Assert.False(VatTreatmentOption.TryParseKey("euReverseCharge.goods", out var value, out var purchaseType));
        // On failure the value is the enum default and the purchase type is null, so neither looks
        // like a match.
        Assert.Equal(default, value);
        Assert.Null(purchaseType);
    }
}
