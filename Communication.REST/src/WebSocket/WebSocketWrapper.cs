/*
 * Wraps one ClientWebSocket at a time. Connect opens the socket synchronously, stores it with a
 * fresh cancellation source under a lock and starts ReceiveLoopAsync on its own task. Disconnect
 * takes both out under the same lock, cancels the source and closes the socket. The loop joins
 * message fragments, hands each complete text message to the callback and, if it stops while its
 * token is not cancelled, reports Disconnected or Faulted. Cancelling before closing is what keeps
 * a Disconnect asked for by the client unreported.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.Security;
using Logging;
using NetWebSocketState = System.Net.WebSockets.WebSocketState;

namespace Communication.REST.WebSocket
{
    /// <summary>
    /// The push channel of a controller: a <see cref="ClientWebSocket"/> (certificate checked by the
    /// session's validator) whose receive loop hands each text message to the receive callback.
    /// The status listener hears <see cref="WebSocketState.Connected"/> after a connect and
    /// Disconnected/Faulted when the server closes or the connection breaks; a
    /// <see cref="Disconnect"/> asked for by the client is not reported. Nothing is sent on it.
    /// </summary>
    internal sealed class WebSocketWrapper : IDisposable
    {
        /// <summary>
        /// A message longer than this arrives in several receives and is joined in a MemoryStream,
        /// so this size is no limit on message length.
        /// </summary>
        private const int RECEIVE_BUFFER_SIZE = 16 * 1024;
        private const int CLOSE_TIMEOUT_MS = 2000;

        private readonly IWebSocketReceiveCallback _receiveCallback;
        private readonly IWebSocketStatusListener _statusListener;
        private readonly IRemoteCertificateValidator _certificateValidator;
        /// <summary>
        /// Guards _socket and _receiveCancellation, which are set and cleared together; both are
        /// null while no connection is open.
        /// </summary>
        private readonly object _socketLock = new();

        private ClientWebSocket _socket;
        private CancellationTokenSource _receiveCancellation;

        public WebSocketWrapper(IWebSocketReceiveCallback receiveCallback, IWebSocketStatusListener statusListener, IRemoteCertificateValidator certificateValidator)
        {
            _receiveCallback = receiveCallback ?? throw new ArgumentNullException(nameof(receiveCallback));
            _statusListener = statusListener ?? throw new ArgumentNullException(nameof(statusListener));
            _certificateValidator = certificateValidator ?? throw new ArgumentNullException(nameof(certificateValidator));
        }

        /// <summary>
        /// Connects (closing an earlier connection first) and starts receiving.
        /// </summary>
        /// <returns>False if the connection could not be made within <paramref name="timeoutMs"/>.</returns>
        public bool Connect(Uri uri, int timeoutMs)
        {
            // Closes any earlier socket and stops its receive loop, without a report to the
            // listener.
            Disconnect("Reconnecting.");

            var socket = new ClientWebSocket();
            socket.Options.RemoteCertificateValidationCallback = _certificateValidator.ServerCertificateValidationCallback;

            try
            {
                // The token source cancels itself after timeoutMs, so a ConnectAsync that takes
                // too long, waited on synchronously, throws, and Connect returns false. A timeout
                // of 7000 gives the attempt seven seconds.
                using var timeout = new CancellationTokenSource(timeoutMs);
                socket.ConnectAsync(uri, timeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.Default().Error($"[{nameof(WebSocketWrapper)}.{nameof(Connect)}] Failed to connect to {uri}: {e.Message}");
                // The fields stay null after the Disconnect above, so a failed Connect leaves the
                // wrapper disconnected.
                socket.Dispose();
                return false;
            }

            // A new source for each connection, so a later Disconnect stops only this socket's
            // loop.
            var receiveCancellation = new CancellationTokenSource();
            lock (_socketLock)
            {
                _socket = socket;
                _receiveCancellation = receiveCancellation;
            }

            // The loop gets the socket and token as arguments rather than through the fields, so
            // clearing the fields does not disturb it; its task is not awaited.
            _ = Task.Run(() => ReceiveLoopAsync(socket, receiveCancellation.Token));
            _statusListener.OnWebSocketStateChanged(WebSocketState.Connected);

            return true;
        }

        /// <summary>
        /// Closes the connection, if any, without reporting it to the status listener.
        /// </summary>
        public void Disconnect(string reason)
        {
            ClientWebSocket socket;
            CancellationTokenSource receiveCancellation;
            // Taking and clearing both fields under the lock means two concurrent calls close a
            // socket once; the second call finds null and returns.
            lock (_socketLock)
            {
                socket = _socket;
                receiveCancellation = _receiveCancellation;
                _socket = null;
                _receiveCancellation = null;
            }

            if (socket == null)
            {
                return;
            }

            // Cancelling before the close means the loop sees a cancelled token when its receive
            // ends, and so it reports nothing.
            receiveCancellation.Cancel();
            try
            {
                // CloseOutputAsync sends the close frame without waiting for the server's answer,
                // bounded by CLOSE_TIMEOUT_MS; a socket that is no longer Open is only disposed.
                if (socket.State == NetWebSocketState.Open)
                {
                    using var timeout = new CancellationTokenSource(CLOSE_TIMEOUT_MS);
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, timeout.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                // A failed close is only logged; the finally block still disposes the socket and
                // the token source.
                Logger.Default().Debug($"[{nameof(WebSocketWrapper)}.{nameof(Disconnect)}] Closing failed: {e.Message}");
            }
            finally
            {
                socket.Dispose();
                receiveCancellation.Dispose();
            }
        }

        public void Dispose()
        {
            Disconnect("Disposed.");
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            var buffer = new byte[RECEIVE_BUFFER_SIZE];
            using var message = new MemoryStream();
            // Stays Disconnected when the server sends a close frame; becomes Faulted when
            // receiving fails.
            WebSocketState endState = WebSocketState.Disconnected;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.Default().Info($"[{nameof(WebSocketWrapper)}.{nameof(ReceiveLoopAsync)}] Closed by server: {result.CloseStatus} {result.CloseStatusDescription}");
                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    // Binary messages are dropped, and the stream is still reset below.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // GetBuffer returns the stream's whole internal array, which can be longer
                        // than the data, so only Length bytes are decoded.
                        var received = new WebSocketMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                        try
                        {
                            // Exceptions from the callback are logged so that one bad message does
                            // not end the loop.
                            _receiveCallback.OnMessageReceived(in received);
                        }
                        catch (Exception e)
                        {
                            Logger.Default().Error($"[{nameof(WebSocketWrapper)}.{nameof(ReceiveLoopAsync)}] Handling a message failed.", e);
                        }
                    }

                    message.SetLength(0);
                }
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested)
            {
                // This handler runs only while the token is not cancelled, so a failure not caused
                // by Disconnect counts as a lost connection.
                Logger.Default().Warn($"[{nameof(WebSocketWrapper)}.{nameof(ReceiveLoopAsync)}] Connection lost: {e.Message}");
                endState = WebSocketState.Faulted;
            }
            catch (Exception)
            {
                // Disconnect was asked for.
            }

            // The listener hears nothing after a Disconnect asked for by the client, because that
            // cancelled the token first.
            if (!cancellationToken.IsCancellationRequested)
            {
                _statusListener.OnWebSocketStateChanged(endState);
            }
        }
    }
}
