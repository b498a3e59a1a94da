/*
 * Passes a receipt PDF to the injected extractor along with the company's enabled expense-type
 * account rules, and returns the extractor's receipt data; PostingRules.Load is called on every
 * request.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using WeldeNor.Models;



namespace WeldeNor.Core

{

    public sealed class ReceiptProcessingService : IReceiptProcessingService

    {

        private readonly IReceiptExtractor _extractor;



        public ReceiptProcessingService(IReceiptExtractor extractor)

        {

            _extractor = extractor;

        }



        /// <summary>
        /// Loads the posting rules of the configured company and extracts the
        /// receipt from the PDF, offering only the enabled expense-type
        /// account rules.
        /// </summary>
        public async Task<ReceiptData> LoadAndExtractAsync(
            string pdfPath,
            CancellationToken cancellationToken = default)
        {
            // The null-conditional gives null, not an empty list, when the loaded rules have no
            // ExpenseTypeAccounts collection.
            List<ExpenseTypeAccountRule>? vocabulary =
                PostingRules.Load(AppSettings.GetProcountorCompanyName())
                    .ExpenseTypeAccounts?
                    .Where(a => a.IsEnabled)
                    .ToList();
            // The extractor always receives a non-null rule list, empty when the company defines
            // no rules.
            List<ExpenseTypeAccountRule> accountSelectionRules = vocabulary ?? new List<ExpenseTypeAccountRule>();
            return await _extractor
                .ExtractAsync(pdfPath, cancellationToken, accountSelectionRules)
                .ConfigureAwait(false);
        }
    }
}
