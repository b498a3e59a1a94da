using System;
using System.Globalization;

namespace WeldeNor.UI.Main;

/// <summary>
/// Reads and writes the numbers an invoice is made of.
///
/// Input accepts both <c>,</c> and <c>.</c> as the decimal separator; output is written
/// in the Finnish form.
/// </summary>
public static class DecimalInput
{
    /// <summary>
    /// Fixed fi-FI output gives a comma decimal and a space group separator regardless of the
    /// user's Windows locale.
    /// </summary>
    private static readonly CultureInfo Fi = CultureInfo.GetCultureInfo("fi-FI");

    /// <summary>Parses "1971,12" or "1971.12", optionally followed by a euro or percent sign.</summary>
    /// <remarks>
    /// Rejects what is genuinely ambiguous — two separators (<c>1,234.56</c>) and letters.
    /// </remarks>
    public static bool TryParse(string? text, out decimal value)
    {
        // The out value is zero on every rejected input.
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string s = text.Trim();
        // Only one trailing sign is removed, so "5 %€" keeps a sign and fails to parse.
        if (s.EndsWith('€') || s.EndsWith('%'))
            s = s[..^1].TrimEnd();
        if (s.Length == 0)
            return false;

        // U+2212, which Windows apps paste in place of the hyphen.
        s = s.Replace('−', '-');

        // Counting separators before replacing commas is what rejects "1,234.56"; after the
        // replace it would look like two decimal points.
        int separators = 0;
        foreach (char c in s)
            if (c is ',' or '.')
                separators++;
        if (separators > 1)
            return false;

        s = s.Replace(',', '.');
        // No thousands separators or whitespace are allowed, so "1 971,12" with a space is
        // rejected.
        return decimal.TryParse(
            s,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>A cent is written as 19.90, not 19.9 — the decimals belong to the euros.</summary>
    public static string FormatAmount(decimal value) => value.ToString("0.00", Fi);

    /// <summary>Percentages keep their decimals (22,5 %) and shed their zeros (24 %).</summary>
    public static string FormatPercent(decimal value) => value.ToString("0.##", Fi);

    /// <summary>For reading, where 1 971,12 € belongs and an editable "1971.12" does not.</summary>
    public static string FormatEuros(decimal value) => value.ToString("#,##0.00", Fi) + "\u00a0€";

    /// <summary>The day a document asked for, and nothing else: 25.5.2026, not 2026-05-25T00:00.</summary>
    public static string FormatDate(DateTime value) => value.ToString("d.M.yyyy", Fi);
}
