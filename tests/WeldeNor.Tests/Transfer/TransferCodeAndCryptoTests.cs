/*
 * Tests TransferCode and TransferCrypto directly. A code must be found inside a forwarded email
 * body, look-alike letters must be folded before the check symbol is checked, and a code with an
 * altered last symbol must be refused. An envelope must open only with keys from the same code and
 * password. Password acceptance is checked against eight characters after trimming.
 */
using System.Security.Cryptography;
using System.Text;
using WeldeNor.Core.Transfer;

namespace WeldeNor.Tests.Transfer;

public class TransferCodeAndCryptoTests
{
    [Fact]
    public void EmailedCodeIsFoundInThePastedMessageWithTyposFolded()
    {
        var code = TransferCode.Generate();
        // The body is built in UTC for colleague mode, then quoted with "> " after a line of text,
        // and TryFind still extracts the code.
        var body = TransferEmail.Body(code, DateTimeOffset.UtcNow, TransferMode.Colleague, TimeZoneInfo.Utc);

        Assert.True(TransferCode.TryFind("Välitetty viesti:\n> " + body, out var found));
        Assert.Equal(code, found);
        // O for 0 and l for 1 are folded before the check symbol is checked.
        Assert.True(TransferCode.TryNormalize(code.Replace('0', 'O').Replace('1', 'l').ToLowerInvariant(), out var folded));
        Assert.Equal(code, folded);
    }

    [Fact]
    public void CodeWithABrokenCheckSymbolIsRefused()
    {
        var code = TransferCode.Generate();
        // The last character becomes A, or B if it was already A, so the check symbol always
        // changes.
        var broken = code[..^1] + (code[^1] == 'A' ? 'B' : 'A');
        Assert.False(TransferCode.TryNormalize(broken, out _));
        // DeriveKeys throws ArgumentException for such a code, so a bad code never reaches key
        // derivation.
        Assert.Throws<ArgumentException>(() => TransferCrypto.DeriveKeys(broken, "salasana1"));
    }

    [Fact]
    public void EnvelopeOpensOnlyWithTheSameCodeAndPassword()
    {
        var code = TransferCode.Generate();
        var plain = Encoding.UTF8.GetBytes("{\"schema\":1}");
        // The password is given in decomposed form. The matching keys below show that it derives
        // the same keys as the composed form.
        using var keys = TransferCrypto.DeriveKeys(code, "Pässwörd 1".Normalize(NormalizationForm.FormD));
        var envelope = TransferCrypto.Seal(plain, keys);

        using (var same = TransferCrypto.DeriveKeys(code, "Pässwörd 1"))
        {
            Assert.Equal(keys.Lookup, same.Lookup);
            Assert.Equal(plain, TransferCrypto.Open(envelope, same));
        }
        using (var otherPassword = TransferCrypto.DeriveKeys(code, "Pässwörd 2"))
        {
            // The lookup comes from the code alone; the auth and the key need the password too.
            Assert.Equal(keys.Lookup, otherPassword.Lookup);
            Assert.NotEqual(keys.AuthHash, otherPassword.AuthHash);
            Assert.ThrowsAny<CryptographicException>(() => TransferCrypto.Open(envelope, otherPassword));
        }
        // Flipping the low bit of the last byte makes Open throw, and so does a three-byte
        // envelope.
        envelope[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => TransferCrypto.Open(envelope, keys));
        Assert.ThrowsAny<CryptographicException>(() => TransferCrypto.Open([2, 0, 0], keys));
    }

    [Theory]
    [InlineData("12345678", true)]
    [InlineData(" 1234567 ", false)]
    public void PasswordNeedsEightCharactersAfterTrimming(string? password, bool acceptable) =>
        Assert.Equal(acceptable, TransferCrypto.IsAcceptablePassword(password));
}
