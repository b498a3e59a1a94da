/*
 * Apply's outcome: applied section names, error texts, and the backup folder or null.
 */
namespace WeldeNor.Core.Transfer;

public sealed record TransferApplyReport(
    IReadOnlyList<string> Applied,
    IReadOnlyList<string> Errors,
    string? BackupDirectory);
