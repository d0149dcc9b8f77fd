using System;
using log4net;
using log4net.Core;
using log4net.Repository;

namespace Logging.Decorators
{
    /// <summary>
    /// An ILog that passes events to the wrapped logger only while IsEnabled is set, e.g. to keep a
    /// connection's error flood out of the log while the connection is down. The wrapped logger can
    /// be replaced at runtime.
    /// </summary>
    public class ConditionalLogger : LogImpl
    {
        private readonly Gate _gate;

        public ConditionalLogger(ILog logger, bool isEnabled) : this(new Gate(logger.Logger, isEnabled))
        {
        }

        private ConditionalLogger(Gate gate) : base(gate)
        {
            _gate = gate;
        }

        public bool IsEnabled
        {
            get => _gate.IsEnabled;
            set => _gate.IsEnabled = value;
        }

        public void ReplaceLogger(ILog logger)
        {
            _gate.Inner = logger.Logger;
        }

        /// <summary>
        /// The ILogger under LogImpl: forwards to the current inner logger while enabled.
        /// </summary>
        private sealed class Gate : ILogger
        {
            public volatile ILogger Inner;

            public volatile bool IsEnabled;

            public Gate(ILogger inner, bool isEnabled)
            {
                Inner = inner;
                IsEnabled = isEnabled;
            }

            public string Name => Inner.Name;

            public ILoggerRepository Repository => Inner.Repository;

            public void Log(Type callerStackBoundaryDeclaringType, Level level, object message, Exception exception)
            {
                if (IsEnabled)
                {
                    Inner.Log(callerStackBoundaryDeclaringType, level, message, exception);
                }
            }

            public void Log(LoggingEvent logEvent)
            {
                if (IsEnabled)
                {
                    Inner.Log(logEvent);
                }
            }

            public bool IsEnabledFor(Level level)
            {
                return IsEnabled && Inner.IsEnabledFor(level);
            }
        }
    }
}
