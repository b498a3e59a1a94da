/*
 * Reads the installer's version once. It prefers the informational version with any '+' build
 * metadata cut off, so '1.2.3+abc' becomes '1.2.3', and otherwise falls back to the assembly
 * version or '0.0.0'.
 */
using System.Reflection;

namespace WeldeNor.Installer;

/// <summary>Asennusohjelman versio InformationalVersion-attribuutista ilman build-metadataa.</summary>
internal static class AppVersion
{
    public static string Current { get; } = Read();

    private static string Read()
    {
        Assembly assembly = typeof(AppVersion).Assembly;
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(version))
        {
            int metadataStart = version.IndexOf('+');
            return metadataStart > 0 ? version[..metadataStart] : version;
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
