/*
 * Exception that carries a FailureState value alongside its message and optional inner exception.
 */
namespace WeldeNor.Installer;

internal sealed class InstallerException : Exception
{
    public InstallerException(string message, FailureState state, Exception? inner = null)
        : base(message, inner)
    {
        State = state;
    }

    public FailureState State { get; }
}
