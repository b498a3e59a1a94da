/*
 * Test doubles shared by the licensing and onboarding tests. ServiceStub is an HttpMessageHandler
 * that records each request with its body and returns whatever its answer function builds.
 * TestClock is a TimeProvider whose current time the test sets. TestData supplies a device hash
 * and unique temporary file paths.
 */
using System.Net;
using System.Text;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Tests.Licensing;

/// <summary>The service as the test answers it: each request is recorded with its body.</summary>
internal sealed class ServiceStub(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public static readonly Uri BaseUri = new("https://service.test/");

    public List<(HttpRequestMessage Request, string Body)> Calls { get; } = [];

    public static ServiceStub Json(HttpStatusCode status, string json) => new((_, _) => Reply(status, json));

    /// <summary>
    /// Throws HttpRequestException from every send, the same exception HttpClient raises when the
    /// network fails, so clients behave as if the service were unreachable.
    /// </summary>
    public static ServiceStub Offline() => new((_, _) => throw new HttpRequestException("no route"));

    public static HttpResponseMessage Reply(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public HttpClient Client() => new(this);

    /// <summary>
    /// Throws if no request has been recorded yet, because indexing from the end of an empty list
    /// is out of range.
    /// </summary>
    public string LastBody => Calls[^1].Body;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read and recorded before the answer runs, so a call is logged even when the
        // answer throws. The lock keeps Calls consistent if requests overlap.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        lock (Calls) Calls.Add((request, body));
        return answer(request, body);
    }
}

/// <summary>A clock the test sets.</summary>
internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

internal static class TestData
{
    public static readonly string Device = GartaRo.Sha256Hex("test-device");

    /// <summary>
    /// A new GUID folder per call keeps files from different tests apart; only the path is built
    /// here, and nothing is created on disk.
    /// </summary>
    public static string TempFile(string name) =>
        Path.Combine(Path.GetTempPath(), "weldenor-tests", Guid.NewGuid().ToString("N"), name);
}
