using Communication.Common.Client;

namespace Communication.Common.Values.Service;

/// <summary>
/// Receives the values and connection status changes of an <see cref="IValueDataService" />.
/// </summary>
public interface IValueObserver
{
    void OnValuesReceived(object sender, ValueChangedEventArgs args);

    void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args);
}
