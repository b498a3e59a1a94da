namespace WeldeNor.Procountor;

/// <summary>
/// Result of pairing the expense rows against the code lines,
/// with a <see cref="Problem"/> describing why the pairing is not safe to apply.
/// </summary>
/// <param name="Pairs">Expense parts paired with the proposed account and analytics.</param>
/// <param name="Problem">Describes why the pairing could not be made safely.</param>
internal sealed record ExpenseAccountMatch(IReadOnlyList<(TransactionDto Transaction, ExpenseRowAccount Account)> Pairs, string Problem);
