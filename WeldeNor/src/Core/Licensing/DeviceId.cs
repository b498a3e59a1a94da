using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WeldeNor.Core;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Laitetunnisteen johtaminen. Ylälaitos näkee vain hashin, joka on domainkohtainen,
/// ei koneen tunnistetta sellaisenaan.
/// </summary>
public static class DeviceId
{
    /// <summary>
    /// Domain-erotin hashin edessä.
    /// </summary>
    public const string HashPrefix = "weldenor-device:";

    /// <summary>
    /// Computed once per process on first access, so the registry read, ioreg call or fallback file
    /// write happens at most once per run.
    /// </summary>
    private static readonly Lazy<string> LazyHash = new(() =>
        Resolve(ReadMachineGuidSafe, DefaultFallbackFile));

    /// <summary>Tämän asiakaslaitteen tunnisteen hash, joka menee pyyntöihin.</summary>
    public static string Hash => LazyHash.Value;

    /// <summary>
    /// Varatunnisteen tiedosto. Sitä käytetään vain, kun koneen omaa tunnistetta ei saada
    /// luettua, eli <see cref="ReadMachineGuidSafe"/> palautti null.
    /// </summary>
    public static string DefaultFallbackFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WeldeNor", "device-id");

    /// <summary>Linjaa MachineGuid domainkohtaiseksi hashiksi. Ei I/O:ta — testattava.</summary>
    public static string ComputeHash(string machineGuid) =>
        GartaRo.Sha256Hex(HashPrefix + machineGuid.Trim().ToLowerInvariant());

    /// <summary>
    /// MachineGuid, tai jos sitä ei voi lukea, varatunniste hashattuna.
    /// </summary>
    public static string Resolve(Func<string?> readMachineGuid, string fallbackFile)
    {
        // Null or whitespace from the reader, such as an unreadable registry key or a non-Windows,
        // non-Mac system, sends us to the stored random fallback.
        string? guid = readMachineGuid();

        return string.IsNullOrWhiteSpace(guid)
            ? ComputeHash(ReadOrCreateFallbackGuid(fallbackFile))
            : ComputeHash(guid);
    }

    /// <summary>Samassa järjestelmässä yksi varatunniste kertaalleen luotuna.</summary>
    private static string ReadOrCreateFallbackGuid(string fallbackFile)
    {
        try
        {
            // An unreadable or non-GUID file is treated as absent and replaced, so a corrupt
            // fallback changes the device hash once and then stays stable.
            if (File.Exists(fallbackFile) && Guid.TryParse(File.ReadAllText(fallbackFile).Trim(), out var existing))
                return existing.ToString("D");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Luodaan uusi tunniste.
        }

        // If saving fails, this GUID holds only for this process, and the next run gets a
        // different hash.
        var fresh = Guid.NewGuid().ToString("D");
        try
        {
            // The folder may not exist on first run, and WriteAllText does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(fallbackFile)!);
            File.WriteAllText(fallbackFile, fresh);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Tallennus ei ole edellytys toimintaan.
            AppLog.Error("[DeviceId] Laitetunnistetta ei voitu tallentaa: " + e.Message);
        }

        return fresh;
    }

    /// <summary>
    /// MachineGuid Windowsilla, IOPlatformUUID Macilla, muualla null.
    /// </summary>
    private static string? ReadMachineGuidSafe()
    {
        // Mac-ajossa tunniste on IOPlatformUUID.
        if (OperatingSystem.IsMacOS())
            return ReadMacPlatformUuid();

        // Other platforms have no machine ID source here and always use the fallback file.
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            return ReadMachineGuid();
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Macin oma laitetunniste ioregista. Vastaa rekisterin MachineGuidiä,
    /// joten DeviceId.ComputeHash antaa Macille saman hashin laitteelle yli
    /// suoritusten.
    /// </summary>
    private static string? ReadMacPlatformUuid()
    {
        // /usr/sbin/ioreg, ei pelkkä "ioreg": muuten lopputulos riippuu
        // siitä, mitä PATHiin sattuu olemaan asetettu.
        try
        {
            // Full path to ioreg, so the result does not depend on PATH.
            using var process = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg")
            {
                ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" },
                UseShellExecute = false,
                // stdout on luettava ennen WaitForExitiä.
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            });
            if (process is null)
                return null;

            // Reading starts before the wait so a full stdout pipe cannot block ioreg while we
            // wait for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            // A hung ioreg must not stall the first Hash access for more than five seconds; it is
            // killed and the fallback used.
            if (!process.WaitForExit(5_000))
            {
                // Kill throws if the process exited between the timeout and this call; that case
                // needs no handling.
                try { process.Kill(); } catch (InvalidOperationException) { }
                return null;
            }

            return ParseIoregPlatformUuid(stdout.Result);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            AppLog.Error("[DeviceId] IOPlatformUUID:n luku epäonnistui: " + e.Message);
            return null;
        }
    }

    /// <summary>Poimii IOPlatformUUID-arvon ioregin tulosteesta. Ei I/O:ta — testattava.</summary>
    internal static string? ParseIoregPlatformUuid(string? ioregOutput)
    {
        // Muoto: "IOPlatformUUID" = "1234ABCD-1234-1234-1234-123456789ABC"
        var match = Regex.Match(ioregOutput ?? "",
            "\"IOPlatformUUID\"\\s*=\\s*\"([0-9A-Fa-f-]{36})\"");
        // Normalising to lowercase "D" form makes the same UUID give the same hash whatever case
        // ioreg prints.
        return match.Success && Guid.TryParse(match.Groups[1].Value, out var guid)
            ? guid.ToString("D")
            : null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        // Registry64: 32-bittinen prosessi näkisi muuten WoW64-näkymän.
        using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key or a non-string value gives null, which leads to the fallback.
        return key?.GetValue("MachineGuid") as string;
    }
}
