namespace WeldeNor.UI.Services;

/// <summary>
/// Antaa pääikkunan tilan <see cref="IShellState"/>-rajapinnan kautta muille ikkunoille.
/// </summary>
public static class ShellState
{
    /// <summary>
    /// The view model itself implements the interface, so other windows get the same instance,
    /// limited to the interface.
    /// </summary>
    public static IShellState For(ReceiptViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        return viewModel;
    }
}
