/*
 * Exercises UpdateManifest.Parse and IsAllowedDownload on JSON built by one helper with
 * overridable fields. Parse returns either a manifest with an empty reason or null with a reason,
 * and the tests pin that reason exactly or by prefix. Download addresses are refused if they are
 * on another host or port, use plain http, carry user info, are relative, or have .exe only in the
 * query. Loopback http passes only from the same origin.
 */
using WeldeNor.Core.Updates;

namespace WeldeNor.Tests.Updates;

public class UpdateManifestTests
{
    private static readonly Uri Source = new("https://updates.example/api/updates/weldenor");
    /// <summary>
    /// The hash mixes upper and lower case so the parse test can show it comes back lowercased.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    /// <summary>
    /// In the $$ raw string, single braces are literal JSON and double braces are holes. Size is
    /// passed as text so any number can be injected unquoted.
    /// </summary>
    private static string Json(string url = "https://updates.example/files/WeldeNorSetup-1.2.3.exe",
        string product = "WeldeNor", string version = "1.2.3", string sha = Sha, string size = "1234")
        => $$"""{"product":"{{product}}","version":"{{version}}","url":"{{url}}","sha256":"{{sha}}","size":{{size}}}""";

    [Fact]
    public void ParsesReleaseAndNormalisesVersionAndHash()
    {
        var manifest = UpdateManifest.Parse(Json(), Source, out var reason);

        Assert.NotNull(manifest);
        Assert.Equal("", reason);
        // A three-part version is padded with a zero revision, while VersionText keeps the text as
        // given.
        Assert.Equal(new Version(1, 2, 3, 0), manifest.Version);
        Assert.Equal("1.2.3", manifest.VersionText);
        Assert.Equal(Sha.ToLowerInvariant(), manifest.Sha256);
        Assert.Equal(1234, manifest.Size);
    }

    [Theory]
    [InlineData("https://evil.example/WeldeNorSetup.exe")]        // another host
    [InlineData("http://updates.example/WeldeNorSetup.exe")]      // release host without https
    [InlineData("https://updates.example:8443/WeldeNorSetup.exe")] // release host on another port
    [InlineData("https://updates.example/WeldeNorSetup.zip?x=.exe")] // extension only in the query
    [InlineData("https://user@updates.example/WeldeNorSetup.exe")] // user info
    [InlineData("/files/WeldeNorSetup.exe")]                       // relative
    public void RefusesDownloadAddressesOutsideTheRules(string url)
    {
        // Only the prefix is pinned, so the text after it may vary with the address.
        Assert.Null(UpdateManifest.Parse(Json(url: url), Source, out var reason));
        Assert.StartsWith("latausosoite ei kelpaa", reason);
    }

    [Fact]
    public void LoopbackHttpIsAcceptedOnlyFromTheSameOrigin()
    {
        var local = new Uri("http://127.0.0.1:5055/api/updates");
        // Scheme, host and port match the loopback source, so it passes. A different port fails,
        // and the same loopback address fails when the source is the public release endpoint.
        Assert.True(UpdateManifest.IsAllowedDownload(new Uri("http://127.0.0.1:5055/f/Setup.exe"), local));
        Assert.False(UpdateManifest.IsAllowedDownload(new Uri("http://127.0.0.1:6000/f/Setup.exe"), local));
        Assert.False(UpdateManifest.IsAllowedDownload(new Uri("http://127.0.0.1:5055/f/Setup.exe"), Source));
    }

    /// <summary>
    /// These cases cover a foreign product name, a leading v in the version (echoed in the reason),
    /// a three-character hash, and a size of 1073741825, one past 2^30 bytes.
    /// </summary>
    [Theory]
    [InlineData("Other", "1.2.3", Sha, "1", "vastaus ei koske WeldeNoria")]
    [InlineData("WeldeNor", "v1.2", Sha, "1", "versio ei kelpaa (v1.2)")]
    [InlineData("WeldeNor", "1.2.3", "abc", "1", "SHA-256-tiiviste puuttuu tai ei kelpaa")]
    [InlineData("WeldeNor", "1.2.3", Sha, "1073741825", "koko puuttuu tai ei kelpaa")]
    public void RefusesFieldsThatDoNotValidate(string product, string version, string sha, string size, string expected)
    {
        Assert.Null(UpdateManifest.Parse(Json(product: product, version: version, sha: sha, size: size), Source, out var reason));
        Assert.Equal(expected, reason);
    }

    [Fact]
    public void RefusesAnotherPlatformAndNonJson()
    {
        // The JSON that parses by default is refused when arm64 is asked for, and the reason names
        // that platform.
        Assert.Null(UpdateManifest.Parse(Json(), Source, out var reason, platform: "arm64"));
        Assert.Equal("vastaus ei koske alustaa arm64", reason);
        // Text that is not JSON gives null with a reason instead of throwing.
        Assert.Null(UpdateManifest.Parse("not json", Source, out reason));
        Assert.Equal("vastaus ei ole JSONia", reason);
    }
}
