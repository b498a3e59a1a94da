/*
 * Declares the expense-claim feature key and exposes it as the only entry of All.
 */
namespace WeldeNor.Core.Licensing;

public static class LicenseFeatures
{
    public const string ExpenseClaim = "expenseClaim";

    public static IReadOnlyList<string> All { get; } = [ExpenseClaim];
}
