using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Api.Requests.Errors
{
    /// <summary>
    /// One event of the controller's error log: the error, when the event happened, what happened
    /// and the error text, given either as plain text (legacy) or as a text id (REST).
    /// </summary>
    public sealed class ErrorLogEntry
    {
        public ErrorLogEntry(Error error, DateTime timeStamp, ErrorLogEventFlags eventFlags, string errorText)
            : this(error, timeStamp, eventFlags, new Variant<string, ITextId>(errorText))
        {
        }

        public ErrorLogEntry(Error error, DateTime timeStamp, ErrorLogEventFlags eventFlags, ITextId errorText)
            : this(error, timeStamp, eventFlags, new Variant<string, ITextId>(errorText))
        {
        }

        private ErrorLogEntry(Error error, DateTime timeStamp, ErrorLogEventFlags eventFlags, Variant<string, ITextId> errorText)
        {
            Error = error;
            TimeStamp = timeStamp;
            EventFlags = eventFlags;
            ErrorText = errorText;
        }

        public Error Error { get; }

        public DateTime TimeStamp { get; }

        public ErrorLogEventFlags EventFlags { get; }

        public Variant<string, ITextId> ErrorText { get; }
    }
}
