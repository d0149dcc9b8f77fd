using System.Collections.Concurrent;
using log4net.Appender;
using log4net.Core;

namespace Logging
{
    /// <summary>
    /// Queues events and writes them on a background thread through an inner FileAppender, which can be
    /// swapped at runtime (the log folder moves) without stopping the queue.
    /// </summary>
    public class ThreadedFileAppender : FileAppender, IAppender, IBulkAppender
    {
        private readonly BlockingCollection<LoggingEvent> _queue = new BlockingCollection<LoggingEvent>();

        private readonly object _appenderLock = new object();

        private readonly Thread _thread;

        private FileAppender _appender;

        public ThreadedFileAppender(FileAppender appender)
        {
            _appender = appender;
            Name = appender.Name;
            _thread = new Thread(Loop) {IsBackground = true, Name = "ThreadedFileAppender " + appender.Name};
            _thread.Start();
        }

        public FileAppender GetActualAppender()
        {
            lock (_appenderLock)
            {
                return _appender;
            }
        }

        public void ReplaceAppender(FileAppender appender)
        {
            lock (_appenderLock)
            {
                _appender = appender;
            }
        }

        public new void DoAppend(LoggingEvent loggingEvent)
        {
            if (_queue.IsAddingCompleted)
            {
                return;
            }

            // Volatile data (thread name, message) is fixed now, before the event changes threads.
            loggingEvent.Fix = FixFlags.All;

            try
            {
                _queue.Add(loggingEvent);
            }
            catch (InvalidOperationException)
            {
                // closed meanwhile
            }
        }

        public new void DoAppend(LoggingEvent[] loggingEvents)
        {
            foreach (var loggingEvent in loggingEvents)
            {
                DoAppend(loggingEvent);
            }
        }

        /// <summary>
        /// Writes what is queued, then closes the inner appender.
        /// </summary>
        public new void Close()
        {
            _queue.CompleteAdding();
            _thread.Join(TimeSpan.FromSeconds(10));
            GetActualAppender()?.Close();
        }

        private void Loop()
        {
            foreach (var loggingEvent in _queue.GetConsumingEnumerable())
            {
                lock (_appenderLock)
                {
                    _appender?.DoAppend(loggingEvent);
                }
            }
        }
    }
}
