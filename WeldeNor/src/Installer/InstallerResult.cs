/*
 * Holds a list of warning messages, empty at construction.
 */
namespace WeldeNor.Installer;

internal sealed class InstallerResult
{
    public List<string> Warnings { get; } = [];
}
