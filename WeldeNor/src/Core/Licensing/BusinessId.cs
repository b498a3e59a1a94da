namespace WeldeNor.Core.Licensing;

/// <summary>
/// Suomalaisen Y-tunnuksen tarkistus ja kanoninen muoto 1234567-8.
/// Välilyönnit, viivat ja FI-etuliite sallitaan syötteessä.
/// </summary>
public static class BusinessId
{
    // Tarkistusnumeron painokertoimet
    private static readonly int[] Weights = { 7, 9, 10, 5, 8, 4, 2 };

    /// <summary>Kanoninen muoto; null, kun teksti ei ole kelvollinen Y-tunnus.</summary>
    public static string? Normalize(string? text) =>
        TryNormalize(text, out var valid) ? valid : null;

    /// <summary>Onko teksti kelvollinen Y-tunnus, ks. <see cref="Normalize"/>.</summary>
    public static bool IsValid(string? text) =>
        TryNormalize(text, out _);

    /// <summary>
    /// Poistaa välilyönnit ja viivat, FI-etuliitteen ja täydentää puuttuvan etunollan,
    /// tarkistaa tarkistusnumeron ja palauttaa kanonisen muodon.
    /// </summary>
    public static bool TryNormalize(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var letters = new System.Text.StringBuilder(text.Length);
        string denoted;
        foreach (var c in text.Trim())
        {
            if (char.IsWhiteSpace(c)) continue;
            // Besides the ASCII hyphen, this also skips Unicode hyphen, non-breaking hyphen, en
            // dash and em dash, which pasted text often contains.
            if (c is '-' or '‐' or '‑' or '–' or '—') continue;
            letters.Append(char.ToUpperInvariant(c));
        }
        denoted = letters.ToString();
        // The FI prefix is stripped after upper-casing and removing separators, so "fi 1234567-8"
        // is accepted.
        if (denoted.StartsWith("FI", StringComparison.Ordinal)) denoted = denoted[2..];
        // Seven digits without the check digit can't be told apart here. Any seven-character
        // remainder gets a leading zero and is then validated as eight digits.
        if (denoted.Length == 7) denoted = "0" + denoted; // etunolla voi puuttua
        if (denoted.Length != 8 || denoted.Any(c => c is < '0' or > '9')) return false;

        var computed = CheckDigit(denoted[..7]);
        // A remainder of 1 gives no check digit, so that prefix never forms a valid ID.
        if (computed is not { } check || check != denoted[7] - '0') return false;
        canonical = $"{denoted[..7]}-{denoted[7]}";
        return true;
    }

    /// <summary>
    /// 7-numeroisen alun tarkistusnumero, tai <c>null</c> jos sitä ei ole: painot 7, 9, 10, 5, 8, 4, 2,
    /// jakojäännös 11:llä; jäännös 1 tarkoittaa, ettei tunnus ole kelvollinen.
    /// </summary>
    public static int? CheckDigit(string sevenDigits)
    {
        if (sevenDigits.Length != 7 || sevenDigits.Any(c => c is < '0' or > '9'))
            throw new ArgumentException("Y-tunnuksen alussa pitää olla seitsemän numeroa.", nameof(sevenDigits));
        var sum = 0;
        for (var i = 0; i < 7; i++) sum += (sevenDigits[i] - '0') * Weights[i];
        // Example: with digits 0000001, sum = 1·2 = 2, so the remainder is 2 and the check digit
        // is 11 − 2 = 9, giving 0000001-9. A remainder of 0 gives 0.
        return (sum % 11) switch
        {
            0 => 0,
            1 => null,
            var r => 11 - r,
        };
    }
}
