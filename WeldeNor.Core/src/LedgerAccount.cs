using WeldeNor.Models;

namespace WeldeNor.Core
{
    /// <summary>
    /// One account of the chart of accounts.
    /// </summary>
    public sealed record LedgerAccount(string Code, string Name)
    {
        /// <summary>"code name" — the one line used everywhere a ledger account is shown.</summary>
        public string Display => !string.IsNullOrWhiteSpace(Name) && Name != Code ? $"{Code} {Name}" : Code;

        /// <summary>
        /// Lets bindings and logs show the same text as Display.
        /// </summary>
        public override string ToString() => Display;
    }
}
