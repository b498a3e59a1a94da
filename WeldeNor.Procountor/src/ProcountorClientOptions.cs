using System;
using System.Threading.Tasks;
using WeldeNor.Core;

namespace WeldeNor.Procountor
{
    /// <summary>
    /// Connection, account and posting settings for the Procountor client. Built from app settings
    /// in production; tests construct it directly and leave the optional seams unset.
    /// </summary>
    internal sealed class ProcountorClientOptions
    {
        /// <summary>
        /// Posting rules are read through a delegate, so the company name is looked up and the
        /// rules loaded each time the provider is called, not once here.
        /// </summary>
        public static ProcountorClientOptions FromAppSettings() => new()
        {
            BaseUrl = AppSettings.GetProcountorBaseUrl(),
            ApiKey = AppSettings.GetProcountorApiKey(),
            DefaultAccount = AppSettings.GetProcountorDefaultAccount(),
            PostingRulesProvider = () => PostingRules.Load(AppSettings.GetProcountorCompanyName()),
            VatStatusConfigProvider = ProcountorVatStatusConfigProvider.Load,
            BucketCache = ProcountorBucketCache.Default
        };

        /// <summary>
        /// Used when no other base address is given; FromAppSettings replaces it with the
        /// configured value.
        /// </summary>
        public string BaseUrl { get; init; } = "https://api.procountor.com";
        /// <summary>
        /// Null until set; FromAppSettings fills it from settings.
        /// </summary>
        public string? ApiKey { get; init; }

        /// <summary>
        /// Delay function used between retry attempts.
        /// Tests inject a fake to avoid wall-clock waits.
        /// </summary>
        public Func<TimeSpan, System.Threading.CancellationToken, Task>? Delay { get; init; }

        /// <summary>
        /// Procountor ledger account string to post credits to.
        /// </summary>
        public string? DefaultAccount { get; init; }

        /// <summary>
        /// Per-company monthly-ledger number cache. Always supplied by
        /// <see cref="FromAppSettings"/>; optional so the test seam can omit it.
        /// </summary>
        public ProcountorBucketCache? BucketCache { get; init; }

        /// <summary>
        /// Defaults to the built-in rules when no company-specific loader is supplied.
        /// </summary>
        public Func<PostingRulesConfig> PostingRulesProvider { get; init; } = PostingRules.CreateDefault;

        /// <summary>
        /// Takes a string and returns the VAT status config for it; the same loader serves as
        /// default and in FromAppSettings.
        /// </summary>
        public Func<string, ProcountorVatStatusConfig> VatStatusConfigProvider { get; init; } = ProcountorVatStatusConfigProvider.Load;

        /// <summary>
        /// Finnish rates unless a test or caller substitutes another table.
        /// </summary>
        public IVatRateTable VatRates { get; init; } = FinnishVatRateTable.Instance;
    }
}
