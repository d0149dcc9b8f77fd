/*
 * Wraps a new error log entry as event data and rejects a null entry. The connection id and cache
 * key can only be set later, from code within the same assembly.
 */
using System;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
namespace Communication.Common.Client
{
    public class NewErrorLogEventArgs : EventArgs
    {
        public NewErrorLogEventArgs(ErrorLogEntry entry)
        {
            this.Entry = entry ?? throw new ArgumentNullException(nameof (entry));
        }
        public ErrorLogEntry Entry { get; }
        public string ConnectionId { get; internal set; }
        public CacheKey CacheKey { get; internal set; }
    }
}
