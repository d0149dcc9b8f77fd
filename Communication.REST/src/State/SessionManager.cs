/*
 * Runs the session as a state machine driven by an event queue. Model API events, websocket status
 * changes and other callers post events through PostEvent into a blocking queue. A background
 * worker takes them one at a time, looks up the pair of current state and event in a fixed
 * transition table, and builds the next state. ChangeStateAsync swaps that state in and raises
 * OnStateChanged. InitAsync must run first: it enters the initial connect state directly and only
 * then starts the worker. ShutdownAsync closes the queue and waits for the worker, and Dispose
 * refuses to run before ShutdownAsync.
 */
using Communication.Common;
using Communication.Common.Client;
using Common.Util;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.WebSocket;

namespace Communication.REST.State
{
    using Communication.REST.State.States;

    internal sealed class SessionManager : IContextManager, IWebSocketStatusListener, IDisposable
    {
        private readonly ILog                              _logger;
        /// <summary>
        /// Maps each pair of state and event to a target state. A pair that is not in the table is
        /// dropped when it is taken from the queue, because TryGetNextState returns false and
        /// nothing changes.
        /// </summary>
        private readonly Dictionary<StateTransitionTrigger, State> _transitions;

        private Task                                              _processingQueueTask;
        private readonly CancellationTokenSource                  _processingQueueCancellationTokenSource;
        /// <summary>
        /// Has no capacity bound; it is closed with CompleteAdding either on CloseRequested or in
        /// ShutdownAsync when the state is already Closed.
        /// </summary>
        private readonly BlockingCollection<Event>                _processingQueue;
        /// <summary>
        /// Null until InitAsync's first ChangeStateAsync, which is why ReportResponseStatusCode and
        /// OnModelApiEvent check for null.
        /// </summary>
        private AbstractState       _currentState;
        private bool                _isDisposed;
        private bool                _isShuttingDown;
        /// <summary>
        /// When set, PostEvent rejects any event equal to it; a null value suppresses nothing,
        /// because null never equals a posted event.
        /// </summary>
        private Event?              _suppressEvent;

        public Context Context { get; }

        public event Action<State> OnStateChanged;

        public SessionManager(Context context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = context.Logger;
            // Registers this manager on the context so other code reaching the context can post
            // events; Dispose unregisters it with null.
            Context.SetContextManager(this);

            _transitions = SetupTransitions();
            // Backing the collection with a ConcurrentQueue makes Take return events in the order
            // they were posted.
            _processingQueue = new BlockingCollection<Event>(new ConcurrentQueue<Event>());
            _processingQueueCancellationTokenSource = new CancellationTokenSource();
        }

        public async Task<ConnectResultCode> InitAsync(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressListener, CancellationToken cancellationToken)
        {
            var initialState = new InitialConnectState(arguments, Context, cancellationToken)
            {
                ProgressListener = progressListener
            };

            // The initial state is entered directly rather than through the queue, and its enter
            // step is expected to have posted at least one event by the time it completes.
            await ChangeStateAsync(initialState).ConfigureAwait(continueOnCapturedContext: false);

            if (_processingQueue.Count == 0)
            {
                _logger.Error($"[{nameof(SessionManager)}.{nameof(InitAsync)}] Expected at least one message to process. Actual count was 0.");
            }

            var resultCode = initialState.ResultCode;         
            // On failure the manager switches straight to Closed. Closed has no entries in the
            // transition table, so any events already queued are discarded once the worker takes
            // them.
            if (resultCode is not ConnectResultCode.Success)
            {
                var closedState = InitializeState(State.Closed);

                await ChangeStateAsync(closedState).ConfigureAwait(continueOnCapturedContext: false);
            }

            // The worker starts only after the initial states have settled, so events posted
            // during initialization wait in the queue until now.
            _processingQueueTask = ProcessQueueMessages(_processingQueueCancellationTokenSource.Token);

            return resultCode;
        }

        public async Task ShutdownAsync()
        {
            // Set before closing so that OnModelApiEvent and OnWebSocketStateChanged stop posting
            // new events.
            _isShuttingDown = true;

            if (_currentState.State != State.Closed)
            {
                // CloseRequested empties the queue and completes it. The worker then moves to
                // Closed, sees the completed empty queue and exits, which lets the await below
                // finish.
                PostEvent(Event.CloseRequested);
            }
            else
            {
                // Already Closed: completing adding lets the worker drain the queue and end.
                _processingQueue.CompleteAdding();
            }

            // Null when InitAsync did not get as far as starting the worker.
            if (_processingQueueTask != null)
            {
                await _processingQueueTask.ConfigureAwait(continueOnCapturedContext: false);
            }

            var currentState = _currentState.State;
            if (currentState != State.Closed)
            {
                _logger.Error($"[{nameof(SessionManager)}.{nameof(ShutdownAsync)}] Expected state: {State.Closed}, Actual: {currentState}");
            }
        }

        public void OnModelApiEvent(ModelApiEvent modelApiEvent)
        {
            if (modelApiEvent == null || _isShuttingDown || _isDisposed)
            {
                return;
            }

            bool wasModelApiEventHandled;

            // ConfigChanged is turned into ConfigurationInvalid whatever the current state is. The
            // table only leads from Connected to ConfigurationChanging, so in any other state the
            // event is dropped when processed.
            if (modelApiEvent.EventCode == ModelApiEventCode.ConfigChanged)
            {
                // This case covers all responses and config changed events
                PostEvent(Event.ConfigurationInvalid);

                wasModelApiEventHandled = true;
            }
            else
            {
                // All other codes go to the current state, and a missing state counts as not
                // handled.
                wasModelApiEventHandled = _currentState?.OnModelApiEvent(modelApiEvent) ?? false;
            }

            if (wasModelApiEventHandled)
            {
                _logger.Info($"[{nameof(SessionManager)}.{nameof(OnModelApiEvent)}] Handled model API event: {modelApiEvent.EventCode}");
            }
        }

        /// <summary>
        /// Returns true only when the event was actually queued; suppression, disposal, a completed
        /// queue and caught exceptions all return false.
        /// </summary>
        public bool PostEvent(Event ev)
        {
            if (_suppressEvent == ev)
            {
                _logger.Debug($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{ev}' suppressed.");

                return false;
            }

            if (_isDisposed)
            {
                _logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{ev}' ignored. Processing queue already disposed.");

                return false;
            }

            try
            {
                if (_processingQueue.IsAddingCompleted)
                {
                    _logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Processing queue already marked as completed. Event '{ev}' ignored.");

                    return false;
                }

                var wasAdded = true;

                // Removing pending events makes CloseRequested the next event processed. For
                // example, with WebsocketInterrupted and ConfigurationInvalid queued, both are
                // logged and discarded, leaving only CloseRequested.
                if (ev == Event.CloseRequested)
                {
                    while (_processingQueue.TryTake(out var processingQueueEvent))
                    {
                        _logger.Debug($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{processingQueueEvent}' not processed due to '{ev}' event.");
                    }
                }

                if (_processingQueue.TryAdd(ev) is false)
                {
                    _logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{ev}' was not added.");

                    wasAdded = false;
                }

                // Completing after the add means no event can follow CloseRequested, so the worker
                // ends once it has been processed.
                if (ev == Event.CloseRequested)
                {
                    _processingQueue.CompleteAdding();
                }

                return wasAdded;
            }
            catch (ObjectDisposedException ode)
            {
                _logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Processing queue was disposed. (Event '{ev}')", ode);
            }
            catch (InvalidOperationException ioe)
            {
                _logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Action was not allowed. (Event '{ev}')", ioe);
            }

            return false;
        }

        /// <summary>
        /// Forwards the status to whichever state is current at the moment of the call.
        /// </summary>
        public void ReportResponseStatusCode(ResponseState.StatusCode responseStatusCode)
        {
            var currentState = _currentState;
            if (currentState == null)
            {
                _logger.Error($"[{nameof(SessionManager)}.{nameof(ReportResponseStatusCode)}] current state was null.");

                return;
            }

            currentState.OnResponseStatus(responseStatusCode);
        }

        /// <summary>
        /// Passing null clears the suppression.
        /// </summary>
        public void SuppressEvent(Event? suppressEvent)
        {
            _suppressEvent = suppressEvent;
        }

        public void OnWebSocketStateChanged(WebSocketState state)
        {
            if (_isShuttingDown || _isDisposed)
            {
                return;
            }

            // Websocket states other than Connected, Disconnected and Faulted post nothing.
            if (state == WebSocketState.Connected)
            {
                PostEvent(Event.WebsocketConnected);
            }
            else if (state == WebSocketState.Disconnected || state == WebSocketState.Faulted)
            {
                PostEvent(Event.WebsocketInterrupted);
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Without a prior ShutdownAsync this returns after logging, leaving the queue, the
            // token source and the context registration in place.
            if (!_isShuttingDown)
            {
                _logger.Fatal($"[{nameof(SessionManager)}.{nameof(Dispose)}] You need to call ShutdownAsync before Dispose");

                return;
            }

            _isDisposed = true;

            var cancellationTokenSource = _processingQueueCancellationTokenSource;
            if (cancellationTokenSource != null)
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    // Cancelling makes a worker blocked in Take stop with
                    // OperationCanceledException; the loop then sees the cancelled token and
                    // exits.
                    cancellationTokenSource.Cancel();
                }

                cancellationTokenSource.SafeDispose();
            }

            _processingQueue.SafeDispose();

            Context.SetContextManager(null);
        }

        private static Dictionary<StateTransitionTrigger, State> SetupTransitions()
        {
            // Closed has no outgoing entries, so it is terminal. StateTransitionError from
            // Reconnect leads back to Reconnect, which ChangeStateAsync enters as a fresh
            // instance.
            var transitions = new Dictionary<StateTransitionTrigger, State>
            {
                // InitialConnect
                // Possible Transitions: Connected, Closed
                { new StateTransitionTrigger(State.InitialConnect, Event.WebsocketConnected), State.Connected },
                { new StateTransitionTrigger(State.InitialConnect, Event.CloseRequested),     State.Closed },

                // Connected
                // Possible Transitions: Reconnect, Closed, ConfigurationChanging
                { new StateTransitionTrigger(State.Connected, Event.WebsocketInterrupted), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.RestApiAuthError), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.RestApiRepeatedTimeouts), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.StateTransitionError), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.CloseRequested),       State.Closed },
                { new StateTransitionTrigger(State.Connected, Event.ConfigurationInvalid), State.ConfigurationChanging },

                // Reconnect
                // Possible Transitions: Connected, Reconnect, Closed
                { new StateTransitionTrigger(State.Reconnect, Event.WebsocketConnected),  State.Connected },
                { new StateTransitionTrigger(State.Reconnect, Event.StateTransitionError), State.Reconnect },
                { new StateTransitionTrigger(State.Reconnect, Event.CloseRequested),       State.Closed },

                // ConfigurationChanging
                // Possible Transitions: Reconnect, Connected, Closed
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.WebsocketInterrupted), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.RestApiAuthError), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.RestApiRepeatedTimeouts), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.StateTransitionError), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.CloseRequested),       State.Closed },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.ConfigurationReloaded), State.Connected }
            };

            transitions.TrimExcess();

            return transitions;
        }

        private bool TryGetNextState(Event @event, out State nextState)
        {
            var currentState = _currentState.State;
            // For example, Connected with WebsocketInterrupted yields Reconnect, while Closed with
            // any event yields false.
            var trigger      = new StateTransitionTrigger(currentState, @event);

            var found = _transitions.TryGetValue(trigger, out nextState);

            return found;
        }

        private async Task ChangeStateAsync(AbstractState newState)
        {
            if (newState == null)
            {
                throw new ArgumentNullException(nameof(newState));
            }

            var previousState = _currentState;
            // The new state becomes current before the old one exits. While OnExitAsync and
            // OnEnterAsync run, forwarded model API events, status codes and transition lookups
            // already use the new state.
            _currentState = newState;

            if (previousState != null)
            {
                await previousState.OnExitAsync().ConfigureAwait(continueOnCapturedContext: false);

                (previousState as IDisposable)?.SafeDispose();
            }

            await newState.OnEnterAsync().ConfigureAwait(continueOnCapturedContext: false);

            // Raised only after the enter step succeeds; if the exit or enter step throws, no
            // notification is sent and the exception reaches the caller.
            OnStateChanged?.Invoke(newState.State);
        }

        /// <summary>
        /// Processes the queued events on a background task until cancellation or queue completion.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private Task ProcessQueueMessages(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                _logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Enter");

                var doKeepProcessing = true;

                while (doKeepProcessing)
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Stop running
                            _logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Cancellation requested.");

                            doKeepProcessing = false;
                            continue;
                        }

                        // IsCompleted is true only when adding is completed and the queue is
                        // empty, so a queued CloseRequested is still processed before the loop
                        // ends.
                        if (_processingQueue.IsCompleted)
                        {
                            _logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Processing queue completed.");

                            // Stop running (graceful)
                            doKeepProcessing = false;
                        }
                    }
                    catch (ObjectDisposedException ode)
                    {
                        // Stop running
                        _logger.Error($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Cancellation token and/or processing queue are already disposed.", ode);

                        doKeepProcessing = false;
                    }
                    catch (Exception e)
                    {
                        // Stop running
                        _logger.Error($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] An exception occurred while checking for loop conditions.", e);

                        doKeepProcessing = false;
                    }

                    if (doKeepProcessing)
                    {
                        try
                        {
                            // A failure while handling one event is logged and the loop continues
                            // with the next event.
                            await ProcessNextQueueMessageAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (OperationCanceledException oce)
                        {
                            // Cancellation caused by Dispose is expected, so only a cancellation
                            // without a cancelled token is reported.
                            if (cancellationToken.IsCancellationRequested is false)
                            {
                                _logger.Warn($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] An unexpected OperationCanceledException occurred.", oce);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] An exception occurred.", e);
                        }
                    }
                }

                _logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Exit");
            });
        }

        /// <summary>
        /// Changes to the next applicable state internally and calls respective callbacks.
        /// </summary>
        private async Task ProcessNextQueueMessageAsync(CancellationToken cancellationToken)
        {
            // Blocks until an event is available or the token is cancelled.
            var @event = _processingQueue.Take(cancellationToken);

            // Find the new state...
            if (TryGetNextState(@event, out var nextState))
            {
                try
                {
                    var newState = InitializeState(nextState);

                    await ChangeStateAsync(newState).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch
                {
                    // Queuing StateTransitionError leads to Reconnect from Connected,
                    // ConfigurationChanging or Reconnect. The lookup uses whatever state is
                    // current after the failure, and if the queue is already completed the post is
                    // simply rejected.
                    PostEvent(Event.StateTransitionError);

                    throw;
                }
            }
        }

        /// <summary>
        /// Each call builds a new instance. InitialConnect cannot be built here because it needs
        /// connect arguments, which only InitAsync has.
        /// </summary>
        private AbstractState InitializeState(State nextState)
        {
            return nextState switch
            {
                State.InitialConnect        => throw new InvalidOperationException("The initial connect state requires special arguments!"),
                State.Connected             => new ConnectedState(Context),
                State.Reconnect             => new ReconnectState(Context),
                State.Closed                => new ClosedState(Context),
                State.ConfigurationChanging => new ConfigurationChangingState(Context),
                _                           => throw new ArgumentOutOfRangeException(nameof(nextState), nextState, "State not implemented")
            };
        }
    }
}
