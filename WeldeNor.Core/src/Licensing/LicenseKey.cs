using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Avaimen human-readable muoto ja checksum - PUHTAASTI offline, mitään verkkoa tai palvelinta vasten.
/// </summary>
public static class LicenseKey
{
    /// <summary>
    /// Always written at the front of a formatted key. On input it is stripped only when the
    /// cleaned text is exactly prefix plus 20 symbols long.
    /// </summary>
    public const string Prefix = "P2A";

    /// <summary>Avaimen aakkosto merkkien 0-31 järjestyksessä - luodussa avaimessa prefiksin jälkeen.</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Sama aakkosto muiden koodien (esim. siirtokoodin) käyttöön.</summary>
    public const string Symbols = Alphabet;

    /// <summary>
    /// Twenty symbols in total: 19 random data symbols and one check symbol. Format splits them
    /// into four groups of five.
    /// </summary>
    public const int SymbolCount = 20;
    private const int GroupSize = 5;

    /// <summary>Ihmisen sekaannukset: I ja L luetaan merkiksi 1, O merkiksi 0 (kirjainkoosta riippumatta).</summary>
    private static char CanonicalChar(char c) => char.ToUpperInvariant(c) switch
    {
        'I' or 'L' => '1',
        'O' => '0',
        var other => other
    };

    /// <summary>Ryhmittelee kanonisen pelkän datan + checksumin näytölle.</summary>
    private static string Format(string symbols)
    {
        // The symbol count must be a multiple of GroupSize, or Append throws when it reaches past
        // the end of the string.
        var builder = new System.Text.StringBuilder(Prefix);
        for (var offset = 0; offset < symbols.Length; offset += GroupSize)
            builder.Append('-').Append(symbols, offset, GroupSize);
        return builder.ToString();
    }

    /// <summary>
    /// Normalisoi käyttäjän syöttämän avaimen kanoniseen, täsmälleen muotoiltuun esitykseen
    /// (<c>P2A-XXXXX-XXXXX-XXXXX-XXXXX</c>), tai <c>null</c> jos se ei ole kelvollinen.
    /// </summary>
    public static string? Normalize(string? text) => TryNormalize(text, out var canonical) ? canonical : null;

    public static bool IsValid(string? text) => TryNormalize(text, out _);

    public static bool TryNormalize(string? text, [NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Ohittaa välilyönnit ja väliviivat, kanonisoi muut merkit.
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Spaces, underscores and the Unicode hyphen and dash variants are all dropped, so any
            // grouping the user typed, or none at all, gives the same result.
            if (char.IsWhiteSpace(c) || c is '-' or '_' or '‐' or '‑' or '–' or '—') continue;
            // Mapping I, L and O here means those letters never fail the alphabet check below.
            builder.Append(CanonicalChar(c));
        }
        var cleaned = builder.ToString();

        // Input without the prefix, such as the bare 20 symbols, is also accepted.
        var data = cleaned.Length == Prefix.Length + SymbolCount && cleaned.StartsWith(Prefix, System.StringComparison.Ordinal)
            ? cleaned[Prefix.Length..]
            : cleaned;
        if (data.Length != SymbolCount) return false;
        // Only symbols that are in Alphabet pass. Any other letter is rejected, including U.
        if (data.Any(c => Alphabet.IndexOf(c) < 0)) return false;

        var dataAndCheck = data[..^1];
        // The check symbol is computed over the first 19 symbols and compared with the last one.
        if (CheckSymbol(dataAndCheck) != data[^1]) return false;

        canonical = Format(data);
        return true;
    }

    /// <summary>
    /// This is a Luhn-style check in base 32. Starting from the rightmost symbol, weights alternate
    /// 2, 1, 2, and so on. Each product is folded as product / 32 + product % 32; the largest
    /// product is 62, which folds to 1 + 30. Example: for "1", the product is 2, the sum is 2, and
    /// the check is Alphabet[30] = 'Y'.
    /// </summary>
    public static char CheckSymbol(string dataSymbols)
    {
        var weight = 2;
        var sum = 0;
        for (var i = dataSymbols.Length - 1; i >= 0; i--)
        {
            var index = Alphabet.IndexOf(dataSymbols[i]);
            if (index < 0) throw new System.ArgumentException(
                $"Merkki '{dataSymbols[i]}' ei kuulu avaimen aakkostoon.", nameof(dataSymbols));
            var product = weight * index;
            weight = weight == 2 ? 1 : 2;
            sum += product / 32 + product % 32;
        }
        // The outer % 32 maps a sum that is a multiple of 32 to '0' instead of index 32.
        return Alphabet[(32 - sum % 32) % 32];
    }

    /// <summary>Luo satunnaisen avaimen - kryptografisesti CSPRNG'llä.</summary>
    public static string Generate()
    {
        // This is one fewer than SymbolCount, which leaves room for the check symbol.
        var data = new char[GroupSize * 4 - 1];
        for (var i = 0; i < data.Length; i++)
            data[i] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
        var dataString = new string(data);
        var check = CheckSymbol(dataString);
        return Format(dataString + check);
    }

    /// <summary>
    /// Taso, jota avaimen haltijalle tarjotaan ilmoituksissa: avain ei kerro tasoaan, joten kelvollinen
    /// avain on maksullinen ja puuttuva tai virheellinen ilmainen.
    /// </summary>
    public static LicenseTier TierFor(string? text) => IsValid(text) ? LicenseTier.Paid : LicenseTier.Free;

    public static string Fingerprint(string canonicalKey) =>
        GartaRo.Sha256Hex($"weldenor-license:{canonicalKey}");

    /// <summary>Piilota avaimen keskiosa (UI / lokit) - ainoastaan prefiksi ja viimeinen
    /// ryhmä näkyy, jotta käyttäjä tunnistaa oman avaimensa tukipyyntöissä.</summary>
    public static string Mask(string canonicalKey)
    {
        if (canonicalKey.Length < GroupSize) return "•••••";
        // The last five characters of the argument are shown as they are, whatever the argument
        // contains.
        return $"{Prefix}-•••••-•••••-•••••-" + canonicalKey[^GroupSize..];
    }
}
