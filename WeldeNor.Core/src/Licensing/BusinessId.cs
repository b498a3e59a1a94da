using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Business ID normalisation and the check digit. A Finnish business ID is nine characters,
/// <c>1234567-8</c>: seven digits, a hyphen and a check digit.
/// </summary>
/// <remarks>
/// <para>
/// This belongs in Core rather than in the app: it is pure data handling without UI or IO, and the
/// licence loader, the onboarding fields and the tests all need to reach the same definition.
/// </para>
/// <para>Accepted with or without the hyphen, with whitespace and dashes removed, and with lower case letters.
/// A leading <c>FI</c> (the VAT identifier) is removed once. Seven digits get a leading zero. Anything that is
/// then not eight digits with a matching check digit is rejected.</para>
/// <para><b>The weights</b> are 7, 9, 10, 5, 8, 4, 2 from the left. A remainder of zero gives check digit zero,
/// otherwise eleven minus the remainder. <b>A remainder of one has no check digit</b>: such a seven-digit
/// number is never a business ID.</para>
/// </remarks>
public static class BusinessId
{
    /// <summary>Weights in the order they apply from the left.</summary>
    private static readonly int[] Weights = [7, 9, 10, 5, 8, 4, 2];

    /// <summary>
    /// The canonical form <c>1234567-8</c> if the text is a valid business ID, otherwise <see langword="null"/>.
    /// </summary>
    public static string? Normalize(string? text) =>
        TryNormalize(text, out var canonical) ? canonical : null;

    /// <summary>Whether the text is a valid business ID.</summary>
    public static bool IsValid(string? text) => TryNormalize(text, out _);

    /// <summary>
    /// Removes spaces, accepts the <c>FI</c> prefix and a missing hyphen, and checks the check digit.
    /// </summary>
    public static bool TryNormalize(string? text, [NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        // Null, empty and whitespace-only input are rejected before any allocation.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Input accepts whitespace and common dash separators as presentation characters.
        // The storage value remains the compact `1234567-8` form.
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Trim())
        {
            // The hyphen, non-breaking hyphen, en dash and em dash are all dropped, so "1234567–8"
            // and "1234567 8" both compact to eight digits.
            var remove = char.IsWhiteSpace(c) || c is '-' or '‐' or '‑' or '–' or '—';
            if (!remove)
                sb.Append(char.ToUpperInvariant(c));
        }
        // Letters were upper-cased above, so a lower-case "fi" prefix matches the check below.
        var digits = sb.ToString();

        // FI prefix: the VAT identifier.
        if (digits.StartsWith("FI", StringComparison.Ordinal))
            digits = digits[2..];

        // Seven digits: the leading zero is missing.
        if (digits.Length == 7)
            digits = "0" + digits;
        // After an FI prefix is removed once, a second FI or any other letter fails here.
        if (digits.Length != 8 || digits.Any(c => c is < '0' or > '9'))
            return false;

        // A null check digit never equals the last digit, so a seven-digit base with remainder one
        // is rejected. Example: 0737546 gives 0·7+7·9+3·10+7·5+5·8+4·4+6·2 = 196, 196 % 11 = 9, so
        // the check digit is 2.
        if (CheckDigit(digits[..7]) != digits[7] - '0')
            return false;

        // The output always has exactly one ASCII hyphen before the check digit, whatever
        // separator the input used.
        canonical = $"{digits[..7]}-{digits[7]}";
        return true;
    }

    /// <summary>
    /// The check digit of seven digits, or <see langword="null"/> if there is none that fits.
    /// </summary>
    /// <remarks>
    /// <para>A remainder of zero gives check digit zero, otherwise eleven minus the remainder.</para>
    /// <para>A remainder of one has no check digit and cannot be used: such a seven-digit number is invalid.</para>
    /// </remarks>
    public static int? CheckDigit(string sevenDigits)
    {
        // This public method throws on bad input instead of returning null, since null already
        // means "no valid check digit".
        if (sevenDigits.Length != 7 || sevenDigits.Any(c => c is < '0' or > '9'))
            throw new ArgumentException("Y-tunnuksen alussa pitää olla seitsemän numeroa.", nameof(sevenDigits));

        var sum = 0;
        for (var i = 0; i < 7; i++)
            sum += (sevenDigits[i] - '0') * Weights[i];

        // The remainder ranges over 0 to 10, so the last arm gives check digits 1 to 9.
        return (sum % 11) switch
        {
            0 => 0,
            1 => null,
            var remainder => 11 - remainder,
        };
    }
}
