/*
 * Turns a JSON release description into a validated UpdateManifest record and keeps update
 * progress in a small JSON status file. Parse checks one field after another and returns null with
 * the first failure text in reason. It relies on IsAllowedDownload for the address and on
 * TryParseVersion, which SetupSignature also uses, to bring versions to four parts. UpdateStatus
 * writes itself through a temporary file, and TryRead turns a missing or malformed file into null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeNor.Core.Updates;

/// <summary>
/// Julkaisun metatiedot: versio, latausosoite, SHA-256-tiiviste ja koko.
/// </summary>
public sealed record UpdateManifest(
   Version Version,
   string VersionText,
   Uri Download,
   string Sha256,
   long Size)
{
   /// <summary>
   /// Tietoa ei hyväksytä latausta varten, ellei osoite ole julkaisupalvelimen https-linkki
   /// oletusportilla tai samassa lähteessä kuin vastaus. Paikallinen http hyväksytään vain
   /// samasta lähteestä.
   /// </summary>
   public static UpdateManifest? Parse(string json, Uri source, out string reason,
      string extension = ".exe", string? platform = null)
   {
      // Cleared first so that a successful parse leaves an empty reason. Every failure path sets
      // it through Fail.
      reason = "";
      try
      {
         using var document = JsonDocument.Parse(json);
         var root = document.RootElement;
         if (root.ValueKind != JsonValueKind.Object)
            return Fail("vastaus ei ole JSON-objekti", out reason);
         if (!string.Equals(Text(root, "product"), "WeldeNor", StringComparison.OrdinalIgnoreCase))
            return Fail("vastaus ei koske WeldeNoria", out reason);
         // The platform field is only checked when the caller passes one. A null platform accepts
         // any platform field, or none.
         if (platform is not null && !string.Equals(Text(root, "platform"), platform, StringComparison.OrdinalIgnoreCase))
            return Fail($"vastaus ei koske alustaa {platform}", out reason);

         var versionText = Text(root, "version");
         if (!TryParseVersion(versionText, out var version))
            return Fail($"versio ei kelpaa ({versionText})", out reason);

         var urlText = Text(root, "url");
         if (!Uri.TryCreate(urlText, UriKind.Absolute, out var url) || !IsAllowedDownload(url, source, extension))
            return Fail($"latausosoite ei kelpaa ({urlText})", out reason);

         var sha = Text(root, "sha256");
         // A missing or non-string field is null and fails here. The 64 hex digits are stored
         // lower-cased, so the record holds one form whatever the input case.
         if (sha is null || !Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$"))
            return Fail("SHA-256-tiiviste puuttuu tai ei kelpaa", out reason);

         // The size must be a JSON number that fits a long, above zero and at most 1,073,741,824
         // bytes (1 GiB). A fractional or quoted size fails.
         if (!root.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number
            || !size.TryGetInt64(out var length) || length <= 0 || length > 1_073_741_824)
            return Fail("koko puuttuu tai ei kelpaa", out reason);

         return new UpdateManifest(version, versionText!, url, sha!.ToLowerInvariant(), length);
      }
      catch (JsonException)
      {
         return Fail("vastaus ei ole JSONia", out reason);
      }
   }

   public static bool IsAllowedDownload(Uri absoluteUrl, Uri source, string extension = ".exe")
   {
      // The extension test looks at the path only, so a query string after the file name does not
      // affect it. Any user name or password in the address rejects it.
      if (!absoluteUrl.IsAbsoluteUri || !string.IsNullOrEmpty(absoluteUrl.UserInfo)
         || !absoluteUrl.AbsolutePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
      {
         return false;
      }
      // Two ways to pass: the fixed release host over https on its default port, or an address
      // whose scheme, host and port equal the source's. Plain http passes only the second way, and
      // only for loopback addresses.
      var productionHost = absoluteUrl.Scheme == Uri.UriSchemeHttps
         && absoluteUrl.IsDefaultPort
         && absoluteUrl.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase);
      var sameOrigin = (absoluteUrl.Scheme == Uri.UriSchemeHttps
            || (absoluteUrl.Scheme == Uri.UriSchemeHttp && absoluteUrl.IsLoopback))
         && string.Equals(absoluteUrl.Scheme, source.Scheme, StringComparison.OrdinalIgnoreCase)
         && string.Equals(absoluteUrl.Host, source.Host, StringComparison.OrdinalIgnoreCase)
         && absoluteUrl.Port == source.Port;
      return productionHost || sameOrigin;
   }

   public static bool TryParseVersion(string? text, out Version version)
   {
      version = new Version(0, 0, 0, 0);
      // The pattern allows two to four dot-separated parts of one to nine digits each. Signs,
      // spaces, a single number or five parts are rejected before Version.TryParse runs.
      if (string.IsNullOrWhiteSpace(text) || !Regex.IsMatch(text, @"^\d{1,9}(\.\d{1,9}){1,3}$"))
         return false;
      if (!Version.TryParse(text, out var parsed))
         return false;
      version = Normalize(parsed);
      return true;
   }

   public static Version Normalize(Version version) => new(
      version.Major,
      version.Minor,
      Math.Max(version.Build, 0),
      Math.Max(version.Revision, 0));

   private static UpdateManifest? Fail(string why, out string reason)
   {
      reason = why;
      return null;
   }

   private static string? Text(JsonElement root, string name)
   {
      return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
         ? value.GetString()
         : null;
   }
}

/// <summary>Päivityksen tilatiedosto.</summary>
public sealed record UpdateStatus
{
   public required UpdateState State { get; init; }
   public required string Trigger { get; init; }
   public required DateTimeOffset Started { get; init; }
   public DateTimeOffset Updated { get; init; }
   public string? Version { get; init; }
   public int? Percent { get; init; }
   public required string Message { get; init; }
   public string? Log { get; init; }

   /// <summary>
   /// Checking, Downloading, Verifying, Installing and Replacing are the named states that do not
   /// count as finished.
   /// </summary>
   public bool IsFinished => State is UpdateState.Installed or UpdateState.UpToDate
      or UpdateState.Deferred or UpdateState.Disabled or UpdateState.Failed
      or UpdateState.DisabledByPolicy or UpdateState.Reinstalled;

   /// <summary>Onko tämä "päivitä nyt" -ajon tila, joka alkoi annetun hetken jälkeen.</summary>
   public bool IsNowRunStartedAfter(DateTimeOffset triggered)
      => string.Equals(Trigger, "now", StringComparison.OrdinalIgnoreCase) && Started >= triggered;

   /// <summary>Lukee tilatiedoston; puuttuva tai viallinen tiedosto antaa null.</summary>
   public static UpdateStatus? TryRead(string path)
   {
      try
      {
         using var document = JsonDocument.Parse(File.ReadAllText(path));
         var root = document.RootElement;
         // A missing state, trigger, started or message property, a non-object root, or a value of
         // the wrong kind throws, and the catch below turns that into null.
         var name = root.GetProperty("state").GetString();
         // The text is compared with StateName of each enum value in declaration order. An unknown
         // name makes First throw, which is caught. A name shared by several values resolves to
         // the first of them.
         var state = Enum.GetValues<UpdateState>().First(s => StateName(s) == name);
         return new UpdateStatus
         {
            State = state,
            Trigger = root.GetProperty("trigger").GetString()!,
            Started = root.GetProperty("started").GetDateTimeOffset(),
            Updated = root.TryGetProperty("updated", out var updated) ? updated.GetDateTimeOffset() : default,
            Version = root.TryGetProperty("version", out var version) ? version.GetString() : null,
            Percent = root.TryGetProperty("percent", out var percent) ? percent.GetInt32() : null,
            Message = root.GetProperty("message").GetString()!,
            Log = root.TryGetProperty("log", out var log) ? log.GetString() : null,
         };
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
         or KeyNotFoundException or InvalidOperationException or FormatException)
      {
         return null;
      }
   }

   public string ToJson()
   {
      using var stream = new MemoryStream();
      // The writer is disposed before ToArray so that its buffered output is flushed into the
      // stream.
      using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
      {
         writer.WriteStartObject();
         writer.WriteString("state", StateName(State));
         writer.WriteString("trigger", Trigger);
         // Times are written in UTC in the round-trip format, which GetDateTimeOffset in TryRead
         // reads back.
         writer.WriteString("started", Started.UtcDateTime.ToString("O",
            System.Globalization.CultureInfo.InvariantCulture));
         writer.WriteString("updated", Updated.UtcDateTime.ToString("O",
            System.Globalization.CultureInfo.InvariantCulture));
         // Unset optional fields are left out, and TryRead treats absent version, percent and log
         // as null.
         if (Version is not null)
            writer.WriteString("version", Version);
         if (Percent.HasValue)
            writer.WriteNumber("percent", Percent.Value);
         writer.WriteString("message", Message);
         if (Log is not null)
            writer.WriteString("log", Log);
         writer.WriteEndObject();
      }
      return Encoding.UTF8.GetString(stream.ToArray());
   }

   /// <summary>Kirjoittaa tilan väliaikaistiedoston kautta, jotta lukija ei näe keskeneräistä tiedostoa.</summary>
   public void Write(string path)
   {
      // The temporary name is the target path plus eight random hex characters. It therefore sits
      // in the same directory, and concurrent writers do not share one temporary file.
      var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
      File.WriteAllText(temp, ToJson(), new UTF8Encoding(false));
      // Passing true replaces an existing status file instead of throwing.
      File.Move(temp, path, true);
   }

   /// <summary>
   /// Failed and any value not listed here fall through to "failed".
   /// </summary>
   private static string StateName(UpdateState state) => state switch
   {
      UpdateState.Checking => "checking",
      UpdateState.Downloading => "downloading",
      UpdateState.Verifying => "verifying",
      UpdateState.Installing => "installing",
      UpdateState.Replacing => "replacing",
      UpdateState.Reinstalled => "reinstalled",
      UpdateState.DisabledByPolicy => "disabled-by-policy",
      UpdateState.Installed => "installed",
      UpdateState.UpToDate => "up-to-date",
      UpdateState.Deferred => "deferred",
      UpdateState.Disabled => "disabled",
      _ => "failed"
   };
}
