using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// The transfer short code: a 15-byte secret that keys both the download (which derives the
/// lookup identifier from it) and the decryption.
/// </summary>
/// <remarks>
/// The checksum reuses the check-symbol rule of licence keys. In the licence key the symbols
/// between hyphens are groups; here the whole block is secret, so the grouping is purely for
/// reading — no rule depends on any particular group boundary.
/// </remarks>
public static class TransferCode
{
    /// <summary>Identifies the code — lets a password manager, support and the recognizer spot it.</summary>
    public const string Prefix = "P2S";

    /// <summary>Crockford symbols in the block: 24 secret (120 bits = 15 bytes) + 1 check.</summary>
    public const int SymbolCount = 24 + 1;

    /// <summary>Length of the secret in bytes.</summary>
    public const int SecretBytes = 15;

    /// <summary>Groups of five.</summary>
    private const int GroupSize = 5;

    /// <summary>Generates a random code in canonical form.</summary>
    public static string Generate()
    {
        // Each symbol is drawn independently with a uniform cryptographic random index. For 24
        // symbols of 5 bits each, 24 × 5 = 120 bits = SecretBytes × 8.
        const string symbols = LicenseKey.Symbols;
        var raw = new char[SymbolCount - 1];
        for (int i = 0; i < raw.Length; i++)
        {
            raw[i] = symbols[RandomNumberGenerator.GetInt32(symbols.Length)];
        }

        string rawString = new string(raw);
        // The check symbol is computed over the 24 raw symbols only, and Format then groups all 25
        // into five groups of five.
        return Format(rawString + LicenseKey.CheckSymbol(rawString));
    }

    /// <summary>Normalizes user input.</summary>
    public static bool TryNormalize(string text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Whitespace and hyphens go and case is folded; I/L and O/0 are folded below.
        var cleaned = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // Hyphen, underscore and Unicode dash variants are dropped along with whitespace, so
            // codes pasted from formatted text still match.
            if (!char.IsWhiteSpace(ch) && ch is not ('-' or '_' or '‐' or '‑' or '–' or '—'))
            {
                cleaned.Append(char.ToUpperInvariant(ch));
            }
        }
        string value = cleaned.ToString();

        // The length must be 3 + 25 = 28 after cleaning. The prefix is checked after upper-casing,
        // so "p2s" is accepted.
        if (value.Length != Prefix.Length + SymbolCount || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var folded = new StringBuilder(SymbolCount);
        // Folding starts after the prefix. The "S" and the rest of the prefix are never altered.
        foreach (char c in value.AsSpan(Prefix.Length))
        {
            // Folding stays inside the code: it must never disturb the licence key recognizer.
            folded.Append(c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c
            });
        }

        string symbols = folded.ToString();
        if (symbols.Any(c => LicenseKey.Symbols.IndexOf(c) < 0))
        {
            return false;
        }

        // The check symbol is verified after folding, so I/L/O typos are corrected first and do
        // not fail the check.
        if (LicenseKey.CheckSymbol(symbols[..^1]) != symbols[^1])
        {
            return false;
        }

        canonical = Format(symbols);
        return true;
    }

    /// <summary>
    /// Finds a code in any text: a bare code, a quoted line, or one inside a URL. The whole text
    /// is tried first.
    /// </summary>
    public static bool TryFind(string text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (TryNormalize(text, out canonical))
        {
            return true;
        }

        // Look for a code embedded in longer text.
        foreach (Match match in Embedded.Matches(text))
        {
            if (TryNormalize(match.Value, out canonical))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the text seems to be meant as a code — for a helpful error message.</summary>
    public static bool LooksLikeTransferCode(string text)
    {
        // A string starting with the prefix that is also a valid licence key is not treated as a
        // transfer code.
        return text != null
            && text.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            && !LicenseKey.IsValid(text);
    }

    /// <summary>
    /// Decodes a canonical code back to the secret it carries. Inverse of the generator.
    /// Throws for anything but a valid code; run <see cref="TryNormalize"/> first.
    /// </summary>
    public static byte[] ToSecret(string canonical)
    {
        if (!TryNormalize(canonical, out string? normalized))
        {
            throw new ArgumentException("Siirtokoodi ei ole kelvollinen.", nameof(canonical));
        }

        // TryNormalize returns the formatted form, so hyphens are stripped again before the prefix
        // is cut off.
        string symbols = normalized.Replace("-", string.Empty, StringComparison.Ordinal)[Prefix.Length..];
        string secret = symbols[..^1]; // drop the check symbol

        var bytes = new byte[SecretBytes];
        int accumulator = 0;
        int bits = 0;
        int position = 0;
        foreach (char c in secret)
        {
            // Symbol index is its 5-bit value. 24 symbols give exactly 120 bits, so all 15 bytes
            // fill with no bits left over and position never exceeds 14.
            accumulator = (accumulator << 5) | LicenseKey.Symbols.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes[position++] = (byte)(accumulator >> bits);
                // Only the bits not yet emitted are kept, so the accumulator never holds more than
                // 12 bits and cannot overflow.
                accumulator &= (1 << bits) - 1;
            }
        }

        return bytes;
    }

    /// <summary>Formats prefix, symbols and check symbol as five-symbol groups.</summary>
    private static string Format(string symbols)
    {
        var result = new StringBuilder(Prefix);
        // This assumes the symbol count is a multiple of GroupSize. 25 gives five groups, for
        // example P2S-XXXXX-…-XXXXX.
        for (int i = 0; i < symbols.Length; i += GroupSize)
        {
            result.Append('-').Append(symbols, i, GroupSize);
        }

        return result.ToString();
    }

    /// <summary>A prefix followed by 25 symbols, each optionally preceded by separators.</summary>
    private static readonly Regex Embedded = new(
        @"P2S(?:[\s\-‐‑–—_]*[0-9A-Za-z]){25}(?![0-9A-Za-z])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
