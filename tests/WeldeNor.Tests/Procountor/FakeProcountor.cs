/*
 * Stands in for the Procountor REST API as an HttpMessageHandler. Tests register answers for a
 * method and an exact path with query, and the handler records every request before picking an
 * answer. Client and Auth put the real ProcountorClient and ProcountorAuthService on this same
 * handler, so token requests are recorded and answered here too. A token request gets a default
 * answer unless a test routes the token path itself, and an unrouted call gets a 404 JSON error.
 * TestFolder gives each store its own temporary folder.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using WeldeNor.Core;
using WeldeNor.Procountor;

namespace WeldeNor.Tests.Procountor;

/// <summary>Procountor's REST API as the test answers it: every request is recorded with its body.</summary>
internal sealed class FakeProcountor : HttpMessageHandler
{
    public const string BaseUrl = "https://pts-api.procountor.com";
    public const string ApiKey = "company-api-key";

    /// <summary>
    /// Routes are searched in the order they were registered, so the first route for a method and
    /// path wins over any later one.
    /// </summary>
    private readonly List<(HttpMethod Method, string PathAndQuery, Func<int, HttpResponseMessage> Answer)> _routes = [];

    public List<Call> Calls { get; } = [];

    /// <summary>Answers the call; the answer gets how many times this route was called before.</summary>
    public FakeProcountor On(HttpMethod method, string pathAndQuery, Func<int, HttpResponseMessage> answer)
    {
        _routes.Add((method, pathAndQuery, answer));
        return this;
    }

    public FakeProcountor On(HttpMethod method, string pathAndQuery, string json, HttpStatusCode status = HttpStatusCode.OK)
        => On(method, pathAndQuery, _ => Reply(status, json));

    public static HttpResponseMessage Reply(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public IReadOnlyList<Call> To(HttpMethod method, string pathAndQuery)
        => Calls.Where(c => c.Method == method && c.PathAndQuery == pathAndQuery).ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var path = request.RequestUri!.PathAndQuery;
        // The request is recorded before routing. An unmatched request therefore still appears in
        // Calls, and every request counts toward its route's call number.
        Calls.Add(new Call(request.Method, path, body, request.Headers.Authorization?.ToString()));
        // The default token answer is skipped as soon as any route uses the token path, whatever
        // that route's method.
        if (request.Method == HttpMethod.Post && path == "/api/oauth/token" && !_routes.Any(r => r.PathAndQuery == path))
        {
            return Reply(HttpStatusCode.OK, """{"access_token":"token-1","token_type":"bearer","expires_in":3600}""");
        }

        // When nothing matches, FirstOrDefault on the value tuple gives a default tuple whose
        // Answer is null.
        var route = _routes.FirstOrDefault(r => r.Method == request.Method && r.PathAndQuery == path);
        return route.Answer is null
            ? Reply(HttpStatusCode.NotFound, """{"errors":[{"message":"Not found"}]}""")
            : route.Answer(Calls.Count(c => c.Method == request.Method && c.PathAndQuery == path) - 1);
    }

    /// <summary>
    /// The client as the program builds it, with a direct login, the seeded VAT statuses and
    /// the given posting rules.
    /// </summary>
    public ProcountorClient Client(PostingRulesConfig? rules = null)
    {
        var http = new HttpClient(this);
        // Delay returns at once, so retries after busy answers run without waiting. The bucket
        // cache file lives in a fresh folder for each client.
        return new ProcountorClient(http, Auth(http), new ProcountorClientOptions
        {
            BaseUrl = BaseUrl,
            ApiKey = ApiKey,
            DefaultAccount = "4000",
            PostingRulesProvider = () => rules ?? PostingRules.CreateDefault(),
            VatStatusConfigProvider = _ => ProcountorVatStatusConfigProvider.CreateDefaultConfig(),
            BucketCache = new ProcountorBucketCache(Path.Combine(TestFolder.Create(), ProcountorBucketCache.FileName)),
            Delay = (_, _) => Task.CompletedTask,
        });
    }

    public static ProcountorAuthService Auth(HttpClient http, string baseUrl = BaseUrl)
        => new(http, new ProcountorAuthSettings(baseUrl, ApiKey, "client-id", "client-secret", "https://localhost/callback"), broker: null);
}

internal sealed record Call(HttpMethod Method, string PathAndQuery, string Body, string? Authorization)
{
    /// <summary>
    /// The body is parsed again on every access, so a body that is not JSON throws here.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}

internal static class TestFolder
{
    /// <summary>
    /// One root per test run, named with a new GUID under the system temp folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "weldenor-procountor-" + Guid.NewGuid().ToString("N"));

    public static string Create()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Procountor's data folder (VAT statuses, log) points at a temporary folder for every test.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() => ProcountorEnvironment.DataDirectoryOverride = Create();
}
