using System;
using System.Collections.Generic;

namespace Communication.Common.Values.Service;

/// <summary>
///     Event arguments when values change.
/// </summary>
public class ValueChangedEventArgs : EventArgs
{
    /// <summary>
    ///     Create a new instance of <see cref="ValueChangedEventArgs" />.
    /// </summary>
    /// <param name="connectionId">The connection id.</param>
    /// <param name="valueUpdates">The value updates.</param>
    /// <param name="mode">The value data service notify mode.</param>
    /// <param name="eventTimestamp">The timestamp when the events were fired.</param>
    public ValueChangedEventArgs(string connectionId, IReadOnlyList<IValue> valueUpdates, IValueDataService.NotifyMode mode,
        DateTime eventTimestamp)
    {
        // The update list is stored as given and not copied, so callers must not change it
        // afterwards.
        ConnectionId = connectionId;
        ValueUpdates = valueUpdates;
        NotifyMode = mode;
        EventTimestamp = eventTimestamp;
    }

    /// <summary>
    ///     Gets the timestamp when the events were fired.
    /// </summary>
    public DateTime EventTimestamp { get; }

    /// <summary>
    ///     Gets the connection id.
    /// </summary>
    public string ConnectionId { get; }

    /// <summary>
    ///     Gets the value updates to inform about.
    /// </summary>
    public IReadOnlyList<IValue> ValueUpdates { get; }

    /// <summary>
    ///     Gets the value data service notification mode.
    /// </summary>
    public IValueDataService.NotifyMode NotifyMode { get; }
}
