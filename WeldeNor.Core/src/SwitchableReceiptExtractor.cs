using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// A fixed extractor for the services that hold one, whose actual extractor is swapped when the
/// settings or the licence change. Each extraction uses the extractor current when it starts.
/// </summary>
public sealed class SwitchableReceiptExtractor(IReceiptExtractor initial) : IReceiptExtractor
{
    private volatile IReceiptExtractor _current = initial ?? throw new ArgumentNullException(nameof(initial));

    public IReceiptExtractor Current
    {
        get => _current;
        set => _current = value ?? throw new ArgumentNullException(nameof(value));
    }

    public Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null) =>
        _current.ExtractAsync(pdfPath, cancellationToken, expenseTypes);
}
