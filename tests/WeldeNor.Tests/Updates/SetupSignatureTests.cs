/*
 * Tests the setup-program signature checks: a certificate from another signer is refused, a file
 * without the setup program's version info is refused, and trust result codes are turned into
 * text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WeldeNor.Core.Updates;

namespace WeldeNor.Tests.Updates;

public class SetupSignatureTests
{
    [Fact]
    public void RefusesACertificateOfAnotherSigner()
    {
        // The throwaway self-signed certificate is valid from a day ago to a day ahead, so expiry
        // is not what this test exercises.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Someone Else, O=Someone Else, C=FI", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        Assert.StartsWith("allekirjoittaja ei ole", SetupSignature.CheckSigner(certificate));
    }

    [Fact]
    public void RefusesAFileThatIsNotTheSetupProgram()
    {
        // The test assembly's own file is checked, so the reason must be the not-the-setup-program
        // text.
        var reason = SetupSignature.CheckVersionInfo(typeof(SetupSignatureTests).Assembly.Location, new Version(1, 0));
        Assert.StartsWith("tiedosto ei ole WeldeNorin asennusohjelma", reason);
    }

    /// <summary>
    /// The unchecked casts turn hex codes above int.MaxValue into the negative ints Describe takes.
    /// The second code has no text of its own, so it comes back as hex.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x800B0100), "ei allekirjoitusta")]
    [InlineData(unchecked((int)0x80000001), "0x80000001")]
    public void DescribesTrustResults(int result, string expected)
        => Assert.Equal(expected, SetupSignature.Describe(result));
}
