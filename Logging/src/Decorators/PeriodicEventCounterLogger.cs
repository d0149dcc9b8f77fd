using System;
using System.Diagnostics;
using log4net;

namespace Logging.Decorators
{
    /// <summary>
    /// Keeps a frequent warning from flooding the log: the first one is logged, later ones are only
    /// counted until the period has passed, then the next one is logged with the count. Dispose
    /// logs what was counted but not yet reported.
    /// </summary>
    public class PeriodicEventCounterLogger : IDisposable
    {
        private readonly ILog _logger;

        private readonly TimeSpan _period;

        private readonly object _lock = new object();

        private Stopwatch _sinceLastReport;

        private string _lastMessage;

        private int _count;

        public PeriodicEventCounterLogger(ILog logger, TimeSpan period)
        {
            _logger = logger;
            _period = period;
        }

        public void Warn(string message)
        {
            int count;

            lock (_lock)
            {
                _lastMessage = message;
                _count++;

                if (_sinceLastReport != null && _sinceLastReport.Elapsed < _period)
                {
                    return;
                }

                count = _count;
                _count = 0;
                _sinceLastReport = Stopwatch.StartNew();
            }

            Report(message, count);
        }

        public void Dispose()
        {
            string message;
            int count;

            lock (_lock)
            {
                message = _lastMessage;
                count = _count;
                _count = 0;
            }

            if (count > 0)
            {
                Report(message, count);
            }
        }

        private void Report(string message, int count)
        {
            _logger.Warn(count == 1 ? message : $"{message} ({count} times since the last report)");
        }
    }
}
