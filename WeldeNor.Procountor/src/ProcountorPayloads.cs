/*
 * Defines the JSON body posted to Procountor v2 to create an invoice, with property names fixed by
 * JsonPropertyName. InvoiceRequest is the root and owns counter-party, payment-info and extra-info
 * objects plus a list of rows. Its defaults make a new request an UNFINISHED PURCHASE bill of
 * charges in EUR with channel NO_SENDING, so callers mainly fill in the date, partner,
 * counter-party and rows.
 */
using System.Text.Json.Serialization;

namespace WeldeNor.Procountor;

/// <summary>
/// Raakalaskun POST-runko Procountor v2:een (BILL_OF_CHARGES).
/// </summary>
internal sealed class InvoiceRequest
{
    [JsonPropertyName("discountPercent")]
    public decimal DiscountPercent { get; set; }

    /// <summary>
    /// Nullable, so a request can be built with no partner.
    /// </summary>
    [JsonPropertyName("partnerId")]
    public int? PartnerId { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "BILL_OF_CHARGES";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "UNFINISHED";

    /// <summary>
    /// Kept as a string, so the caller formats the date; if left unset, it is sent as an empty
    /// string.
    /// </summary>
    [JsonPropertyName("date")]
    public string Date { get; set; } = string.Empty;

    [JsonPropertyName("vatType")]
    public string VatType { get; set; } = "PURCHASE";

    [JsonPropertyName("counterParty")]
    public InvoiceCounterPartyDto CounterParty { get; set; } = new();

    [JsonPropertyName("paymentInfo")]
    public InvoicePaymentInfoDto PaymentInfo { get; set; } = new();

    [JsonPropertyName("extraInfo")]
    public InvoiceExtraInfoDto ExtraInfo { get; set; } = new();

    [JsonPropertyName("invoiceRows")]
    public List<InvoiceRowDto> InvoiceRows { get; set; } = new();

    [JsonPropertyName("invoiceChannel")]
    public string InvoiceChannel { get; set; } = "NO_SENDING";

    [JsonPropertyName("language")]
    public string Language { get; set; } = "FINNISH";
}

internal sealed class InvoiceCounterPartyDto
{
    [JsonPropertyName("counterPartyAddress")]
    public InvoiceCounterPartyAddressDto CounterPartyAddress { get; set; } = new();
}

internal sealed class InvoicePaymentInfoDto
{
    /// <summary>
    /// Unlike the other nested objects, this starts null, so a bank account is present only when
    /// the caller supplies one.
    /// </summary>
    [JsonPropertyName("bankAccount")]
    public InvoiceBankAccountDto? BankAccount { get; set; }

    [JsonPropertyName("paymentMethod")]
    public string PaymentMethod { get; set; } = "OTHER";

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = "EUR";

    [JsonPropertyName("dueDate")]
    public string DueDate { get; set; } = string.Empty;

    /// <summary>
    /// A rate of 1 matches the EUR default currency.
    /// </summary>
    [JsonPropertyName("currencyRate")]
    public decimal CurrencyRate { get; set; } = 1m;
}

internal sealed class InvoiceExtraInfoDto
{
    [JsonPropertyName("accountingByRow")]
    public bool AccountingByRow { get; set; }

    [JsonPropertyName("unitPricesIncludeVat")]
    public bool UnitPricesIncludeVat { get; set; }
}

internal sealed class InvoiceRowDto
{
    [JsonPropertyName("product")]
    public string Product { get; set; } = string.Empty;

    [JsonPropertyName("unitPrice")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Defaults to 1, so a row that sets only UnitPrice describes one unit.
    /// </summary>
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; } = 1m;

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "PIECE";

    [JsonPropertyName("discountPercent")]
    public decimal DiscountPercent { get; set; }

    [JsonPropertyName("vatPercent")]
    public decimal VatPercent { get; set; }
}
