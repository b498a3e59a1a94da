using System.Globalization;
using WeldeNor.Core.Licensing;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

/// <summary>
/// Tallentaa kuitin vain tositekiintiön varauksella (<see cref="IVoucherGate"/>) ja ilmoittaa
/// varauksen lopputuloksen palvelulle. Lisenssin hylkäys tai täysi kiintiö keskeyttää tallennuksen
/// ennen kuin Procountoriin lähetetään mitään. Muut kutsut välitetään sellaisinaan.
/// </summary>
public sealed class VoucherGatedProcountorClient : IProcountorClient
{
    private readonly IProcountorClient _inner;
    private readonly IVoucherGate _gate;

    public VoucherGatedProcountorClient(IProcountorClient inner, IVoucherGate gate)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
    }

    public string? EnvironmentKey => _inner.EnvironmentKey;

    public async Task<ProcountorSaveResult> CreateReceiptAsync(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        Stream pdfStream,
        bool startNewLedger = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // The reservation throws for a refused licence or a full quota, so nothing is saved then.
        var reservation = await _gate.ReserveAsync(KindOf(receipt), cancellationToken).ConfigureAwait(false);

        ProcountorSaveResult result;
        try
        {
            result = await _inner.CreateReceiptAsync(receipt, lines, pdfStream, startNewLedger, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The outcome is reported even when the caller cancelled, so the reservation is
            // settled either way.
            await _gate.ReportAsync(reservation, ok: false, ErrorCode(ex), CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // A document saved without its attachment is still a saved voucher.
        await _gate.ReportAsync(reservation, ok: true, null, CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    public Task RetryAttachmentAsync(ProcountorSaveResult result, Stream pdfStream, CancellationToken cancellationToken = default)
        => _inner.RetryAttachmentAsync(result, pdfStream, cancellationToken);

    public Task<bool> HasUnfinishedLedgerAsync(ReceiptData receipt, CancellationToken cancellationToken = default)
        => _inner.HasUnfinishedLedgerAsync(receipt, cancellationToken);

    public Task<ProcountorExchangeRate> GetExchangeRateAsync(string currency, DateTime day, CancellationToken cancellationToken = default)
        => _inner.GetExchangeRateAsync(currency, day, cancellationToken);

    public Task<ProcountorFiscalPeriods?> GetFiscalPeriodsAsync(CancellationToken cancellationToken = default)
        => _inner.GetFiscalPeriodsAsync(cancellationToken);

    private static VoucherKind KindOf(ReceiptData receipt) => receipt.SaveMode switch
    {
        SaveMode.ExpenseClaim => VoucherKind.ExpenseClaim,
        _ => VoucherKind.Memo,
    };

    /// <summary>
    /// A short reason for the service's log, never a message text: "procountor:422",
    /// "procountor:500:outcome_unknown", "validation" and so on.
    /// </summary>
    internal static string ErrorCode(Exception exception) => exception switch
    {
        ProcountorApiException api => "procountor:"
            + (api.StatusCode is { } status ? ((int)status).ToString(CultureInfo.InvariantCulture) : "network")
            + (api.OutcomeUnknown ? ":outcome_unknown" : string.Empty),
        ProcountorValidationException => "validation",
        ProcountorConfigurationException => "configuration",
        OperationCanceledException => "cancelled",
        _ => exception.GetType().Name,
    };
}
