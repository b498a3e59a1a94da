using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeNor.Core
{
    /// <summary>
    /// Owns the per-user idle pipe of a running window and passes each
    /// request to the window's callback, answering <c>OK</c> or <c>NO</c>.
    /// The pipe is created <c>CurrentUserOnly</c>, with a single instance.
    ///
    /// So: while one instance is up and idle, every later PDF lands on it.
    /// </summary>
    public sealed partial class IdleHandoffListener : IDisposable
    {
        /// <summary>
        /// A single-instance server: only one client can be connected at a time.
        /// </summary>
        private readonly NamedPipeServerStream _server;
        private readonly Func<string?, Task<bool>> _onRequest;
        /// <summary>
        /// Both flags are read and written under _gate.
        /// </summary>
        private bool _handling;
        private bool _stopping;
        private readonly CancellationTokenSource _cts = new();
        private readonly object _gate = new();

        private IdleHandoffListener(NamedPipeServerStream server,
                                    Func<string?, Task<bool>> onRequest)
        {
            _server = server;
            _onRequest = onRequest;
        }

        /// <summary>
        /// Opens the pipe and starts listening; null when the pipe cannot be
        /// opened (e.g. another instance already owns the name). The app still
        /// works then — it just cannot be handed new receipts.
        /// </summary>
        public static IdleHandoffListener? TryStart(
            Func<string?, Task<bool>> onRequest,
            string? pipeName = null)
        {
            // A null callback is a programming error, so it throws instead of returning null.
            ArgumentNullException.ThrowIfNull(onRequest);

            NamedPipeServerStream? server;
            try
            {
                // The last argument to the constructor is a maximum of 1 instance, so a second
                // window creating the same name fails here and gets null.
                server = new NamedPipeServerStream(
                    pipeName ?? IdleHandoff.DefaultPipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("[IdleHandoff] Putkea ei voitu avata: " + ex.Message);
                return null;
            }

            var listener = new IdleHandoffListener(server, onRequest);
            // Runs in the background, and this call does not wait for it.
            _ = Task.Run(listener.RunAsync);
            return listener;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Repeated Dispose calls are no-ops.
                if (_stopping) return;
                _stopping = true;
                // While a request is being handled, only _stopping is set and the token is not
                // cancelled here.
                if (_handling) return;
                try
                {
                    _cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
