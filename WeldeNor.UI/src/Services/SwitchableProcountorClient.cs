/*
 * Wraps an IProcountorClient that can be swapped at runtime and forwards each call to the
 * connection currently held. Each call also gets a timeout linked to the caller's token: saves use
 * SaveTimeout and queries use QueryCallTimeout. When the timeout cancels a call and the caller did
 * not, the OperationCanceledException becomes a ProcountorApiException. Saves mark its outcome as
 * unknown and queries do not. Cancellation by the caller propagates unchanged.
 */
using WeldeNor.Models;
using WeldeNor.Procountor;

namespace WeldeNor.UI.Services;

/// <summary>
/// Vaihdettava <see cref="IProcountorClient"/>: välittää kutsut parhaillaan valitulle
/// yhteydelle (<see cref="Current"/>) ja rajaa jokaisen kutsun aikakatkaisulla.
/// </summary>
public sealed partial class SwitchableProcountorClient : IProcountorClient
{
    // Kyselykutsujen aikakatkaisu.
    internal TimeSpan QueryCallTimeout { get; init; } = ProcountorSession.CallTimeout;

    /// <summary>
    /// Volatile so that a connection switch made on one thread is seen by calls on other threads
    /// without locking.
    /// </summary>
    private volatile IProcountorClient _current;

    public SwitchableProcountorClient(IProcountorClient current)
    {
        // Goes through the setter, so a null connection is rejected already at construction.
        Current = current;
    }

    public string EnvironmentKey => _current.EnvironmentKey;

    /// <summary>
    /// Returns a separate wrapper bound to the connection held right now, with the same query
    /// timeout. Switching this instance afterwards does not move the captured one.
    /// </summary>
    public IProcountorClient CaptureCurrent() => new SwitchableProcountorClient(_current)
    {
        QueryCallTimeout = QueryCallTimeout,
    };

    public IProcountorClient Current
    {
        get => _current;
        set => _current = value ?? throw new ArgumentNullException(nameof(value));
    }

    // Tallennuskutsujen aikakatkaisu.
    public static readonly TimeSpan SaveTimeout = TimeSpan.FromMinutes(3);

    public static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);

    public async Task<ProcountorSaveResult> CreateReceiptAsync(ReceiptData receipt, IReadOnlyList<ReceiptLine> lines, Stream pdfStream, bool startNewLedger = false, CancellationToken cancellationToken = default)
    {
        // Aikakatkaisun jälkeen kuitti on voinut silti tallentua, joten tallennusta ei toisteta
        // vaan käyttäjää pyydetään tarkistamaan tilanne ennen uutta yritystä.
        using CancellationTokenSource timeout = CreateTimeout(cancellationToken, SaveTimeout);
        // The exception filter tells the timeout apart from caller cancellation. Only when the
        // linked source fired and the caller's token did not is the call reported as timed out.
        try
        {
            // Read once so the save and the EnvironmentKey stamped on the result come from the
            // same connection, even if Current changes meanwhile.
            IProcountorClient client = _current;
            ProcountorSaveResult result = await client.CreateReceiptAsync(receipt, lines, pdfStream, startNewLedger, timeout.Token).ConfigureAwait(false);

            // Tulokseen merkitään yhteys, jolla tosite tallennettiin.
            return result with { EnvironmentKey = result.EnvironmentKey ?? client.EnvironmentKey };
        }
        catch (OperationCanceledException ex) when (timeout is not null && timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The exception is flagged outcomeUnknown because the request may have reached
            // Procountor before the timeout.
            throw new ProcountorApiException(
                "Procountor ei vastannut ajoissa, joten ei ole varmaa, tallentuiko kuitti. " +
                "Tarkista Procountorista ennen kuin yrität uudelleen, ettei kuitti tallennu kahdesti.",
                outcomeUnknown: true, innerException: ex);
        }
    }

    public async Task RetryAttachmentAsync(ProcountorSaveResult result, Stream pdfStream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(pdfStream);
        // An attachment that is already uploaded returns at once, before any connection check or
        // timeout is created.
        if (result.AttachmentUploaded) return;

        // Liite on lähetettävä samalle yhteydelle, jolla tosite tallennettiin.
        IProcountorClient client = _current;
        // The result is checked against the connection read here before the upload starts, and
        // that same client then makes the upload.
        result.RequireMatchingConnection(client.EnvironmentKey);

        using CancellationTokenSource timeout = CreateTimeout(cancellationToken, SaveTimeout);
        try
        {
            await client.RetryAttachmentAsync(result, pdfStream, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (timeout is not null && timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // As with the save, the upload may have gone through, so the outcome is reported as
            // unknown.
            throw new ProcountorApiException(
                "Procountor ei vastannut ajoissa, joten ei ole varmaa, tallentuiko liite. " +
                "Tarkista tosite Procountorista.",
                outcomeUnknown: true, innerException: ex);
        }
    }

    public async Task<bool> HasUnfinishedLedgerAsync(ReceiptData receipt, CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource timeout = CreateTimeout(cancellationToken, QueryCallTimeout);
        try
        {
            // Queries read _current directly; each reads it once, so the call goes to a single
            // connection.
            return await _current.HasUnfinishedLedgerAsync(receipt, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (timeout is not null && timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // outcomeUnknown is false for queries, unlike saves, because a query leaves nothing
            // uncertain behind.
            throw new ProcountorApiException(
                "Procountor ei vastannut ajoissa keskeneräisten tositteiden haussa.",
                outcomeUnknown: false, innerException: ex);
        }
    }

    public async Task<ProcountorExchangeRate?> GetExchangeRateAsync(string currency, DateTime day, CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource timeout = CreateTimeout(cancellationToken, QueryCallTimeout);
        try
        {
            return await _current.GetExchangeRateAsync(currency, day, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (timeout is not null && timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new ProcountorApiException(
                "Procountor ei vastannut ajoissa valuuttakurssin haussa.",
                outcomeUnknown: false, innerException: ex);
        }
    }

    public async Task<ProcountorFiscalPeriods?> GetFiscalPeriodsAsync(CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource timeout = CreateTimeout(cancellationToken, QueryCallTimeout);
        try
        {
            return await _current.GetFiscalPeriodsAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (timeout is not null && timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new ProcountorApiException(
                "Procountor ei vastannut ajoissa tilikausien haussa.",
                outcomeUnknown: false, innerException: ex);
        }
    }

    /// <summary>
    /// The linked source cancels when either the caller cancels or the time runs out. Callers
    /// dispose it with using, which also releases its link to the caller's token.
    /// </summary>
    internal static CancellationTokenSource CreateTimeout(CancellationToken callerToken, TimeSpan timeout)
    {
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        linked.CancelAfter(timeout);
        return linked;
    }
}
