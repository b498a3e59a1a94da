/*
 * Stands in for a Procountor client when no API key is configured. The receipt, attachment and
 * ledger operations throw ProcountorConfigurationException carrying one message chosen at
 * construction. The exchange-rate and fiscal-period lookups return null instead of failing.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

/// <summary>
/// Procountor-ajuri placeholder kun API-avainta ei ole. Heittää
/// <see cref="ProcountorConfigurationException"/>, jolla UI osaa ohjata
/// käyttäjän API-avaimen syöttöön.
/// </summary>
public sealed class ProcountorClientStub : IProcountorClient
{
    /// <summary>
    /// Used whenever no usable reason is passed to the constructor.
    /// </summary>
    public const string NotConfiguredMessage =
        "Procountor-yhteyttä ei ole määritetty. Syötä Procountorin API-avain asetuksiin ja käynnistä sovellus uudelleen.";

    /// <summary>
    /// Set once in the constructor and shared by all three throwing methods.
    /// </summary>
    private readonly string _message;

    public ProcountorClientStub()
        : this(null)
    {
    }

    /// <summary>
    /// A null, empty or whitespace-only reason such as "   " is replaced by NotConfiguredMessage;
    /// any other text is kept unchanged, without trimming.
    /// </summary>
    public ProcountorClientStub(string? reason)
    {
        _message = string.IsNullOrWhiteSpace(reason)
            ? NotConfiguredMessage
            : reason;
    }

    public Task<ProcountorSaveResult> CreateReceiptAsync(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        Stream pdfStream,
        bool startNewLedger = false,
        CancellationToken cancellationToken = default)
    {
        // The method is not async, so the exception is thrown at the call itself rather than
        // stored in a returned task.
        throw new ProcountorConfigurationException(_message, null);
    }

    public Task RetryAttachmentAsync(
        ProcountorSaveResult result,
        Stream pdfStream,
        CancellationToken cancellationToken = default)
    {
        throw new ProcountorConfigurationException(_message, null);
    }

    public Task<bool> HasUnfinishedLedgerAsync(
        ReceiptData receipt,
        CancellationToken cancellationToken = default)
    {
        throw new ProcountorConfigurationException(_message, null);
    }

    /// <summary>
    /// Returns a completed task with null, so callers get no rate instead of an exception.
    /// </summary>
    public Task<ProcountorExchangeRate?> GetExchangeRateAsync(string currency, DateTime day, CancellationToken cancellationToken = default)
        => Task.FromResult<ProcountorExchangeRate?>(null);

    /// <summary>
    /// Likewise completes with null rather than throwing.
    /// </summary>
    public Task<ProcountorFiscalPeriods?> GetFiscalPeriodsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ProcountorFiscalPeriods?>(null);
}
