/*
 * Runs request/reply traffic with an Ltc3200 or Sps4000 boiler controller over an
 * ICommunicationAdapter and tracks how healthy that link is. Bytes raised by the adapter's
 * DataReceived event are appended to a load buffer. A dedicated "L-API" thread swaps that buffer
 * out and feeds each byte to the controller-specific message parser. The parser reports decoded
 * replies through the Callback overloads here. A reply of the awaited type is stored in
 * _parsedData and _waitHandle is set. Controller-triggered parameter, heating-time and error-log
 * updates go to the subscribed IBoilerTriggeredMessageCallback. The public request methods build a
 * frame with the matching message builder and wait for the typed reply through
 * SendAndWaitForCallback, while HandleConnectionStatus turns a rolling window of result codes into
 * a ConnectionStatus and drives reconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using Common.Util;
using Communication.Common.Client;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Ltc;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Sps;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Legacy.ProtocolImpl.MessageParser.Ltc;
using Communication.Legacy.ProtocolImpl.MessageParser.Sps;
using Communication.Legacy.State;
using Communication.Medium;
using log4net;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.InternalApi
{
    internal sealed partial class OperationHandler : IOperationHandler, IDisposable, IParsedMessageCallback
    {
        /// <summary>
        /// Sleep used by the parser thread when no new bytes arrived. It also bounds how long
        /// Dispose's Join waits for the loop to see the cleared keep-alive flag.
        /// </summary>
        const int EMPTY_BUFFER_WAIT_TIME_MS = 10;
        /// <summary>
        /// Default for _expectedCallbackParamId (int.MinValue). None of the ID checks in this class
        /// treat it as a wildcard; it only equals a reply ID that is itself int.MinValue.
        /// </summary>
        const int NO_PARAM_ID_EXPECTED = -2147483648;
        /// <summary>
        /// Wildcard for _expectedCallbackParamId. The HeatingTime, ParameterChanged and ErrorList
        /// callbacks accept a reply of the awaited type whatever its ID while it is set.
        /// GetFirstListEntry and GetFurtherListEntry pass it because list entries arrive with
        /// varying IDs.
        /// </summary>
        const int LIST_EXPECTED = -100;

        /// <summary>
        /// Both the minimum spacing between routine request rounds and the default timeout handed
        /// to SendAndWaitForCallback by nearly every request method.
        /// </summary>
        internal const int EXECUTE_ROUTINE_REQUESTS_AFTER_MS = 2000;

        /// <summary>
        /// Every read and write of _callbackInterface happens under this lock, and the subscriber's
        /// methods are invoked while it is held. Subscribe and Dispose therefore block until a
        /// running notification returns.
        /// </summary>
        readonly object _callbackInterfaceLock = new();
        IBoilerTriggeredMessageCallback _callbackInterface;

        /// <summary>
        /// Adapter that sends frames and raises DataReceived; assigned once in the constructor and
        /// never null afterwards.
        /// </summary>
        readonly ICommunicationAdapter _medium;
        /// <summary>
        /// Parser and builder are chosen as a pair by controller type; the parser was given this
        /// instance as its callback target.
        /// </summary>
        readonly AbstractMessageParser _messageParser;
        readonly AbstractMessageBuilder _messageBuilder;
        readonly Context _context;
        /// <summary>
        /// Two loggers: _logger for general messages, _loggerStableConn for connection health,
        /// request failures and reconnect results.
        /// </summary>
        readonly ILog _logger;
        readonly ILog _loggerStableConn;

        /// <summary>
        /// Written only by Medium_DataReceived under _loadBufferLock; the parser thread exchanges
        /// it with _unloadBuffer under the same lock.
        /// </summary>
        List<byte> _loadBuffer = new();
        /// <summary>
        /// Read and cleared by the parser thread outside the lock. That is safe only because the
        /// receive handler never holds a reference to this list at the same time.
        /// </summary>
        List<byte> _unloadBuffer = new();
        readonly object _loadBufferLock = new();

        /// <summary>
        /// Started in the constructor and stopped in Dispose by clearing _parserThreadKeepAlive and
        /// joining.
        /// </summary>
        Thread _parserThread;
        bool _parserThreadKeepAlive;

        /// <summary>
        /// Set by SaveExpectedMessage once an awaited reply is stored in _parsedData; disposed and
        /// set to null by Dispose.
        /// </summary>
        ManualResetEventSlim _waitHandle = new(false);

        // the ID we expected,
        int _expectedCallbackParamId = NO_PARAM_ID_EXPECTED;
        // the type we expected,
        Type _expectedCallbackType = null;

        (ErrorCode, object)? _parsedData = null;

        /// <summary>
        /// Makes Dispose idempotent; a second call returns immediately.
        /// </summary>
        bool _disposedValue = false;


        /// <summary>
        /// Size of the rolling window of result codes used by HandleConnectionStatus, so health
        /// moves in steps of 0.25 once the window is full.
        /// </summary>
        const int ERROR_STATE_MAX_SAVED_STATES = 4;
        /// <summary>
        /// Health must be strictly above this ratio to count as Connected. With a full window of 4
        /// codes, one failure (0.75) already drops the status to ConnectedUnstable.
        /// </summary>
        const double CONNECTION_HEALTH_THRESHOLD_UNSTABLE = 0.8;
        /// <summary>
        /// Delay applied on the calling thread before each reconnect attempt in
        /// HandleConnectionStatus.
        /// </summary>
        const int RECONNECT_ATTEMPT_BACKOFF_TIME_MS = 1500;

        /// <summary>
        /// Holds at most ERROR_STATE_MAX_SAVED_STATES codes; HandleConnectionStatus dequeues the
        /// oldest before enqueueing, and a successful reconnect clears it.
        /// </summary>
        readonly Queue<Legacy.ProtocolImpl.ErrorCode> _lastStatusErrorCodes = new(ERROR_STATE_MAX_SAVED_STATES);
        /// <summary>
        /// Health last reported by UpdateConnectionStatus; used to suppress events when the change
        /// is under 0.01.
        /// </summary>
        double _lastConnectionHealth = 0;
        /// <summary>
        /// True from a reconnect attempt until a full window of healthy codes is seen. While set,
        /// Connected is downgraded to ConnectedUnstable.
        /// </summary>
        bool _isInReconnect = false;

        /// <summary>
        /// Starts at the Unix epoch so the first ExecuteRoutineRequestsIfNecessary call with checks
        /// enabled is never throttled.
        /// </summary>
        DateTimeOffset _lastRoutineRequestsExecutionTime = DateTimeOffset.UnixEpoch;
        /// <summary>
        /// While false, ExecuteRoutineRequestsIfNecessary does nothing and returns false.
        /// </summary>
        public bool IsPeriodicHealthAndNewErrorLogCheckEnabled { get; set; } = false;
        /// <summary>
        /// Starts as Connecting. Changed only by UpdateConnectionStatus, which also raises
        /// OnConnectionStatusChanged.
        /// </summary>
        public ConnectionStatus CurrentConnectionStatus { get; private set; } = ConnectionStatus.Connecting;

        public OperationHandler(ICommunicationAdapter medium, Context context)
        {
            _medium           = medium ?? throw new ArgumentNullException(nameof(medium));
            _context          = context ?? throw new ArgumentNullException(nameof(context));
            _logger           = context.Logger;
            _loggerStableConn = context.StableConnectionLogger;
            _logger.Debug($"Setting up legacy operation handler with type: " + context.BoilerControllerType);

            // Selects the parser/builder pair for the controller type. Any other type throws
            // before the adapter event is hooked or the thread is started.
            switch (context.BoilerControllerType)
            {
                case BoilerControllerType.Ltc3200:
                {
                    _messageParser = new Ltc3200MessageParser(_context, this);
                    _messageBuilder = new Ltc3200MessageBuilder(_context);
                    break;
                    }
                case BoilerControllerType.Sps4000:
                {
                    _messageParser = new Sps4000MessageParser(_context, this);
                    _messageBuilder = new Sps4000MessageBuilder(_context);
                    break;
                }
                default: throw new NotSupportedException($"Controller type '{context.BoilerControllerType}' is not supported/implemented!");
            }

            // Hooked before the parser thread starts; bytes arriving in between simply accumulate
            // in _loadBuffer until the first swap.
            _medium.DataReceived += Medium_DataReceived;

            _parserThreadKeepAlive = true;
            // Dedicated thread that runs ParseContinuous until Dispose clears
            // _parserThreadKeepAlive.
            _parserThread = new Thread(ParseContinuous)
            {
                Name = "L-API",
            };
            _parserThread.Start();
        }

        /// <summary>
        /// Delegates to the builder, so the answer depends on the controller type chosen in the
        /// constructor.
        /// </summary>
        public bool IsCommandSupported(MessageBuilderDefs.CommandId cmd)
        {
            return _messageBuilder.IsCommandSupported(cmd);
        }
        /// <summary>
        /// Replaces any previous subscriber; only one receives notifications. Passing null stops
        /// notifications, since every use goes through the null-conditional operator.
        /// </summary>
        public void Subscribe(IBoilerTriggeredMessageCallback callback)
        {
            lock (_callbackInterfaceLock)
            {
                _callbackInterface = callback;
            }
        }

        /// <summary>
        /// Writes a built frame without waiting for a reply. Used by the fire-and-forget requests
        /// SetSystemTime and NotifyReceivedErrorDuplicates.
        /// </summary>
        void Send(IReadOnlyList<byte> data)
        {
            _medium.Send(data);
        }

        /// <summary>
        /// Runs on whatever thread the adapter raises the event on. It only appends under the lock,
        /// so that thread is held briefly and never waits for parsing.
        /// </summary>
        void Medium_DataReceived(object sender, AdapterDataEventArgs e)
        {
            lock (_loadBufferLock)
            {
                _loadBuffer.AddRange(e.Data);
            }
        }

        /// <summary>
        /// Parser loop: parse everything in _unloadBuffer, clear it, then under the lock either
        /// swap in the filled load buffer or note that there was nothing new and sleep. Each
        /// received byte reaches ParseFrame exactly once and in arrival order.
        /// </summary>
        void ParseContinuous()
        {
            while (_parserThreadKeepAlive)
            {
                // Bytes are handed to the parser one at a time, so frame boundaries are recovered
                // by the parser itself regardless of how the adapter split the data.
                for(int i = 0; i < _unloadBuffer.Count; i++)
                {
                    _messageParser.ParseFrame(_unloadBuffer[i]);
                }
                // Clearing before the swap ensures the list handed back to the receive handler as
                // its new load buffer is empty.
                _unloadBuffer.Clear();

                bool anyNewData = false;

                lock (_loadBufferLock)
                {
                    // The flag is set when the load buffer is empty; in that case no swap happens
                    // and the loop sleeps below instead of spinning.
                    if (_loadBuffer.IsEmpty())
                    {
                        anyNewData = true;
                    }
                    else
                    {
                        // double buffer trick...swap buffer to save time and avoid locking too long
                        // and avoid the need of more memory...
                        var buff = _unloadBuffer;
                        // Exchanging list references keeps the time under the lock constant
                        // instead of copying bytes. Both lists are reused, so their capacity is
                        // kept between rounds.
                        _unloadBuffer = _loadBuffer;
                        _loadBuffer = buff;
                    }
                }

                // Sleeping happens outside the lock so the receive handler is never blocked for
                // the 10 ms.
                if (anyNewData)
                {
                    Thread.Sleep(EMPTY_BUFFER_WAIT_TIME_MS);
                }
            }
        }

        /// <summary>
        /// Throttled entry point for the periodic health and error-log requests. Returns true only
        /// when those requests ran and the visualization status request timed out. Returns false
        /// when checks are disabled, when less than 2000 ms passed since the last round, or when
        /// the round ran without a timeout.
        /// </summary>
        public bool ExecuteRoutineRequestsIfNecessary(CancellationToken cancellationToken)
        {
            if (!IsPeriodicHealthAndNewErrorLogCheckEnabled)
            {
                return false;
            }

            // Example: with the last round at 12:00:00.000, a call at 12:00:01.500 gives 1500 ms
            // and returns false; a call at 12:00:02.100 runs the round.
            if (DateTimeOffset.Now.Subtract(_lastRoutineRequestsExecutionTime).TotalMilliseconds < EXECUTE_ROUTINE_REQUESTS_AFTER_MS)
            {
                return false;
            }

            // ExecuteRoutineRequests reports "connection usable", so its result is inverted to
            // mean "no connection".
            var noConnection = !ExecuteRoutineRequests(cancellationToken);
            return noConnection;
        }

        /// <summary>
        /// One round of routine requests: visualization status, then ping, then a poll for new
        /// error log entries, each only if the builder supports the command. None of them triggers
        /// further routine checks, which avoids recursion.
        /// </summary>
        bool ExecuteRoutineRequests(CancellationToken cancellationToken)
        {
            // Returning before the timestamp update below means the next
            // ExecuteRoutineRequestsIfNecessary call tries again immediately. The version becomes
            // known through the VersionAndSystemTimeReply callback.
            if (_context.ConnectedBoilerVersion == Version.ZeroVersion)
            {
                // we do not know the controller version, which also means we don't know which command set is supported
                // Hence that means we do not want to send any routine command as we can't be sure if it is supported
                return true;
            }

            // Stamped before sending, so the 2000 ms spacing counts from the start of a round, not
            // its end.
            _lastRoutineRequestsExecutionTime = DateTimeOffset.Now;

            if (IsCommandSupported(MessageBuilderDefs.CommandId.GetVisualizationStatusByte))
            {
                var (_, rtnVizStatus) = GetResponseWithoutRequestData<VisualizationStatusFlagReply>(MessageBuilderDefs.CommandId.GetVisualizationStatusByte, cancellationToken, null, false);
                // Only a timeout here ends the round early and reports a lost connection. Other
                // error codes fall through to the ping and error-log requests.
                if (rtnVizStatus == ErrorCode.Timeout)
                {
                    return false;
                }
            }

            // The ping result is not inspected; the request is sent for its side effects only.
            if (IsCommandSupported(MessageBuilderDefs.CommandId.Ping))
            {
                var (_, rtnPing) = GetResponseWithoutRequestData<PingReply>(MessageBuilderDefs.CommandId.Ping, cancellationToken, null, false);
            }

            if (IsCommandSupported(MessageBuilderDefs.CommandId.GetErrorsNew))
            {
                // EarlyEnd is expected here and is not logged as a failure. It is also not
                // forwarded, since only Success reaches the subscriber.
                var (newErrorLog, rtnErrorNew) = GetResponseWithoutRequestData<ErrorListEntryReply>(MessageBuilderDefs.CommandId.GetErrorsNew, cancellationToken, null, false, true);

                // The reply is forwarded because it answered our own request; the
                // ErrorListEntryReply callback only forwards replies that arrive while no error
                // list is awaited.
                if (rtnErrorNew == ErrorCode.Success)
                {
                    _logger.Debug($"A new error log (check for new entries) has been received");
                    lock (_callbackInterfaceLock)
                    {
                        _callbackInterface?.OnErrorLogReceived(newErrorLog);
                    }
                }
            }

            // Reached even when the visualization status or error-log request failed with
            // something other than a timeout.
            return true;
        }

        /// <summary>
        /// Stores a reply only if its runtime type equals _expectedCallbackType exactly; the
        /// parameter ID is not checked here. On a match it stores the error code and boxed reply in
        /// _parsedData and sets _waitHandle. Returns false while nothing is awaited (type null) or
        /// for any other type.
        /// </summary>
        bool SaveExpectedMessage<T>(T parsedMessage, ErrorCode errorCode = ErrorCode.Success) where T : struct
        {
            if (_expectedCallbackType != null && parsedMessage.GetType() == _expectedCallbackType)
            {
                // Written before Set so a waiter woken by the handle sees the stored tuple.
                _parsedData = (errorCode, parsedMessage);
                _waitHandle.Set();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pushes one result code into the rolling window, derives a health ratio and status, and
        /// for Disconnected or Connecting attempts a reconnect synchronously on the calling thread.
        /// That includes a 1500 ms sleep per attempt.
        /// </summary>
        void HandleConnectionStatus(ErrorCode code)
        {
            // Keeps the window at a maximum of 4 entries: the oldest code is dropped before the
            // new one is added.
            if (_lastStatusErrorCodes.Count == ERROR_STATE_MAX_SAVED_STATES)
            {
                _lastStatusErrorCodes.Dequeue();
            }
            _lastStatusErrorCodes.Enqueue(code);

            // Success and Cancellation count as healthy (0), every other code as a failure (1).
            // Example: window [Success, Timeout, Success, Success] gives avg 0.25 and health 0.75.
            var avg = _lastStatusErrorCodes.Average(c => c switch { ErrorCode.Success or ErrorCode.Cancellation => 0, _ => 1 });

            var healthRatio = 1 - avg;
            ConnectionStatus newConnectionStatus;

            // With a full window: 0 failures gives 1.0 and Connected; 1 to 3 failures give 0.75,
            // 0.5 or 0.25 and ConnectedUnstable; 4 failures give 0 and take the branch below. With
            // a single code the health is either 1.0 or 0.
            if (healthRatio > CONNECTION_HEALTH_THRESHOLD_UNSTABLE)
            {
                newConnectionStatus = ConnectionStatus.Connected;
            }
            else if (healthRatio < 0.1)
            {
                // A total failure keeps a Connecting status as Connecting instead of reporting
                // Disconnected, so an initial connection that never worked is not reported as
                // lost.
                newConnectionStatus = CurrentConnectionStatus == ConnectionStatus.Connecting ?
                    ConnectionStatus.Connecting : ConnectionStatus.Disconnected;
            }
            else
            {
                // Health between 0.1 and 0.8 inclusive.
                newConnectionStatus = ConnectionStatus.ConnectedUnstable;
            }

            // After a reconnect, Connected is reported only once the window is full again.
            // Example: after a successful reestablish clears the queue, the 1st to 3rd Success
            // codes yield ConnectedUnstable and the 4th yields Connected and leaves reconnect
            // mode.
            if (_isInReconnect)
            {
                if (newConnectionStatus == ConnectionStatus.Connected)
                {
                    if (_lastStatusErrorCodes.Count < ERROR_STATE_MAX_SAVED_STATES)
                    {
                        newConnectionStatus = ConnectionStatus.ConnectedUnstable;
                    }
                    else
                    {
                        // Leaving reconnect mode here is the only place the flag is cleared.
                        _isInReconnect = false;
                    }
                }
                else if (newConnectionStatus == ConnectionStatus.ConnectedUnstable)
                {
                    if (_lastStatusErrorCodes.Count <= 1)
                    {
                        newConnectionStatus = ConnectionStatus.Connecting;

                    }
                }
            }

            // Reports the computed status first. In the reconnect branch below it may be
            // overridden to Connecting and then Disconnected within the same call.
            UpdateConnectionStatus(newConnectionStatus, healthRatio);

            switch (newConnectionStatus)
            {
                case ConnectionStatus.Disconnected:
                case ConnectionStatus.Connecting:
                {
                    // Blocks the thread that reported the code, so a caller of
                    // HandleConnectionStatus can stall for 1.5 s plus the adapter's reestablish
                    // time.
                    Thread.Sleep(RECONNECT_ATTEMPT_BACKOFF_TIME_MS);
                    UpdateConnectionStatus(ConnectionStatus.Connecting, healthRatio);

                    // set the flag BEFORE the reconnect in case reestablishing conn. is async which would lead to wrong health updates
                    // Problem: Connecting -> (success) -> try setting stable -> (connection still not open) -> No connection di
                    _isInReconnect = true;
                    // The three known outcomes are handled; any other value throws
                    // NotImplementedException to the caller of HandleConnectionStatus.
                    var result = _medium.ReestablishConnection();

                    switch (result)
                    {
                        case ICommunicationAdapter.ReestablishResult.Unsupported:
                        {
                            // With an adapter that cannot reconnect, the status stays Connecting
                            // and the next failing code repeats the sleep and the attempt.
                            _logger.Error("Connection reestablishing not supported by the adapter");
                            break;
                        }
                        case ICommunicationAdapter.ReestablishResult.Success:
                        {
                            _loggerStableConn.Info("New connection established successfully");
                            // Starting from an empty window means the next codes alone decide the
                            // health, and the reconnect rule above then needs 4 fresh codes before
                            // reporting Connected.
                            _lastStatusErrorCodes.Clear();
                            break;
                        }
                        case ICommunicationAdapter.ReestablishResult.Fail:
                        {
                            _loggerStableConn.Fatal($"Reestablishing the connection failed. We will get here again the next time.");
                            // The queue is kept, so the next failing code typically lands here
                            // again and retries.
                            UpdateConnectionStatus(ConnectionStatus.Disconnected, healthRatio);
                            break;
                        }
                        default: throw new NotImplementedException();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Sets CurrentConnectionStatus and _lastConnectionHealth, logs transitions and raises
        /// OnConnectionStatusChanged. Calls that change neither status nor health by 0.01 or more
        /// are dropped, and so is Connected while already Connected even if health changed.
        /// </summary>
        void UpdateConnectionStatus(ConnectionStatus status, double health)
        {
            // Example: ConnectedUnstable at 0.75 then ConnectedUnstable at 0.75 is dropped;
            // ConnectedUnstable at 0.5 passes and raises the event without a new warning.
            if (status == CurrentConnectionStatus && Math.Abs(_lastConnectionHealth - health) < 0.01)
            {
                return;
            }

            // Because this returns before _lastConnectionHealth is written, the stored health
            // stays at the value from when Connected was first reported.
            if (status == ConnectionStatus.Connected && CurrentConnectionStatus == ConnectionStatus.Connected)
            {
                return;
            }

            // Warnings and info are logged only on entry into a status; a repeated status with
            // changed health is logged by none of these branches.
            if (status == ConnectionStatus.ConnectedUnstable && CurrentConnectionStatus != ConnectionStatus.ConnectedUnstable)
            {
                _loggerStableConn.Warn("Connection is getting unstable. Health=" + health);
            }
            else if (status == ConnectionStatus.Disconnected && CurrentConnectionStatus != ConnectionStatus.Disconnected)
            {
                _loggerStableConn.Warn("Connection lost. Health=" + health);
            }
            else if (status == ConnectionStatus.Connecting && CurrentConnectionStatus != ConnectionStatus.Connecting)
            {
                _loggerStableConn.Info("Connection is being established. Health=" + health);
            }
            else if (status == ConnectionStatus.Connected)
            {
                // Reached only when entering Connected from another status, because repeated
                // Connected returned above; this one message goes to the general logger.
                _logger.Info($"Connection established and healthy again. Health=" + health);
            }

            CurrentConnectionStatus = status;
            _lastConnectionHealth = health;
            // Raised synchronously on the thread that called HandleConnectionStatus, after the
            // fields are updated, so handlers see the new CurrentConnectionStatus.
            OnConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, health));
        }

        /// <summary>
        /// Builds a parameterless command and waits for a reply of type T. A null timeout falls
        /// back to 2000 ms. Failures are logged with the calling member name, supplied by
        /// CallerMemberName, except EarlyEnd when doExpectEarlyEndErrorCode is set. The reply is
        /// returned alongside the code even on failure.
        /// </summary>
        public (T, ErrorCode) GetResponseWithoutRequestData<T>(MessageBuilderDefs.CommandId command, CancellationToken cancellation, int? timeoutMs, bool checkForRoutineExecution = true,
            bool doExpectEarlyEndErrorCode = false,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null) where T : struct
        {
            var cmd = _messageBuilder.Build(command);
            // Both branches differ only in the timeout value; the out variable declared in the
            // first branch is reused by the second.
            var error = timeoutMs.HasValue ? this.SendAndWaitForCallback<T>(cmd, out var data, cancellation, timeoutMs.Value, checkForRoutineExecution)
                : this.SendAndWaitForCallback<T>(cmd, out data, cancellation, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, checkForRoutineExecution);

            if (error != ErrorCode.Success)
            {
                if (doExpectEarlyEndErrorCode && error == ErrorCode.EarlyEnd)
                {
                    // we expected an early end error, so no cancellation OR error log should be printed..
                }
                else
                {
                    _loggerStableConn.Error($"{callerName} Failed to fetch response of type {typeof(T).Name}. Error Code={error}");
                }
            }
            // On failure data holds whatever SendAndWaitForCallback produced; callers must check
            // the code before trusting it.
            return (data, error);
        }

        /// <summary>
        /// Requests the first entry of a list and waits for type T with any ID accepted
        /// (LIST_EXPECTED). Routine checks are skipped so they cannot interleave with the list
        /// transfer. Success and EarlyEnd are both normal outcomes, and cancellation is returned
        /// without logging.
        /// </summary>
        public ErrorCode GetFirstListEntry<T>(MessageBuilderDefs.CommandId commandFirstEntry, CancellationToken cancellation, out T entry, int timeout, [System.Runtime.CompilerServices.CallerMemberName] string callerName = null) where T : struct, IListEntry
        {
            // Menu list entries use a counter in the parser that must restart at the first entry;
            // other list commands leave it untouched.
            if (MessageBuilderDefs.CommandId.GetMenuListEntry == commandFirstEntry)
            {
                _messageParser.ResetMenuListEntryCounter();
            }
            var cmd = _messageBuilder.Build(commandFirstEntry);

            // The caller chooses the timeout; there is no 2000 ms default here.
            var error = this.SendAndWaitForCallback(cmd, out entry, cancellation, timeout, checkForRoutineExecution: false, expectedParamId: LIST_EXPECTED);
            switch (error)
            {
                case ErrorCode.Success:
                // EarlyEnd is returned to the caller unchanged, so it must be treated as "this was
                // the last entry" rather than as a failure.
                case ErrorCode.EarlyEnd: // still means: last entry
                    break;
                default:
                {
                    if (error != ErrorCode.Cancellation)
                    {
                        _loggerStableConn.Error($"{callerName} Failed to fetch response of type {typeof(T).Name}. Error Code={error}");
                    }
                    break;
                }
            }

            return error;
        }

        /// <summary>
        /// Requests the next list entry after GetFirstListEntry, or repeats the current one when
        /// retrySame is true. The builder receives the negated flag. Any code other than Success or
        /// EarlyEnd is logged as an error, including Cancellation.
        /// </summary>
        public ErrorCode GetFurtherListEntry<T>(MessageBuilderDefs.CommandId commandFurtherEntry, bool retrySame, CancellationToken cancellation, out T entry, int timeout, [System.Runtime.CompilerServices.CallerMemberName] string callerName = null) where T : struct, IListEntry
        {
            var cmd = _messageBuilder.BuildNextEntryCommand(commandFurtherEntry, !retrySame);

            var error = this.SendAndWaitForCallback(cmd, out entry, cancellation, timeout, checkForRoutineExecution:false, expectedParamId: LIST_EXPECTED);

            switch (error)
            {
                case ErrorCode.Success:
                case ErrorCode.EarlyEnd: // still means: last entry
                    break;
                default:
                {
                    _loggerStableConn.Error($"{callerName} Failed to fetch response of type {typeof(T).Name}. Error Code={error}");
                    break;
                }
            }

            return error;
        }

        #region callback interface

        /// <summary>
        /// Ping replies that nobody awaits are dropped silently, unlike the other reply types,
        /// which log an unexpected-message error.
        /// </summary>
        public void Callback(PingReply parsedData, ErrorCode errorCode)
        {
            SaveExpectedMessage(parsedData, errorCode);
        }

        /// <summary>
        /// Same pattern as most callbacks below: hand the reply to SaveExpectedMessage and log an
        /// error if it was not the awaited type.
        /// </summary>
        public void Callback(Legacy.ProtocolImpl.Echo parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(MenuListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(ParameterListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }


        public void Callback(CurrentValuesListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// Heating time entries can be answers to our requests or updates pushed by the controller.
        /// An entry is treated as an answer only if HeatingTimeListEntryReply is awaited and either
        /// any ID is accepted or the ID matches the one requested.
        /// </summary>
        public void Callback(HeatingTimeListEntryReply parsedData, ErrorCode errorCode)
        {
            var expectingList  = _expectedCallbackType == typeof(HeatingTimeListEntryReply);
            var expectingAllIds = _expectedCallbackParamId == LIST_EXPECTED;
            var expectingThisParam = _expectedCallbackParamId == parsedData.Id;

            // Example: while GetHeatingTimeById waits for ID 3, an entry with ID 5 goes to the
            // subscriber as an update and the request keeps waiting.
            if (!expectingList || (!expectingAllIds && !expectingThisParam))
            {
                _logger.Debug($"A heating time update (triggered by the controller) has been received. ID = {parsedData.Id}");
                lock (_callbackInterfaceLock)
                {
                    _callbackInterface?.OnHeatingTimeUpdateReceived(parsedData);
                }
                return;
            }

            // The return value is not checked because the conditions above already guarantee the
            // type matches.
            SaveExpectedMessage(parsedData, errorCode);
        }


        public void Callback(InfoTextListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }


        /// <summary>
        /// Error list entries are stored when ErrorListEntryReply is awaited or any list ID is
        /// accepted. Otherwise they are pushed to the subscriber as a new error log.
        /// </summary>
        public void Callback(ErrorListEntryReply parsedData, ErrorCode errorCode)
        {
            var expectingList = _expectedCallbackType == typeof(ErrorListEntryReply);
            var expectingAllIds = _expectedCallbackParamId == LIST_EXPECTED;

            if (!expectingList && !expectingAllIds)
            {
                // An all-default entry means the controller had no error logs; it is neither
                // forwarded nor logged.
                if (parsedData.Equals(default(ErrorListEntryReply))) // L-Api had no error logs... call responsible: ignore this
                {
                    return;
                }

                _logger.Debug($"A new error log (triggered by the controller) has been received");
                lock (_callbackInterfaceLock)
                {
                    _callbackInterface?.OnErrorLogReceived(parsedData);
                }
                return;
            }

            // When only LIST_EXPECTED matched but another type is awaited, SaveExpectedMessage
            // rejects the entry and nothing is logged.
            SaveExpectedMessage(parsedData, errorCode);
        }

        public void Callback(BoilerConfigurationReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(StringParameterTextsListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(UnitTextsListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(CurrentValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// An analog output read reply can arrive while a SetAnalogOutputReply is awaited. In that
        /// case a single-value reply is converted into the awaited type so the set request
        /// completes instead of timing out.
        /// </summary>
        public void Callback(AnalogOutputValuesByIdReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                if (errorCode == ErrorCode.Success) // log as warning in case of success - confusion degree might be bigger here than genius
                {
                    // Only a successful reply carrying exactly one value is converted; anything
                    // else falls through to the unexpected-message error.
                    if (_expectedCallbackType != null && _expectedCallbackType == typeof(SetAnalogOutputReply) && parsedData.Values.Count == 1)
                    {
                        // see also similar comment in AbstractMessageParser.HandleAnalogOutputResponse
                        AnalogOutputValue value = parsedData.Values[0];
                        // Copies the mode flag and value into the awaited type;
                        // SaveExpectedMessage then stores it under the original error code.
                        var analogReply = new SetAnalogOutputReply { IsAutomaticMode = value.IsAutomaticMode, ValuePercentage = value.Value };
                        if (SaveExpectedMessage(analogReply, errorCode))
                        {
                            // Hex strings of the two message identifiers, used only in the warning
                            // text.
                            string responseId = StringUtils.ToHexString((byte)0x45);
                            var expectedResponseId = StringUtils.ToHexString((byte)0x59);
                            _logger.Warn($"Received message {responseId} (get analog output via ID) while expecting {expectedResponseId} (force analog output). Transforming response to avoid timeout message.");
                            return;
                        }
                    }
                }

                // Reached when the reply was not awaited and could not be converted, including
                // every non-Success reply.
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(DigitalOutputValuesByIdReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(DigitalInputValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(DigitalManualOperationValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(ParameterChangedReply parsedData, ErrorCode errorCode)
        {
            var expectingList = _expectedCallbackType == typeof(ParameterChangedReply);
            var expectingAllIds = _expectedCallbackParamId == LIST_EXPECTED;
            var expectingThisParam = _expectedCallbackParamId == parsedData.ParamId;

            if (!expectingList || (!expectingAllIds && !expectingThisParam))
            {
                _logger.Debug($"A parameter update (triggered by the controller) has been received: {parsedData}");
                lock (_callbackInterfaceLock)
                {
                    _callbackInterface?.OnParameterUpdateReceived(parsedData);
                }
                return;
            }

            SaveExpectedMessage(parsedData, errorCode);
        }

        public void Callback(SetDefaultValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(WaterBoilerStateReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(HeatingCircuitStateReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }


        /// <summary>
        /// Besides completing a waiting request, a successful reply with a non-zero version is
        /// always recorded in the context, whether or not it was awaited. Recording the version is
        /// what lets ExecuteRoutineRequests start sending commands.
        /// </summary>
        public void Callback(VersionAndSystemTimeReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }

            // A zero or lower version, or any failed parse, leaves the recorded version untouched.
            if(errorCode == ErrorCode.Success && parsedData.Version > new Version(0, 0, 0, 0))
            {
                // The first version seen is adopted silently.
                if (_context.ConnectedBoilerVersion == Version.ZeroVersion)
                {
                    _context.ConnectedBoilerVersion = parsedData.Version;
                } else if(!_context.ConnectedBoilerVersion.Equals(parsedData.Version))
                {
                    // A differing later version is logged as an error and then replaces the
                    // recorded one, so the context always holds the latest reported version.
                    _logger.Error($"Boiler controller version suddenly changed from {_context.ConnectedBoilerVersion} to {parsedData.Version}");
                    _context.ConnectedBoilerVersion = parsedData.Version;
                }
            }
        }

        public void Callback(TouchVersionReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(VisualizationStatusFlagReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        /// <summary>
        /// Like the version reply, a successful reply updates the context flags even when nobody
        /// was waiting for it.
        /// </summary>
        public void Callback(CustomerAndBoilerIdsReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }

            if (errorCode == ErrorCode.Success)
            {
                _context.IsSapEquipmentNumberSupported = parsedData.IncludesEquipmentNumberSap;
                _context.IsSendingManufacturerInsteadBoilerId = parsedData.IsSendingManufacturerInsteadBoilerId;
            }
        }

        public void Callback(SetControllerLanguageReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetRequestedTextsLanguageReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(GetAccessRightsReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(BoilerRemoteControlReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetForcingReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetDigitalOutputReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetDigitalInputReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetAnalogOutputReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetManualOperationReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(AcknowledgeErrorReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(TriggerMasterDisplayButtonReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetBoilerReleaseReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetBoilerConfigurationReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(BoilerAndSystemConditionReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(BoilerConfigurationEntryBatchReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(GetCountersArrayReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetInternalCounterReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        #endregion


        /// <summary>
        /// Detaches from the adapter and closes and disposes it. The parser thread, wait handle and
        /// subscriber are released only by Dispose. Returns early when _medium is null.
        /// </summary>
        public void Close()
        {
            if (_medium is null)
            {
                return;
            }
            // Hands this handler's logger to the adapter before it is closed.
            _medium.Logger = _logger;
            _medium.DataReceived -= Medium_DataReceived;
            _medium.Close();
            // Dispose later unsubscribes and disposes the adapter again, so the adapter sees a
            // second dispose after Close.
            _medium.SafeDispose();
        }

        /// <summary>
        /// Unlike the routine ping, this one allows routine checks to run during the wait.
        /// </summary>
        public (PingReply, ErrorCode) Ping(CancellationToken cancellation)
        {
            var cmd = _messageBuilder.Build(MessageBuilderDefs.CommandId.Ping);
            var err = this.SendAndWaitForCallback<PingReply>(cmd, out var pingReply, cancellation, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (pingReply, err);
        }

        /// <summary>
        /// The echo payload is built into the command; the reply comes back through the Echo
        /// callback.
        /// </summary>
        public (Legacy.ProtocolImpl.Echo, ErrorCode) Echo(Legacy.ProtocolImpl.Echo echoText, CancellationToken cancellation)
        {
            var cmd = _messageBuilder.Build(echoText);
            var err = this.SendAndWaitForCallback<Legacy.ProtocolImpl.Echo>(cmd, out var echoReply, cancellation, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (echoReply, err);
        }

        public (HeatingTimeListEntryReply, ErrorCode) GetHeatingTimeById(HeatingTimeListEntryByIdCall call, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(call);
            // Passing the requested ID makes the HeatingTime callback treat matching entries as
            // the answer and route other IDs to the subscriber.
            var err = this.SendAndWaitForCallback<HeatingTimeListEntryReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true, expectedParamId: call.Id);
            return (data, err);
        }

        public (BoilerConfigurationReply, ErrorCode) GetBoilerConfiguration(CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(MessageBuilderDefs.CommandId.GetBoilerConfiguration);
            var err = this.SendAndWaitForCallback<BoilerConfigurationReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (data, err);
        }

        /// <summary>
        /// Reads current values in chunks of at most 124 IDs per request and concatenates the
        /// results in request order. An empty request returns FormatErrorRequest without sending. A
        /// failing chunk returns the values gathered so far together with that chunk's error code.
        /// </summary>
        public (CurrentValuesReply, ErrorCode) GetCurrentValues(CurrentValuesByIdCall request, CancellationToken cancellationToken)
        {
            if (request.IdsAndTypes.Count == 0)
            {
                return (default, ErrorCode.FormatErrorRequest);
            }

            var reply = new CurrentValuesReply
            {
                RawValues = new List<CurrentValueRaw>(request.IdsAndTypes.Count),
            };
            // Per-request limit on IDs; the same value is used by the other batched getters below.
            const int requestLimitAtOnce = 124;
            for (var i = 0; i < request.IdsAndTypes.Count;)
            {
                // Example: 300 IDs give chunks of 124 (i=0), 124 (i=124) and 52 (i=248, since
                // 248+124 > 300).
                var clampedCount = (i + requestLimitAtOnce) > request.IdsAndTypes.Count ? request.IdsAndTypes.Count - i : requestLimitAtOnce;
                var rangeRequested = request.IdsAndTypes.Skip(i).Take(clampedCount).ToList();

                var req = new CurrentValuesByIdCall { IdsAndTypes = rangeRequested };
                var cmd = _messageBuilder.Build(req);
                var err = this.SendAndWaitForCallback<CurrentValuesReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
                if (err != ErrorCode.Success)
                {
                    // Earlier chunks stay in reply.RawValues, so callers see a partial list on
                    // error.
                    return (reply, err);
                }

                reply.RawValues.AddRange(data.RawValues);
                // Advances by the number actually requested, which ends the loop exactly at Count.
                i += rangeRequested.Count;
            }

            return (reply, ErrorCode.Success);
        }


        /// <summary>
        /// Same chunking as GetCurrentValues, for analog output IDs: empty returns
        /// FormatErrorRequest, a failing chunk returns partial values with its code.
        /// </summary>
        public (AnalogOutputValuesByIdReply, ErrorCode) GetAnalogOutputValues(AnalogOutputValuesByIdCall request, CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (default, ErrorCode.FormatErrorRequest);
            }

            var reply = new AnalogOutputValuesByIdReply
            {
                Values = new List<AnalogOutputValue>(request.Ids.Count),
            };
            const int requestLimitAtOnce = 124;
            for (var i = 0; i < request.Ids.Count;)
            {
                var clampedCount = (i + requestLimitAtOnce) > request.Ids.Count ? request.Ids.Count - i : requestLimitAtOnce;
                var rangeRequested = request.Ids.Skip(i).Take(clampedCount).ToList();

                var req = new AnalogOutputValuesByIdCall { Ids = rangeRequested };
                var cmd = _messageBuilder.Build(req);
                var err = this.SendAndWaitForCallback<AnalogOutputValuesByIdReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
                if (err != ErrorCode.Success)
                {
                    return (reply, err);
                }

                reply.Values.AddRange(data.Values);
                i += rangeRequested.Count;
            }

            return (reply, ErrorCode.Success);
        }

        /// <summary>
        /// Same chunking as GetCurrentValues, for digital output IDs. A warning flag from any chunk
        /// is carried into the combined reply while the remaining chunks are still requested.
        /// </summary>
        public (DigitalOutputValuesByIdReply, ErrorCode) GetDigitalOutputValues(DigitalOutputValuesByIdCall request, CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (default, ErrorCode.FormatErrorRequest);
            }

            var reply = new DigitalOutputValuesByIdReply
            {
                Values = new List<DigitalOutputValue>(request.Ids.Count),
            };
            const int requestLimitAtOnce = 124;
            for (var i = 0; i < request.Ids.Count;)
            {
                var clampedCount = (i + requestLimitAtOnce) > request.Ids.Count ? request.Ids.Count - i : requestLimitAtOnce;
                var rangeRequested = request.Ids.Skip(i).Take(clampedCount).ToList();

                var req = new DigitalOutputValuesByIdCall { Ids = rangeRequested };
                var cmd = _messageBuilder.Build(req);
                var err = this.SendAndWaitForCallback<DigitalOutputValuesByIdReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
                if (err != ErrorCode.Success)
                {
                    return (reply, err);
                }

                reply.Values.AddRange(data.Values);
                // Once set, the flag stays true for the combined reply even if later chunks parse
                // cleanly.
                if (data.IsParsedWithWarnings)
                {
                    reply.IsParsedWithWarnings = true;
                    // no instant error response...maybe there is still cmst wrong in a later request - return the result anyway and let the caller decide
                }
                i += rangeRequested.Count;
            }

            return (reply, ErrorCode.Success);
        }

        /// <summary>
        /// Same chunked pattern and warning propagation as GetDigitalOutputValues, for digital
        /// inputs.
        /// </summary>
        public (DigitalInputValuesReply, ErrorCode) GetDigitalInputValues(DigitalInputValuesByIdsCall request, CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (default, ErrorCode.FormatErrorRequest);
            }

            var reply = new DigitalInputValuesReply
            {
                Values = new List<DigitalInputValue>(request.Ids.Count),
            };
            const int requestLimitAtOnce = 124;
            for (var i = 0; i < request.Ids.Count;)
            {
                var clampedCount = (i + requestLimitAtOnce) > request.Ids.Count ? request.Ids.Count - i : requestLimitAtOnce;
                var rangeRequested = request.Ids.Skip(i).Take(clampedCount).ToList();

                var req = new DigitalInputValuesByIdsCall { Ids = rangeRequested };
                var cmd = _messageBuilder.Build(req);
                var err = this.SendAndWaitForCallback<DigitalInputValuesReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
                if (err != ErrorCode.Success)
                {
                    return (reply, err);
                }

                reply.Values.AddRange(data.Values);

                if (data.IsParsedWithWarnings)
                {
                    reply.IsParsedWithWarnings = true;
                    // no instant error response...maybe there is still cmst wrong in a later request - return the result anyway and let the caller decide
                }

                i += rangeRequested.Count;
            }

            return (reply, ErrorCode.Success);
        }

        /// <summary>
        /// Same chunked pattern and warning propagation as GetDigitalOutputValues, for manual
        /// operation variables.
        /// </summary>
        public (DigitalManualOperationValuesReply, ErrorCode) GetDigitalManualOperationVariables(DigitalManualOperationVariableByIdsCall request, CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (default, ErrorCode.FormatErrorRequest);
            }

            var reply = new DigitalManualOperationValuesReply
            {
                Values = new List<DigitalManualOperationValue>(request.Ids.Count),
            };
            const int requestLimitAtOnce = 124;
            for (var i = 0; i < request.Ids.Count;)
            {
                var clampedCount = (i + requestLimitAtOnce) > request.Ids.Count ? request.Ids.Count - i : requestLimitAtOnce;
                var rangeRequested = request.Ids.Skip(i).Take(clampedCount).ToList();

                var req = new DigitalManualOperationVariableByIdsCall { Ids = rangeRequested };
                var cmd = _messageBuilder.Build(req);
                var err = this.SendAndWaitForCallback<DigitalManualOperationValuesReply>(cmd, out var data, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
                if (err != ErrorCode.Success)
                {
                    return (reply, err);
                }

                reply.Values.AddRange(data.Values);

                if (data.IsParsedWithWarnings)
                {
                    reply.IsParsedWithWarnings = true;
                    // no instant error response...maybe there is still cmst wrong in a later request - return the result anyway and let the caller decide
                }

                i += rangeRequested.Count;
            }

            return (reply, ErrorCode.Success);
        }

        /// <summary>
        /// Waits for a ParameterListEntryReply. The ID is passed as expectedParamId, but the
        /// ParameterListEntryReply callback stores by type only and does not compare it.
        /// </summary>
        public (ParameterListEntryReply, ErrorCode) GetParameterListEntry(ParameterByIdCall call, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(call);
            var err = this.SendAndWaitForCallback<ParameterListEntryReply>(cmd, out var param, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true, expectedParamId: call.ParamId);
            return (param, err);
        }

        public (ParameterChangedReply, ErrorCode) SetParameterValue(SetParameterCall payload, CancellationToken cancellationToken)
        {
            // Routine checks are disabled during this wait. Because the ParamId is passed, the
            // ParameterChanged callback treats a change of this parameter as the answer and routes
            // other changes to the subscriber.
            var cmd = _messageBuilder.Build(payload);
            // use ParameterChangedReply instead of ParameterListEntryReply which would be the correct type:
            // due to Sps4000 compatibility mode, we never receive the ParameterListEntryReply here
            var err = this.SendAndWaitForCallback<ParameterChangedReply>(cmd, out var param, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, false, expectedParamId: payload.ParamId);
            return (param, err);
        }

        public (HeatingTimeListEntryReply, ErrorCode) SetHeatingTime(SetHeatingTimeCall time, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(time);
            // The matching ID lets the HeatingTime callback recognise the confirmation for this
            // entry. Routine checks are disabled during the wait.
            var err = this.SendAndWaitForCallback<HeatingTimeListEntryReply>(cmd, out var entryData, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, false, expectedParamId: time.Id);
            return (entryData, err);
        }

        public (SetBoilerConfigurationReply, ErrorCode) SetConfigurationCodes(SetBoilerConfigurationCall config, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(config);
            var err = this.SendAndWaitForCallback<SetBoilerConfigurationReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (SetDefaultValuesReply, ErrorCode) ResetDefaultValues(SetDefaultValuesCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);
            var err = this.SendAndWaitForCallback<SetDefaultValuesReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (VersionAndSystemTimeReply, ErrorCode) GetSystemVersionAndTime(VersionAndSystemTimeCall payload, CancellationToken cancellationToken, int? timeoutMs = null)
        {
            var cmd = _messageBuilder.Build(payload);
            // A null timeout falls back to 2000 ms. A successful reply also updates the recorded
            // controller version in the callback.
            var err = this.SendAndWaitForCallback<VersionAndSystemTimeReply>(cmd, out var reply, cancellationToken, timeoutMs ?? EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        /// <summary>
        /// Fire-and-forget: the frame is sent without waiting for a reply and Success is returned
        /// with a default reply.
        /// </summary>
        public (SetSystemTimeReply, ErrorCode) SetSystemTime(SetSystemTimeCall payload, CancellationToken cancellationToken)
        {
            // Cancellation is reported as Success and nothing is sent.
            if (cancellationToken.IsCancellationRequested)
            {
                // even tho the medium could request it, we can't do it a;
                return (default, ErrorCode.Success);
            }

            var cmd = _messageBuilder.Build(payload);
            Send(cmd);
            return (default, ErrorCode.Success);
        }

        public (TouchVersionReply, ErrorCode) GetTouchVersion(TouchVersionCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<TouchVersionReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (CustomerAndBoilerIdsReply, ErrorCode) SetCustomerAndBoilerIds(SetCustomerAndBoilerIdsCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<CustomerAndBoilerIdsReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (SetRequestedTextsLanguageReply, ErrorCode) SetRequestedTextsLanguage(SetRequestedTextsLanguageCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetRequestedTextsLanguageReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (reply, err);
        }

        public (SetControllerLanguageReply, ErrorCode) SetControlPanelLanguage(SetControllerLanguageCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetControllerLanguageReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (reply, err);
        }

        public (GetAccessRightsReply, ErrorCode) GetAccessRights(GetAccessRightsCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<GetAccessRightsReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        /// <summary>
        /// Returns Cancellation before building when already cancelled. Otherwise it switches the
        /// parser into counter-array mode only for the duration of the wait.
        /// </summary>
        public (GetCountersArrayReply, ErrorCode) GetInternalCounters(GetCountersArrayCall payload, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return (default, ErrorCode.Cancellation);
            }

            var cmd = _messageBuilder.Build(payload);
            try
            {
                // Set before sending so the parser already interprets the reply as a counter
                // array.
                _messageParser.SetIsCounterArrayResponseExpected(true);
                var err = this.SendAndWaitForCallback<GetCountersArrayReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
                return (reply, err);
            }
            finally
            {
                // The finally block resets the mode on every exit path, including exceptions from
                // the wait, so later replies are parsed normally.
                _messageParser.SetIsCounterArrayResponseExpected(false);
            }
        }

        /// <summary>
        /// Returns Cancellation before building the command when the token is already cancelled.
        /// </summary>
        public (SetInternalCounterReply, ErrorCode) SetInternalCounter(SetInternalCounterCall payload, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return (default, ErrorCode.Cancellation);
            }

            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetInternalCounterReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (BoilerRemoteControlReply, ErrorCode) SetBoilerPowerState(BoilerRemoteControlCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<BoilerRemoteControlReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        /// <summary>
        /// The circuit number from the request is copied into the reply only on success, since the
        /// reply itself does not carry it.
        /// </summary>
        public (HeatingCircuitStateReply, ErrorCode) GetHeatingCircuitState(HeatingCircuitStateCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<HeatingCircuitStateReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            if (err == ErrorCode.Success)
            {
                // the reply is not telling us which circuit the data is from
                reply.CircuitNr = payload.CircuitNr;
            }

            return (reply, err);
        }

        /// <summary>
        /// Unlike GetHeatingCircuitState, the circuit number is copied into the reply whatever the
        /// error code, so a failed reply still carries it.
        /// </summary>
        public (HeatingCircuitStateReply, ErrorCode) SetHeatingCircuitState(SetHeatingCircuitStateCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<HeatingCircuitStateReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            // the reply is not telling us which circuit the data is from
            reply.CircuitNr = payload.CircuitNr;

            return (reply, err);
        }

        /// <summary>
        /// The boiler number from the request is copied into the reply only on success.
        /// </summary>
        public (WaterBoilerStateReply, ErrorCode) GetWaterBoilerState(WaterBoilerStateCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<WaterBoilerStateReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            if (err == ErrorCode.Success)
            {
                // the reply is not telling us which boiler the data is from
                reply.BoilerNr = payload.BoilerNr;
            }

            return (reply, err);
        }

        /// <summary>
        /// No boiler number is copied here; the reply's BoilerNr is whatever the parser produced.
        /// </summary>
        public (WaterBoilerStateReply, ErrorCode) SetWaterBoilerState(SetWaterBoilerStateCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<WaterBoilerStateReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (reply, err);
        }

        /// <summary>
        /// Fire-and-forget notification: returns Cancellation if already cancelled, otherwise sends
        /// and reports Success without waiting for any reply.
        /// </summary>
        public ErrorCode NotifyReceivedErrorDuplicates(CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested)
            {
                return ErrorCode.Cancellation;
            }

            var cmd = _messageBuilder.Build(new NotifyErrorDuplicatesCall());
            _logger.Info($"[NotifyReceivedErrorDuplicates]");
            Send(cmd);

            return ErrorCode.Success;
        }

        public (SetForcingReply, ErrorCode) EnableForcing(SetForcingCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetForcingReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (SetDigitalOutputReply, ErrorCode) SetDigitalOutput(SetDigitalOutputCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetDigitalOutputReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (SetDigitalInputReply, ErrorCode) SetDigitalInput(SetDigitalInputCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetDigitalInputReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        /// <summary>
        /// In manual mode a percentage above 100 is rejected before building or sending anything.
        /// In automatic mode the percentage is not checked.
        /// </summary>
        public (SetAnalogOutputReply, ErrorCode) SetAnalogOutput(SetAnalogOutputCall payload, CancellationToken cancellationToken)
        {
            if (!payload.IsAutomaticMode && payload.ManualOperationPercentage > 100)
            {
                _logger.Error($"Passed invalid analog output value '{payload.ManualOperationPercentage}' while trying to set analog output. Aborting request.");
                return (default, ErrorCode.FormatErrorRequest);
            }

            var cmd = _messageBuilder.Build(payload);

            // The reply may also be produced by the AnalogOutputValuesByIdReply callback
            // converting a single-value read reply.
            var err = this.SendAndWaitForCallback<SetAnalogOutputReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (reply, err);
        }

        public (SetManualOperationReply, ErrorCode) SetManualOperationVariable(SetManualOperationCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetManualOperationReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (reply, err);
        }

        public (AcknowledgeErrorReply, ErrorCode) AcknowledgeError(AcknowledgeErrorCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<AcknowledgeErrorReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (reply, err);
        }

        public (TriggerMasterDisplayButtonReply, ErrorCode) TriggerButtonFunction(TriggerMasterDisplayButtonCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<TriggerMasterDisplayButtonReply>(cmd, out var reply, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);

            return (reply, err);
        }

        public (SetBoilerReleaseReply, ErrorCode) SetBoilerReleaseCode(SetBoilerReleaseCall payload, CancellationToken cancellationToken)
        {
            var cmd = _messageBuilder.Build(payload);

            var err = this.SendAndWaitForCallback<SetBoilerReleaseReply>(cmd, out var releaseData, cancellationToken, EXECUTE_ROUTINE_REQUESTS_AFTER_MS, true);
            return (releaseData, err);
        }

        /// <summary>
        /// Raised by UpdateConnectionStatus on the thread that called HandleConnectionStatus.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        /// <summary>
        /// Forwards the list of free-text string parameter IDs to the parser.
        /// </summary>
        public void SetFreeTextStringParameterIdsHint(IReadOnlyList<ushort> freeTextParameterIds)
        {
            _messageParser.SetFreeTextStringParameterIdsHint(freeTextParameterIds);
        }

        #region IDisposable

        /// <summary>
        /// Tears down in order: detach and dispose the adapter, stop and join the parser thread,
        /// then dispose the parser and wait handle and drop the subscriber. Later calls return at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (_disposedValue)
            {
                return;
            }
            _disposedValue = true;

            // Detaching first stops new bytes from reaching the load buffer while the thread is
            // being stopped.
            _medium.DataReceived -= Medium_DataReceived;
            _medium?.Dispose();
            _logger?.Debug($"[Dispose] Disposed {_medium?.GetType().Name}");

            // The loop checks this flag once per pass, so Join returns after the current parse
            // pass or at most one 10 ms sleep.
            _parserThreadKeepAlive = false;
            _parserThread.Join();
            _parserThread = null;

            // The parser is disposed only after the thread has stopped, so no ParseFrame call can
            // still be running on it.
            _messageParser?.Dispose();
            _waitHandle?.Dispose();
            _waitHandle = null;

            // Taken under the lock so any subscriber notification still in progress on another
            // thread completes first.
            lock (_callbackInterfaceLock)
            {
                _callbackInterface = null;
            }
        }

        #endregion
    }
}
