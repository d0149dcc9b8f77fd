/*
 * Represents one error-log record for display, built either from plain values or from an
 * ErrorLogEntry whose message is taken literally or looked up through a language resolver for the
 * given cache key. The log's event flags collapse into one state by fixed priority. Equality
 * compares every property, while the hash leaves out Message.
 */
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
#pragma warning disable CS8618, CS8603

namespace Visualization.App.Model.Diagnosis.Errors;

public class ErrorEntry : IEquatable<ErrorEntry>
{
    /// <summary>
    /// Key is not assigned here, so entries built this way keep the default Key and match on it
    /// only other entries with a default Key.
    /// </summary>
    public ErrorEntry(DateTime ts, Severity severity, ErrorEntryState state, int code, ErrorGroup scope, string msg)
    {
        Timestamp = ts;
        Severity = severity;
        State = state;
        Code = code;
        Scope = scope;
        Message = msg;
    }

    /// <summary>
    /// Uses the language manager from the default SimpleIoc container as the resolver.
    /// </summary>
    public ErrorEntry(ErrorLogEntry log, CacheKey cacheKey)
        : this(log, SimpleIoc.Default.GetInstance<ILanguageManager>(), cacheKey)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorEntry"/> class.
    /// </summary>
    /// <param name="log">The log.</param>
    /// <param name="languageFileResolver">The language file resolver.</param>
    /// <param name="cacheKey">The cache key of the current context.</param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="log"/> can not be null.
    /// </exception>
    public ErrorEntry(ErrorLogEntry log, ILanguageFileResolver languageFileResolver, CacheKey cacheKey)
    {
        if (log == null)
        {
            throw new ArgumentNullException(nameof(log), "You have to provide a valid ErrorLogEntry object.");
        }

        // A default cache key is rejected before any text lookup, because the resolver needs a
        // real context.
        if (cacheKey == default)
        {
            throw new ArgumentException("You need to provide a valid cache key!", nameof(cacheKey));
        }

        var state = MapErrorState(log.EventFlags);

        string message;
        // A literal text wins over a text id; when the ErrorText holds neither, the message is
        // empty.
        if (log.ErrorText.TryGet(out string msg))
        {
            message = msg;
        }
        else if (log.ErrorText.TryGet(out ITextId tid))
        {
            message = languageFileResolver.GetString(tid, cacheKey);
        }
        else
        {
            message = string.Empty;
        }

        Timestamp = log.TimeStamp;
        Severity = log.Error.Severity;
        State = state;
        Code = log.Error.Key.Id;
        Scope = log.Error.Key.Group;
        Message = message;
        Key = log.Error.Key;
    }

    public ErrorEntryKey Key { get; }

    public DateTime Timestamp { get; }

    public Severity Severity { get; }

    public int Code { get; }

    public ErrorEntryState State { get; }

    public ErrorGroup Scope { get; }

    /// <summary>
    /// Message is the only settable property; since the hash ignores it, changing it keeps the hash
    /// code stable.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Checks flags from strongest to weakest: Deleted, Solved, Acknowledged, Present. For example,
    /// Present plus Acknowledged gives Acknowledged, and no matching flag gives Unknown.
    /// </summary>
    public static ErrorEntryState MapErrorState(ErrorLogEventFlags eventFlags)
    {
        if (eventFlags.HasFlag(ErrorLogEventFlags.Deleted))
        {
            return ErrorEntryState.Deleted;
        }

        if (eventFlags.HasFlag(ErrorLogEventFlags.Solved))
        {
            return ErrorEntryState.Solved;
        }

        if (eventFlags.HasFlag(ErrorLogEventFlags.Acknowledged))
        {
            return ErrorEntryState.Acknowledged;
        }

        if (eventFlags.HasFlag(ErrorLogEventFlags.Present))
        {
            return ErrorEntryState.Present;
        }

        return ErrorEntryState.Unknown;
    }

    public override string ToString()
    {
        // Semicolon-separated fields; Timestamp and the enums use their default string forms.
        return Timestamp + ";" + Severity + ";" + Code + ";" + State + ";" + Scope + ";" + Message;
    }

    public bool Equals(ErrorEntry? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Equals(Key, other.Key)
            && Timestamp.Equals(other.Timestamp)
            && Severity == other.Severity
            && Code == other.Code
            && State == other.State
            && Scope == other.Scope
            && Message == other.Message;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact runtime type, so a derived instance never equals a base ErrorEntry.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return Equals((ErrorEntry)obj);
    }

    public override int GetHashCode()
    {
        // Every hashed field is also compared in Equals, so equal entries always share a hash.
        return HashCode.Combine(Key, Timestamp, (int)Severity, Code, (int)State, (int)Scope);
    }

    public static bool operator ==(ErrorEntry? left, ErrorEntry? right)
    {
        // Static object.Equals treats two nulls as equal and one null as unequal before calling
        // the override.
        return Equals(left, right);
    }

    public static bool operator !=(ErrorEntry? left, ErrorEntry? right)
    {
        return !Equals(left, right);
    }
}
