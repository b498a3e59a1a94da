using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// WeldeNor-lisenssiavaimen muotoilu- ja tarkistussummalogiikka.
/// <list type="bullet">
///   <item>Perusmerkit ovat Crockford-Base32-aakkoston 32 merkkiä
///   (<c>0123456789ABCDEFGHJKMNPQRSTVWXYZ</c>): I, L, O ja U puuttuvat.</item>
///   <item>Avaimen viimeinen perusmerkki on aikaisempien merkkien
///   Luhn-mod-32-tarkistusmerkki.</item>
///   <item>Muoto: <c>P2A-XXXXX-XXXXX-XXXXX-XXXXX</c> (20 perusmerkkiä,
///   joista viimeinen on tarkistusmerkki).</item>
/// </list>
/// </summary>
public static class LicenseKey
{
    /// <summary>Avaimen etuliite.</summary>
    public const string Prefix = "P2A";

    /// <summary>Crockford Base32, 32 perusmerkkiä.</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Perusmerkkejä yhteensä (viimeinen on tarkistussumma).</summary>
    public const int SymbolCount = 20;

    /// <summary>
    /// 20 symbols / 5 gives the four groups written by Format.
    /// </summary>
    private const int GroupSize = 5;

    /// <summary>
    /// Normalisoi kirjoitetun avaimen muotoon <c>P2A-XXXXX-XXXXX-XXXXX-XXXXX</c>,
    /// tai <c>null</c> jos teksti ei ole kelvollinen avain.
    /// </summary>
    public static string? Normalize(string? text) =>
        TryNormalize(text, out string? canonical) ? canonical : null;

    /// <summary>
    /// Onko teksti kelvollinen avain.
    /// </summary>
    public static bool IsValid(string? text) => TryNormalize(text, out _);

    /// <summary>
    /// Normalisoi kirjoitetun avaimen ja tarkistaa sen pituuden, merkit ja tarkistusmerkin.
    /// </summary>
    public static bool TryNormalize(string? text, [NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var sb = new StringBuilder(text.Length);
        foreach (char raw in text)
        {
            // Spaces, underscores and the hyphen and dash variants are ignored, so any grouping
            // the user types is accepted.
            if (char.IsWhiteSpace(raw) || raw is '-' or '_' or '‐' or '‑' or '–' or '—')
            {
                continue;
            }
            // Crockford: sekaannusmahdolliset merkit korjataan perusmerkkeihin.
            char c = char.ToUpperInvariant(raw) switch { 'I' or 'L' => '1', 'O' => '0', _ => char.ToUpperInvariant(raw) };
            sb.Append(c);
        }

        string symbols = sb.ToString();
        // The prefix is removed only when the total length is exactly 23. "P2A" alone, or a
        // 20-symbol key that starts with P2A, is kept whole.
        if (symbols.Length == Prefix.Length + SymbolCount
            && symbols.StartsWith(Prefix, StringComparison.Ordinal))
        {
            symbols = symbols[Prefix.Length..];
        }
        if (symbols.Length != SymbolCount)
        {
            return false;
        }
        if (symbols.Any(c => Alphabet.IndexOf(c) < 0))
        {
            return false;
        }
        // The check symbol covers the first 19 symbols. A single changed symbol changes the sum.
        if (CheckSymbol(symbols[..^1]) != symbols[^1])
        {
            return false;
        }

        canonical = Format(symbols);
        return true;
    }

    /// <summary>
    /// Luhn-mod-32: tarkistusmerkki annetuille perusmerkeille (kaikki paitsi viimeinen).
    /// Painot alkavat oikealta luvusta 2 ja vuorottelevat 1:n ja 2:n välillä.
    /// </summary>
    public static char CheckSymbol(string dataSymbols)
    {
        int factor = 2;
        int sum = 0;
        for (int i = dataSymbols.Length - 1; i >= 0; i--)
        {
            int d = Alphabet.IndexOf(dataSymbols[i]);
            if (d < 0)
            {
                throw new ArgumentException(
                    $"Merkki '{dataSymbols[i]}' ei kuulu avaimen aakkostoon.", nameof(dataSymbols));
            }
            // With factor 2 and d = 31, addend = 62, which adds 62/32 + 62%32 = 1 + 30 = 31 to the
            // sum.
            int addend = factor * d;
            factor = factor == 2 ? 1 : 2;
            sum += addend / Alphabet.Length + addend % Alphabet.Length;
        }
        // The outer % maps a sum that is a multiple of 32 to symbol '0' instead of index 32.
        return Alphabet[(Alphabet.Length - sum % Alphabet.Length) % Alphabet.Length];
    }

    /// <summary>
    /// Uusi avain kryptografisella satunnaislukugeneraattorilla valituista perusmerkeistä.
    /// </summary>
    public static string Generate()
    {
        // 19 random data symbols. The 20th is their check symbol, so a generated key always passes
        // TryNormalize.
        var chars = new char[SymbolCount - 1];
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        string data = new(chars);
        return Format(string.Concat(data, CheckSymbol(data)));
    }

    /// <summary>
    /// Avaimen sormenjälki.
    /// </summary>
    public static string Fingerprint(string canonicalKey) => GartaRo.Sha256Hex(
        "weldenor-license:" + canonicalKey);

    /// <summary>
    /// Maskattu muoto näkymiin ja lokeihin: vain viisi viimeistä merkkiä näkyvät.
    /// Lyhyestä tekstistä palautetaan pelkkä maski.
    /// </summary>
    public static string Mask(string canonicalKey) =>
        canonicalKey.Length >= 5 ? Prefix + "-•••••-•••••-•••••-" + canonicalKey[^5..] : "•••••";

    /// <summary>Perusmerkit viiden merkin ryhmiin: P2A-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
    private static string Format(string symbols)
    {
        var sb = new StringBuilder(Prefix);
        for (int i = 0; i < symbols.Length; i += GroupSize)
        {
            sb.Append('-').Append(symbols, i, GroupSize);
        }
        return sb.ToString();
    }
}
