namespace Communication.Common.Api.Requests.Errors
{
    /// <summary>
    /// The state of one controller error as reported in an error log entry.
    /// </summary>
    public sealed class Error
    {
        public Error(ErrorEntryKey key, Severity severity, DateTime timeStamp, bool isSolved, bool isAcknowledged)
        {
            Key = key;
            Severity = severity;
            TimeStamp = timeStamp;
            IsSolved = isSolved;
            IsAcknowledged = isAcknowledged;
        }

        public ErrorEntryKey Key { get; }

        public Severity Severity { get; }

        public DateTime TimeStamp { get; }

        public bool IsSolved { get; }

        public bool IsAcknowledged { get; }
    }
}
