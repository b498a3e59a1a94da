using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeNor.Core
{
    /// <summary>
    /// Opens a PDF in an <b>already running, idle</b> instance of the processing
    /// window instead of starting a second process.
    ///
    /// The protocol is deliberately dumb, because both ends are ours:
    /// the newcomer connects to a per-user, per-session named pipe and writes
    /// one line — <c>SHOW</c>, or <c>OPEN</c>, a tab and the path; the window
    /// answers one line —
    /// <list type="bullet">
    ///   <item><c>OK</c> — it has taken the request; the handoff succeeded.</item>
    ///   <item><c>NO</c> — it no longer is idle: the newcomer falls through to
    ///   its own window.</item>
    /// </list>
    /// If nothing answers in time — no window, a crashed window, a wedged
    /// dispatcher — the newcomer just starts its own instance. The handoff only
    /// accelerates; it never loses a receipt.
    ///
    /// The pipe name carries the session id and the user, and both ends are
    /// created <c>CurrentUserOnly</c>: another user's open on this box must
    /// not reach into ours.
    /// </summary>
    public static class IdleHandoff
    {
        /// <summary>
        /// Upper bound for one request line.
        /// </summary>
        internal const int MaxLineBytes = 131084;

        /// <summary>
        /// Commands are matched ordinally and are case-sensitive.
        /// </summary>
        private const string OpenCommand = "OPEN";
        private const string ShowCommand = "SHOW";

        /// <summary>
        /// Anything other than exactly OK, including NO, a garbled reply or no reply at all, counts
        /// as a refused handoff.
        /// </summary>
        internal const string Accepted = "OK";
        internal const string Declined = "NO";

        /// <summary>
        /// Used only to learn the server's process id, so that it can be allowed to take the
        /// foreground.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow", SetLastError = true)]
        private static extern bool AllowSetForegroundWindow(uint processId);

        /// <summary>
        /// Connect timeout. The window, when it is there, answers within
        /// milliseconds; 150 ms fails fast so the newcomer starts its own
        /// instance instead of queueing behind a wedged one.
        /// </summary>
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// Bounds the whole request/reply round trip.
        /// </summary>
        public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);

        /// <summary>The per-session, per-user pipe name.</summary>
        public static string DefaultPipeName { get; } = BuildPipeName();

        /// <summary>
        /// A session id and user are both in the name, so separate logons or users on one machine
        /// get separate pipes.
        /// </summary>
        private static string BuildPipeName()
        {
            int sessionId;
            try
            {
                sessionId = Process.GetCurrentProcess().SessionId;
            }
            catch
            {
                // If the session cannot be read, session 0 is used; the user part still keeps
                // users apart.
                sessionId = 0;
            }
            return $"WeldeNor.Idle.{sessionId}.{Environment.UserDomainName}.{Environment.UserName}";
        }

        // ---------------- client ----------------

        /// <summary>
        /// Hands <paramref name="pdfPath"/> (or, when null, a bare show request)
        /// to a running idle window. True only when the window answered
        /// <c>OK</c>; any timeout, missing pipe or refusal gives false.
        /// </summary>
        public static async Task<bool> TryHandOffAsync(string? pdfPath, string? pipeName = null,
                                                      TimeSpan? connectTimeout = null)
        {
            // A newline would end the request line early and an empty path could not be parsed, so
            // such paths are refused before connecting.
            if (pdfPath != null
                && (pdfPath.Contains('\n') || pdfPath.Contains('\r') || pdfPath.Length == 0))
                return false;

            try
            {
                using var client = new NamedPipeClientStream(
                    ".", pipeName ?? DefaultPipeName, PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Throws TimeoutException when no listener answers in time; the filter below turns
                // that into false.
                await client.ConnectAsync((int)(connectTimeout ?? ConnectTimeout).TotalMilliseconds)
                    .ConfigureAwait(false);
                // Done right after connecting, before the request, so the window may already come
                // forward while it handles the request.
                AllowServerToForeground(client);

                // One token bounds both the write and the read, so a listener that never answers
                // cannot hold the newcomer past ReplyTimeout.
                using var timeout = new CancellationTokenSource(ReplyTimeout);
                string request = pdfPath == null ? ShowCommand : OpenCommand + "\t" + pdfPath;
                await WriteLineAsync(client, request, timeout.Token).ConfigureAwait(false);
                // A 16-byte cap is ample for OK or NO. A longer or missing line gives null, and
                // null is not Accepted.
                string? reply = await ReadLineAsync(client, 16, timeout.Token).ConfigureAwait(false);
                return reply == Accepted;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException
                                          or UnauthorizedAccessException or OperationCanceledException)
            {
                // Other exception types are not caught and reach the caller.
                return false;
            }
        }

        /// <summary>
        /// Split a request read off the wire: <c>SHOW</c> (no path) or
        /// <c>OPEN</c>, a tab and a non-empty path. Anything else is refused.
        /// </summary>
        internal static bool TryParseRequest(string? line, out string? pdfPath)
        {
            pdfPath = null;
            // SHOW must match exactly; "SHOW" followed by anything is refused.
            if (line == ShowCommand) return true;
            if (line == null || !line.StartsWith(OpenCommand + "\t", StringComparison.Ordinal))
                return false;
            // Everything after the first tab is the path, including any further tabs.
            string path = line[(OpenCommand.Length + 1)..];
            if (path.Length == 0) return false;
            pdfPath = path;
            return true;
        }

        /// <summary>
        /// Write <paramref name="line"/> and a LF as UTF-8 without a BOM, then flush.
        /// </summary>
        internal static async Task WriteLineAsync(Stream stream, string line,
                                                  CancellationToken ct)
        {
            // Encoding.UTF8.GetBytes never emits a preamble, so no BOM reaches the reader.
            byte[] body = Encoding.UTF8.GetBytes(line + "\n");
            await stream.WriteAsync(body, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Read one LF-terminated UTF-8 line, byte by byte so nothing past the
        /// newline is consumed. Null at end of stream or when the line is
        /// longer than <paramref name="maxBytes"/>.
        /// </summary>
        internal static async Task<string?> ReadLineAsync(Stream stream, int maxBytes,
                                                          CancellationToken ct)
        {
            var buffer = new List<byte>();
            byte[] one = new byte[1];
            // A line of exactly maxBytes bytes is still accepted. Reading byte maxBytes + 1
            // without a newline leaves the loop and returns null.
            while (buffer.Count <= maxBytes)
            {
                // A peer that closes mid-line yields null, not a partial line.
                if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0)
                    return null;
                if (one[0] == (byte)'\n')
                    return Encoding.UTF8.GetString(buffer.ToArray());
                buffer.Add(one[0]);
            }
            return null;
        }

        // Lets the running window bring itself to the front.
        private static void AllowServerToForeground(NamedPipeClientStream client)
        {
            // Best effort only: any failure just means the window may not be able to come to the
            // front.
            try
            {
                if (OperatingSystem.IsWindows()
                    && GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out uint serverProcessId))
                    AllowSetForegroundWindow(serverProcessId);
            }
            catch (Exception)
            {
            }
        }
    }
}
