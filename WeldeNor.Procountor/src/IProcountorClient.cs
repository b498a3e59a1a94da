using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WeldeNor.Core;
using WeldeNor.Models;

namespace WeldeNor.Procountor
{
    /// <summary>
    /// Posts a parsed receipt to Procountor as a finance ledger row, together with its PDF attachment.
    /// </summary>
    public interface IProcountorClient
    {
        /// <summary>
        /// Gets the exchange rate between a currency and the company base currency for a specific day.
        /// </summary>
        Task<ProcountorExchangeRate> GetExchangeRateAsync(string currency, DateTime day, CancellationToken cancellationToken = default);

        /// <summary>
        /// Stable, company-free fingerprint of the Procountor environment the target
        /// API key belongs to. None by default. Used to namespace cached
        /// per-environment state so it never leaks across companies or environments.
        /// </summary>
        string? EnvironmentKey => null;

        /// <summary>
        /// The accounting periods currently open for entry in the target company. Null when the
        /// lookup is unavailable or unreadable, which callers treat as unknown rather than as a
        /// closed period. Read-only.
        /// </summary>
        Task<ProcountorFiscalPeriods?> GetFiscalPeriodsAsync(CancellationToken cancellationToken = default) => Task.FromResult<ProcountorFiscalPeriods?>(null);

        /// <summary>
        /// Creates the ledger row and uploads the PDF as its attachment. When the upload fails
        /// after the row is saved, the result is Unfinished and is finished later with
        /// RetryAttachmentAsync. Passing startNewLedger asks for a new ledger instead of reusing
        /// the current one.
        /// </summary>
        Task<ProcountorSaveResult> CreateReceiptAsync(
            ReceiptData receipt,
            IReadOnlyList<ReceiptLine> lines,
            Stream pdfStream,
            bool startNewLedger = false,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Finishes a partly filed receipt (<see cref="ProcountorSaveStatus.Unfinished"/>):
        /// uploads the attachment that did not reach Procountor the first time.
        /// </summary>
        Task RetryAttachmentAsync(
            ProcountorSaveResult result,
            Stream pdfStream,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// True when the file carries a saved-but-not-yet-marked-used ledger.
        /// Best-effort: a probe that cannot run answers false, so the
        /// final check still marks rather than stalling the file.
        /// </summary>
        Task<bool> HasUnfinishedLedgerAsync(
            ReceiptData receipt,
            CancellationToken cancellationToken = default);
    }
}
