/*
 * Holds the data passed through a Procountor activation: StartAsync returns a start record that
 * the caller later hands back to GetStatusAsync to poll for a status listing the activated
 * companies. Sealed starts and cancellation are offered as default interface methods.
 */
using System.Text.Json;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Procountor;

public sealed record ProcountorActivationStart(
    string ActivationId,
    string PollSecret,
    Uri ActivationUrl,
    DateTimeOffset ExpiresAt,
    ActivationKeyPair? SealKeys = null,
    string? Environment = null)
{
    public bool IsSealed => SealKeys is not null;

    /// <summary>
    /// Leaves out ActivationId, PollSecret, ActivationUrl and SealKeys, so logging the record shows
    /// only its expiry and whether it is sealed.
    /// </summary>
    public override string ToString() =>
        $"ProcountorActivationStart {{ ExpiresAt = {ExpiresAt:O}, IsSealed = {IsSealed} }}";
}

public sealed record ProcountorActivatedCompany(
    long CompanyId,
    string? CompanyName,
    string ApiKey)
{
    /// <summary>
    /// A blank or null name falls back to the id, e.g. CompanyId 42 gives "Yritys 42"; otherwise
    /// the name is trimmed.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(CompanyName)
            ? $"Yritys {CompanyId}"
            : CompanyName.Trim();

    /// <summary>
    /// Only the id is printed, keeping ApiKey out of logs.
    /// </summary>
    public override string ToString() =>
        $"ProcountorActivatedCompany {{ CompanyId = {CompanyId} }}";
}

public sealed record ProcountorActivationStatus(
    ProcountorActivationState State,
    IReadOnlyList<ProcountorActivatedCompany> Companies,
    string? Message = null,
    string? SealedResult = null)
{
    /// <summary>
    /// One shared instance with an empty company list and no message or sealed result.
    /// </summary>
    public static ProcountorActivationStatus Pending { get; } =
        new(
            ProcountorActivationState.Pending,
            []);

    public override string ToString() =>
        $"ProcountorActivationStatus {{ State = {State}, Companies = {Companies.Count} }}";
}

public interface IProcountorActivationService
{
    Task<ProcountorActivationStart> StartAsync(
        string environment,
        CancellationToken ct);

    Task<ProcountorActivationStatus> GetStatusAsync(
        ProcountorActivationStart activation,
        CancellationToken ct);

    /// <summary>
    /// By default this just calls StartAsync, so a start is sealed only if an implementation
    /// overrides this or StartAsync itself sets SealKeys.
    /// </summary>
    Task<ProcountorActivationStart> StartSealedAsync(
        string environment,
        CancellationToken ct)
        => StartAsync(environment, ct);

    /// <summary>
    /// By default nothing is cancelled and the call completes at once.
    /// </summary>
    Task CancelAsync(
        ProcountorActivationStart activation,
        CancellationToken ct)
        => Task.CompletedTask;
}
