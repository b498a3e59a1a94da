/*
 * Holds one license reply and builds a canonical pipe-joined string from its fields, suitable for
 * checking the Signature field.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace WeldeNor.Core.Licensing;

public sealed record LicenseAnswer(
    string Device,
    string Nonce,
    string Tier,
    string Status,
    string Company,
    string? ValidUntil,
    VoucherQuota Vouchers,
    IReadOnlyList<string> Features,
    LicenseSponsor? Sponsor,
    string Checked,
    string Signature)
{
    public const string SignaturePrefix = "WeldeNor|license-v2";

    /// <summary>
    /// Derived, so kept out of JSON. Company and Signature are left out of the string. A null
    /// ValidUntil, Limit or Sponsor becomes an empty slot, so each field keeps its position.
    /// Features are sorted ordinally, so the order they arrive in does not matter: for example,
    /// [b,a] gives "a,b".
    /// </summary>
    [JsonIgnore]
    public string SignedText =>
        string.Join(
            '|',
            SignaturePrefix,
            Device,
            Nonce,
            Tier,
            Status,
            ValidUntil ?? string.Empty,
            Vouchers.Period,
            Vouchers.Limit?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            string.Join(',', Features.OrderBy(f => f, StringComparer.Ordinal)),
            Sponsor?.LogoSha256 ?? string.Empty,
            Checked);
}
