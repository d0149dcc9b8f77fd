using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.InternalApi
{
    /// <summary>
    /// The request/response step of the operation handler: one request at a time is sent and its
    /// parsed reply awaited; every result feeds the connection health window.
    /// </summary>
    internal sealed partial class OperationHandler
    {
        readonly object _sendLock = new();

        /// <summary>
        /// Sends the frame and waits up to <paramref name="timeoutMs"/> for a reply of type
        /// <typeparamref name="T"/> (stored by SaveExpectedMessage on the parser thread). Requests
        /// from several threads are served one after the other. The result goes into the health
        /// window, which may reconnect; then, if asked, the routine requests run when due.
        /// The ID a reply must carry (<paramref name="expectedParamId"/>) is set under the lock with
        /// the type, so a request waiting for the lock cannot change what the one in flight awaits.
        /// </summary>
        ErrorCode SendAndWaitForCallback<T>(IReadOnlyList<byte> cmd, out T reply, CancellationToken cancellationToken, int timeoutMs, bool checkForRoutineExecution,
            int expectedParamId = NO_PARAM_ID_EXPECTED) where T : struct
        {
            reply = default;
            ErrorCode result;
            lock (_sendLock)
            {
                if (_disposedValue)
                {
                    return ErrorCode.Cancellation;
                }

                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return ErrorCode.Cancellation;
                    }

                    _parsedData = null;
                    _waitHandle.Reset();
                    _expectedCallbackType = typeof(T);
                    _expectedCallbackParamId = expectedParamId;

                    Send(cmd);

                    if (!_waitHandle.Wait(timeoutMs, cancellationToken))
                    {
                        result = ErrorCode.Timeout;
                    }
                    else if (_parsedData is (var code, T data))
                    {
                        reply = data;
                        result = code;
                    }
                    else
                    {
                        result = ErrorCode.UnknownError;
                    }
                }
                catch (OperationCanceledException)
                {
                    result = ErrorCode.Cancellation;
                }
                finally
                {
                    _expectedCallbackType = null;
                    _expectedCallbackParamId = NO_PARAM_ID_EXPECTED;
                }

                if (result == ErrorCode.Timeout)
                {
                    _loggerStableConn.Warn($"No reply of type {typeof(T).Name} within {timeoutMs} ms.");
                }

                // A list end (EarlyEnd) is a reply like any other: the link is fine.
                HandleConnectionStatus(result == ErrorCode.EarlyEnd ? ErrorCode.Success : result);
            }

            if (checkForRoutineExecution)
            {
                ExecuteRoutineRequestsIfNecessary(cancellationToken);
            }

            return result;
        }
    }
}
