using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeNor.Core
{
    public sealed partial class IdleHandoffListener
    {
        /// <summary>
        /// Serves one client at a time until disposed: reads its request line, hands a valid
        /// request to the window's callback and answers <c>OK</c> or <c>NO</c>. A request being
        /// handled when the window disposes the listener (it does so from the callback when it
        /// wakes up) is still answered; the loop then ends and the pipe closes.
        /// </summary>
        private async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    await _server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                    bool stop = await ServeOneAsync().ConfigureAwait(false);
                    if (_server.IsConnected)
                        _server.Disconnect();
                    if (stop) break;
                }
            }
            catch (OperationCanceledException)
            {
                // Disposed while waiting for a client.
            }
            catch (Exception ex)
            {
                AppLog.Error("[IdleHandoff] Putken kuuntelu päättyi: " + ex.Message);
            }
            finally
            {
                lock (_gate)
                {
                    _stopping = true;
                }
                _server.Dispose();
                _cts.Dispose();
            }
        }

        /// <summary>
        /// One connection: true when the listener was disposed meanwhile and must stop.
        /// </summary>
        private async Task<bool> ServeOneAsync()
        {
            // The reply timeout bounds a client that connects but never sends a full line.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(IdleHandoff.ReplyTimeout);
            string? pdfPath = null;
            bool valid;
            try
            {
                string? line = await IdleHandoff.ReadLineAsync(_server, IdleHandoff.MaxLineBytes, timeout.Token)
                    .ConfigureAwait(false);
                valid = IdleHandoff.TryParseRequest(line, out pdfPath);
            }
            catch (Exception ex) when (ex is IOException || (ex is OperationCanceledException && !_cts.IsCancellationRequested))
            {
                return false;
            }

            lock (_gate)
            {
                if (_stopping) return true;
                _handling = true;
            }

            bool accepted = false;
            try
            {
                if (valid)
                {
                    try
                    {
                        accepted = await _onRequest(pdfPath).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("[IdleHandoff] Pyynnön käsittely epäonnistui: " + ex.Message);
                    }
                }

                // The reply is written without the listener's token, so a dispose during the
                // callback does not swallow an OK the window already acted on.
                using var reply = new CancellationTokenSource(IdleHandoff.ReplyTimeout);
                await IdleHandoff.WriteLineAsync(_server, accepted ? IdleHandoff.Accepted : IdleHandoff.Declined, reply.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // The newcomer gave up waiting; it starts its own window.
            }
            finally
            {
                lock (_gate)
                {
                    _handling = false;
                }
            }

            lock (_gate)
            {
                return _stopping;
            }
        }
    }
}
