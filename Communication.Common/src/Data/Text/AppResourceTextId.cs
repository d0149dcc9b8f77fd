/*
 * Wraps an app resource key as a text id and resolves it to display text. A process-wide custom
 * resolve function, set through a static setter and guarded by a lock, takes priority over
 * everything else. Without it, lookup falls back to a caller-supplied dictionary keyed by TextId.
 * Equality and hashing use the key alone, compared ordinally.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text;

/// <summary>
/// App Resource Text Id
/// </summary>
[Serializable]
public sealed class AppResourceTextId : ITextId, IEquatable<AppResourceTextId>
{
    /// <summary>
    /// Guards every read and write of the static resolve function. Readers copy the delegate under
    /// the lock and invoke it outside, so the callback never runs while the lock is held.
    /// </summary>
    [NonSerialized] private static readonly object RESOLVE_FUNCTION_LOCK = new object();

    /// <summary>
    /// This function is used to resolve the text id, can be set with <see cref="SetCustomResolveFunction"/>
    /// </summary>
    private static Func<string, string> _ResolveFunction;

    public string ResourceId { get; }

    /// <summary>
    /// Default Constructor 
    /// </summary>
    [JsonConstructor]
    public AppResourceTextId(string key)
    {
        // Null is rejected, but an empty key is accepted and makes IsEmpty true.
        ResourceId = key ?? throw new ArgumentNullException(nameof(key));
    }


    /// <summary>
    /// Text ID as string
    /// </summary>
    public override string ToString()
    {
        return ResourceId;
    }

    /// <summary>
    /// Sets a custom resolve function used be <see cref="ResolveText()"/>
    /// </summary>
    /// <param name="callback"></param>
    public static void SetCustomResolveFunction(Func<string, string> callback)
    {
        lock (RESOLVE_FUNCTION_LOCK)
        {
            // Passing null clears the custom function, so later calls fall back to the dictionary
            // lookup.
            _ResolveFunction = callback;
        }
    }

    public string ResolveText()
    {
        // With no dictionary and no callback, this returns null unless a custom resolve function
        // is set.
        return ResolveText(texts: null, onTextNotFoundCallback: null);
    }

    #region Specific interfaces implementation

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(ResourceId);

    public string Key => ResourceId;

    public string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null)
    {
        Func<string, string> resolveFunction;

        lock (RESOLVE_FUNCTION_LOCK)
        {
            resolveFunction = AppResourceTextId._ResolveFunction;
        }

        // Custom resolve function set?
        if (resolveFunction != null)
        {
            // While a custom function is set, the texts dictionary is ignored entirely. A null
            // result from the function is routed to the not-found callback.
            string text = resolveFunction.Invoke(ResourceId);
            if (text == null)
            {
                return onTextNotFoundCallback?.Invoke(arg: this);
            }

            return text;
        }

        if (texts == null)
        {
            // A missing dictionary returns null without invoking the not-found callback.
            return null;
        }

        if (texts.TryGetValue((TextId)ResourceId, out string value))
        {
            return value;
        }

        return onTextNotFoundCallback?.Invoke(arg: this);
    }

    #endregion

    #region Equality

    public bool Equals(AppResourceTextId other)
    {
        if (ReferenceEquals(null, other))
            return false;
        if (ReferenceEquals(this, other))
            return true;

        return ResourceId == other.ResourceId;
    }

    public override bool Equals(object obj)
    {
        return ReferenceEquals(this, obj) || obj is AppResourceTextId other && Equals(other);
    }

    public override int GetHashCode()
    {
        // An ordinal hash matches the ordinal string == used in Equals, so equal ids hash alike.
        return ResourceId?.GetHashCode(StringComparison.Ordinal) ?? 0;
    }

    public static bool operator ==(AppResourceTextId left, AppResourceTextId right)
    {
        // The static object.Equals handles null on either side before calling the typed Equals.
        return Equals(left, right);
    }

    public static bool operator !=(AppResourceTextId left, AppResourceTextId right)
    {
        return !Equals(left, right);
    }

    #endregion
}
