/*
 * Base for connection contexts that holds a logger and a ConditionalLogger wrapped around it,
 * which goes quiet while the connection is Connected or Connecting. Subscribing
 * OnConnectionStatusChangedHandler to status changes keeps that quieting in step with the
 * connection. Assigning Logger also swaps the logger inside the wrapper.
 */
using Communication.Common.Client;
using log4net;
using Logging;
using Logging.Decorators;

namespace Communication.Common.State
{
    internal abstract class AbstractContext
    {
        private ILog _backingFieldLogger;
        protected readonly ConditionalLogger _backingFieldStableConnectionLogger;

        protected AbstractContext(ILog logger)
        {
            _backingFieldLogger = logger;
            // Reads the Logger property rather than the field, so a null logger is replaced by the
            // default before it is wrapped.
            _backingFieldStableConnectionLogger = new ConditionalLogger(Logger, true);
        }

        public ILog Logger
        {
            get => _backingFieldLogger ?? Logging.Logger.Default();
            set
            {
                if (ReferenceEquals(_backingFieldLogger, value)) return;
                _backingFieldLogger = value;
                // Passes the property, so assigning null still gives the wrapper the default
                // logger.
                _backingFieldStableConnectionLogger.ReplaceLogger(Logger);
            }
        }

        public ILog StableConnectionLogger => _backingFieldStableConnectionLogger;

        public void OnConnectionStatusChangedHandler(object sender, ConnectionStatusChangedEventArgs e)
        {
            // A stable (Connected) or Connecting status quiets the conditional logger; every other
            // status turns full logging back on.
            var setIsDisabled = e.Status switch
            {
                ConnectionStatus.Connected or ConnectionStatus.Connecting  => true,
                _ => false,
            };

            var isDisabled = !_backingFieldStableConnectionLogger.IsEnabled;
            // Acts only on a real change, so a repeated status logs nothing.
            if (isDisabled != setIsDisabled)
            {
                if (setIsDisabled)
                {
                    Logger.Debug($"[{nameof(OnConnectionStatusChangedHandler)}] {e.Status} -> reducing connection logging.");
                }
                else
                {
                    Logger.Debug($"[{nameof(OnConnectionStatusChangedHandler)}] {e.Status} -> enabling full connection logging.");
                }

                _backingFieldStableConnectionLogger.IsEnabled = !setIsDisabled;
            }
        }
    }
}
