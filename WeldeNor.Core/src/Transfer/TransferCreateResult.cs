/*
 * Outcome, message and optional expiry, cancel token and device-swap flag from creating a transfer
 * code.
 */
namespace WeldeNor.Core.Transfer;

/// <summary>Siirtokoodin luomisen lopputulos.</summary>
public sealed record TransferCreateResult(
    TransferCreateOutcome Outcome,
    string Message,
    DateTimeOffset? ExpiresAt = null,
    string? CancelToken = null,
    bool DeviceSwap = false)
{
    /// <summary>
    /// Only the Created outcome counts as success.
    /// </summary>
    public bool IsSuccess => Outcome == TransferCreateOutcome.Created;
}
