namespace Communication.REST.WebSocket
{
    /// <summary>
    /// State of the push WebSocket as reported to the <see cref="IWebSocketStatusListener"/>.
    /// </summary>
    internal enum WebSocketState
    {
        Connecting,
        Connected,
        Disconnected,
        Faulted
    }

    /// <summary>
    /// One text message received on the WebSocket (a ModelApi envelope).
    /// </summary>
    internal readonly struct WebSocketMessage
    {
        public WebSocketMessage(string jsonString)
        {
            JsonString = jsonString;
        }

        public string JsonString { get; }
    }

    /// <summary>
    /// Where the controller serves its WebSocket, as announced by the login.
    /// </summary>
    internal sealed class WebSocketEndpointInfo
    {
        public WebSocketEndpointInfo(int port, bool isSecureWebSocket)
        {
            Port = port;
            IsSecureWebSocket = isSecureWebSocket;
        }

        public int Port { get; }

        public bool IsSecureWebSocket { get; }
    }

    /// <summary>
    /// Receives the messages of the WebSocket (on its receive task).
    /// </summary>
    internal interface IWebSocketReceiveCallback
    {
        void OnMessageReceived(in WebSocketMessage message);
    }

    /// <summary>
    /// Told when the WebSocket connects, and when it is lost without being asked to close.
    /// </summary>
    internal interface IWebSocketStatusListener
    {
        void OnWebSocketStateChanged(WebSocketState state);
    }
}
