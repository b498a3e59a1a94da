using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Procountor;

/// <summary>
/// What Procountor connection this process holds, described for a support conversation: the host it talks
/// to, how it logs in, and the identifiers support always asks for first (API URL, company ID).
/// One place that records the session and one place that renders it — the log-file header and
/// the copy-to-clipboard block — so the two cannot drift apart.
/// </summary>
public static class ProcountorSupportInfo
{
    /// <summary>The sandbox (PTS) API host.</summary>
    public const string PtsHost = "pts-api.procountor.com";

    /// <summary>Shown in place of a fact that is not known.</summary>
    public const string Unknown = "ei tiedossa";

    /// <summary>Shown before the first connection in this run.</summary>
    public const string NotConnected = "ei yhdistetty";

    public const string DirectLogin = "suora kirjautuminen";
    public const string BrokeredLogin = "valtenor.ai-välitys";

    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss zzz";

    private static Session? _current;

    private static readonly object Gate = new();

    /// <summary>What the connection in this process resolved to, or <see langword="null"/> if no Procountor request has happened yet.</summary>
    public static Session? Current
    {
        get
        {
            lock (Gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Records the connection in this process. A different connection — environment, login path or company —
    /// is reported once to the log file; reporting the same connection on every request would only repeat
    /// the diagnostic line without adding information.
    /// </summary>
    public static void RecordSession(string baseUrl, bool? directLogin, int? companyId, string environmentKey)
    {
        Session session;
        bool changed;

        lock (Gate)
        {
            var previous = _current;
            session = new Session(baseUrl, directLogin, companyId, environmentKey, DateTimeOffset.Now);
            // Only base URL, login path and company decide "changed"; a new environment key or a
            // later EstablishedAt alone logs nothing. The host compares case-insensitively, so
            // "API.procountor.com" against "api.procountor.com" counts as the same connection.
            changed = previous is null
                      || !string.Equals(previous.BaseUrl, baseUrl, StringComparison.OrdinalIgnoreCase)
                      || previous.DirectLogin != directLogin
                      || previous.CompanyId != companyId;
            // The newest session always replaces the old one, even when unchanged, so
            // EstablishedAt tracks the latest recording rather than the first.
            _current = session;
        }

        // Logging happens outside the lock so a slow log write never holds up readers of Current.
        if (changed)
        {
            // The session is already known here, so the configured host is not needed and passes
            // as null.
            ProcountorLog.Info(BuildLogHeader(session, configuredBaseUrl: null, AppVersionText()));
        }
    }

    /// <summary>Test seam: forgets the recorded session.</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            _current = null;
        }
    }

    /// <summary>Which Procountor environment a base URL points at, as a person says it: <c>PTS</c>, <c>Tuotanto</c> or the host itself.</summary>
    public static string DescribeEnvironment(string? baseUrl)
    {
        if (!TryGetUri(baseUrl, out var uri))
        {
            return Unknown;
        }

        // The host match is exact and ordinal; any other host is shown as itself rather than as
        // Unknown.
        return uri.Host switch
        {
            PtsHost => "PTS",
            "api.procountor.com" => "Tuotanto",
            var host => host,
        };
    }

    /// <summary>The Procountor API a base URL points at, e.g. <c>pts-api.procountor.com/api</c>.</summary>
    public static string DescribeApi(string? baseUrl)
    {
        if (!TryGetUri(baseUrl, out var uri))
        {
            return Unknown;
        }

        return uri.Authority + uri.AbsolutePath.TrimEnd('/') + "/api";
    }

    /// <summary>"direct login" vs. "valtenor.ai broker" — from the auth service's own knowledge of which it uses.</summary>
    public static string DescribeLoginMode(bool? directLogin)
        => directLogin is null ? Unknown : directLogin.Value ? DirectLogin : BrokeredLogin;

    /// <summary>
    /// Whether API calls are signed by the user session (direct login) rather than by the valtenor.ai token broker.
    /// <see langword="null"/> when the connection is not <see cref="ProcountorAuthService"/> — the support
    /// information must not claim a mode it cannot know.
    /// </summary>
    internal static bool? GetDirectLogin(IProcountorAuthService authService)
        => authService is ProcountorAuthService service ? !service.UsesTokenBroker : null;

    /// <summary>
    /// The <c>companyId</c> claim of the session information.
    /// </summary>
    internal static int? ReadCompanyId(System.Text.Json.JsonElement sessionInfo)
    {
        if (sessionInfo.ValueKind != System.Text.Json.JsonValueKind.Object
            || !sessionInfo.TryGetProperty("companyId", out var claim))
        {
            return null;
        }

        // The claim may arrive either as a JSON number or as a string.
        if (claim.ValueKind == System.Text.Json.JsonValueKind.Number && claim.TryGetInt32(out var number))
        {
            return number;
        }

        // NumberStyles.None rejects signs, spaces and separators: "123" parses, "-5", " 123" and
        // "1,234" give null. A number too large for int also gives null in either form.
        return claim.ValueKind == System.Text.Json.JsonValueKind.String
               && int.TryParse(claim.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                   ? parsed
                   : null;
    }

    /// <summary>
    /// One line for the start of the per-user log file. Reflects the connection in use; before the first
    /// connection of the run, the configured host — labelled as such, so it is not mistaken for a connection.
    /// </summary>
    public static string BuildLogHeader(Session? session, string? configuredBaseUrl, string appVersion)
    {
        var header = new StringBuilder("Tukitiedot: ohjelma ").Append(OneLine(appVersion));

        if (session is not null)
        {
            header.Append(", ympäristö ").Append(DescribeEnvironment(session.BaseUrl))
                  .Append(", API ").Append(DescribeApi(session.BaseUrl))
                  .Append(", kirjautuminen ").Append(DescribeLoginMode(session.DirectLogin))
                  .Append(", companyId ").Append(DescribeCompanyId(session.CompanyId));
        }
        else
        {
            header.Append(", ympäristö ").Append(DescribeEnvironment(configuredBaseUrl))
                  .Append(", API ").Append(DescribeApi(configuredBaseUrl))
                  .Append(" (asetuksista, yhteyttä ei ole vielä muodostettu)");
        }

        return header.ToString();
    }

    /// <summary>
    /// The line for a new log file, written as the file's first line.
    /// </summary>
    internal static string? LogHeaderForLogStart()
    {
        // Any failure here returns null instead of a header line.
        try
        {
            var session = Current;
            string? configuredBaseUrl = null;

            if (session is null)
            {
                // The configured host is read only when nothing has been recorded yet; a live
                // session always wins.
                try
                {
                    configuredBaseUrl = AppSettings.GetProcountorBaseUrl();
                }
                catch
                {
                    // A malformed host in the settings is reported on the first real operation.
                }
            }

            return BuildLogHeader(session, configuredBaseUrl, AppVersionText());
        }
        catch
        {
            // Best effort — support text never decides whether the application starts.
            return null;
        }
    }

    /// <summary>
    /// The copy-to-clipboard block: what the support conversation needs about the session, in Finnish.
    /// A recorded session is not used while the saved settings point somewhere else — that is a reset that
    /// has not been signed in again yet, and the block says which environment the next connection will use.
    /// </summary>
    public static string BuildSupportText(ProcountorAuthSettings? settings, Session? session,
                                          string appVersion, string operatingSystem, DateTimeOffset now)
    {
        string? settingsBaseUrl = null;

        if (settings is not null)
        {
            // An empty or blank BaseUrl in the settings means production, so the block names the
            // host the next connection would use.
            settingsBaseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl)
                ? "https://api.procountor.com"
                : settings.BaseUrl;
        }

        // Without settings there is nothing to compare against, and the recorded session is kept
        // as it is.
        if (session is not null && settings is not null && !SameConnection(session, settings, settingsBaseUrl))
        {
            // Dropping the session also hides its company ID and connection time, and the login
            // mode falls back to whether the settings hold client credentials.
            session = null;
        }

        var baseUrl = session?.BaseUrl ?? settingsBaseUrl;
        // The login mode from a live session wins over the one implied by the settings.
        var directLogin = session?.DirectLogin ?? settings?.HasClientCredentials;

        var text = new StringBuilder();
        text.AppendLine("WeldeNor – tukitiedot");
        text.Append("Aika: ").AppendLine(now.ToString(TimeFormat, CultureInfo.InvariantCulture));
        text.Append("Ohjelman versio: ").AppendLine(OneLine(appVersion));
        text.Append("Käyttöjärjestelmä: ").AppendLine(OneLine(operatingSystem));
        text.Append("Procountor-ympäristö: ").AppendLine(DescribeEnvironment(baseUrl));
        text.Append("Procountorin API: ").AppendLine(DescribeApi(baseUrl));
        text.Append("Kirjautumistapa: ").AppendLine(DescribeLoginMode(directLogin));
        text.Append("Procountor-yhteys: ").AppendLine(session is null
            ? NotConnected
            : "muodostettu " + session.EstablishedAt.ToString(TimeFormat, CultureInfo.InvariantCulture));
        // The last line has no line break, so the block ends without a trailing newline.
        text.Append("Procountorin yritystunnus (companyId): ").Append(DescribeCompanyId(session?.CompanyId));

        return text.ToString();
    }

    /// <summary>The block from the live application state.</summary>
    public static string BuildCurrentSupportText()
    {
        ProcountorAuthSettings? settings = null;

        try
        {
            settings = ProcountorAuthSettings.FromAppSettings();
        }
        catch (Exception ex)
        {
            // A malformed account or host — the block still reports what it recorded, and says what it could
            // not know. Only the exception type (never its message, which can name a host) goes to the log file.
            AppLog.Error("[ProcountorSupportInfo] Asetusten luku: " + ex.GetType().Name);
        }

        // Settings that failed to read stay null, so the block falls back to the recorded session
        // alone.
        return BuildSupportText(settings, Current, AppVersionText(), DescribeOperatingSystem(), DateTimeOffset.Now);
    }

    public static string DescribeOperatingSystem()
    {
        try
        {
            var name = OperatingSystem.IsWindows() ? "Windows"
                       : OperatingSystem.IsMacOS() ? "macOS"
                       : OperatingSystem.IsLinux() ? "Linux"
                       : RuntimeInformation.OSDescription;

            return DescribeOperatingSystem(name, Environment.OSVersion.Version,
                                           RuntimeInformation.OSArchitecture,
                                           RuntimeInformation.ProcessArchitecture);
        }
        catch
        {
            return Unknown;
        }
    }

    internal static string DescribeOperatingSystem(string name, Version version,
                                                   Architecture osArchitecture, Architecture processArchitecture)
    {
        // Version fields that are not set are -1: a revision above 0 shows four parts, otherwise a
        // set build shows three and else two. E.g. 10.0.22631.0 gives "10.0.22631".
        var parts = version.Revision > 0 ? version.ToString(4)
                     : version.Build >= 0 ? version.ToString(3)
                     : version.ToString(2);
        var architecture = ArchitectureName(osArchitecture);

        // The process architecture is named only when it differs from the operating system's, so a
        // matching build shows one name.
        if (processArchitecture != osArchitecture)
        {
            // e.g. an x64 build running on arm64: "(arm64, ohjelma x64)"
            architecture += ", ohjelma " + ArchitectureName(processArchitecture);
        }

        return $"{OneLine(name)} {parts} ({architecture})";
    }

    private static string ArchitectureName(Architecture architecture)
        => architecture.ToString().ToLowerInvariant();

    private static string DescribeCompanyId(int? companyId)
        => companyId?.ToString(CultureInfo.InvariantCulture) ?? Unknown;

    /// <summary>
    /// Same environment and same account as the connection recorded — the host alone cannot tell two
    /// accounts apart, because Procountor has one host for every company.
    /// </summary>
    private static bool SameConnection(Session session, ProcountorAuthSettings settings, string? configuredBaseUrl)
    {
        // When the session has an environment key, it must match the key computed from the
        // settings' host and API key; this separates accounts that share one host.
        if (session.EnvironmentKey is not null)
        {
            try
            {
                return string.Equals(session.EnvironmentKey,
                                     ProcountorEnvironment.ComputeEnvironmentKey(configuredBaseUrl, settings.ApiKey),
                                     StringComparison.Ordinal);
            }
            catch (ProcountorConfigurationException)
            {
                // Settings that cannot produce a key count as a different connection, so the stale
                // session is not shown.
                return false;
            }
        }

        // With no key recorded, only the API address can be compared, and two companies on one
        // host look the same.
        return string.Equals(DescribeApi(session.BaseUrl), DescribeApi(configuredBaseUrl), StringComparison.Ordinal);
    }

    private static bool TryGetUri(string? baseUrl, out Uri uri)
    {
        uri = null!;

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }

        try
        {
            // ValidateBaseUrl decides what counts as a valid URL; any rejection it raises turns
            // into Unknown in the output instead of an exception.
            uri = new Uri(ProcountorEnvironment.ValidateBaseUrl(baseUrl));
            return true;
        }
        catch (ProcountorConfigurationException)
        {
            return false;
        }
    }

    private static string AppVersionText()
    {
        try
        {
            // A failure to read the version must never stop a header or block from being built.
            return GartaRo.Display(GartaRo.AppVersion);
        }
        catch
        {
            return Unknown;
        }
    }

    /// <summary>line breaks withdrawn — a fact value may never spill past its one line in either rendering.</summary>
    private static string OneLine(string? text)
        => string.IsNullOrWhiteSpace(text) ? Unknown : text.ReplaceLineEndings(" ").Trim();

    /// <summary>
    /// One Procountor connection in this process: the host it answers from, how it speaks to it, which
    /// company it holds, the key of its environment and when it was made.
    /// </summary>
    public sealed record Session(string BaseUrl, bool? DirectLogin, int? CompanyId, string? EnvironmentKey, DateTimeOffset EstablishedAt)
    {
        /// <summary>
        /// The text form shows only BaseUrl, DirectLogin and CompanyId; the environment key and
        /// time are left out.
        /// </summary>
        public override string ToString()
            => $"ProcountorSupportInfo.Session {{ BaseUrl = {BaseUrl}, DirectLogin = {DirectLogin}, CompanyId = {CompanyId} }}";
    }
}
