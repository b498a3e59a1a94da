using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WeldeNor.Installer;

/// <summary>Command line arguments of the installer.</summary>
internal sealed class InstallerOptions
{
    /// <summary>
    /// Strips every leading '-' and '/', so "--silent", "/silent" and "-silent" all match the same
    /// switch name.
    /// </summary>
    private static string Normalize(string arg) => arg.TrimStart('-', '/');

    public bool Uninstall { get; private init; }
    public bool Silent { get; private init; }                 // no windows
    public bool RemoveData { get; private init; }             // with /uninstall: removes the data and logs as well
    public string? LogPath { get; private init; }             // log file instead of the default log folder

    /// <summary>Set when running as a relocated copy of the installer.</summary>
    public bool Relocated { get; private init; }

    /// <summary>Set when running as the elevated processor of the same command.</summary>
    public bool Elevated { get; private init; }

    public IReadOnlyList<string> Arguments { get; private init; } = Array.Empty<string>();

    public static InstallerOptions Parse(IEnumerable<string> args)
    {
        // Blank and whitespace-only arguments are dropped first, so "log" followed by an empty
        // argument takes the next real argument as its path.
        var list = args.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();

        bool Has(string name) => list.Any(a => Normalize(a).Equals(name, StringComparison.OrdinalIgnoreCase));

        string? log = null;
        // When the log switch is given more than once, the last one wins.
        for (var i = 0; i < list.Count; i++)
        {
            var a = Normalize(list[i]);
            if (a.StartsWith("log=", StringComparison.OrdinalIgnoreCase) || a.StartsWith("log:", StringComparison.OrdinalIgnoreCase))
                log = a[4..].Trim('"');
            else if (a.Equals("log", StringComparison.OrdinalIgnoreCase) && i + 1 < list.Count)
                log = list[i + 1].Trim('"');
        }

        return new InstallerOptions
        {
            Uninstall = Has("uninstall"),
            Silent = Has("silent") || Has("quiet"),
            RemoveData = Has("remove-data"),
            LogPath = string.IsNullOrWhiteSpace(log) ? null : Path.GetFullPath(log),
            Relocated = Has("relocated"),
            Elevated = Has("elevated"),
            Arguments = list,
        };
    }
}
