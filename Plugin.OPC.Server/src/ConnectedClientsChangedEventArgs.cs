#region Usings

using System;

#endregion

namespace Plugin.OPC.Server
{
    /// <summary>
    /// The count is the number of authenticated sessions, not all transport sessions.
    /// </summary>
    public class ConnectedClientsChangedEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// Default constructor. Initializes the event arguments with the currnet
        /// amount of connected clients.
        /// </summary>
        /// <param name="connectedClients">Number of currently connected clients.</param>
        /// <param name="eventTrigger">What caused the event?</param>
        public ConnectedClientsChangedEventArgs(long connectedClients, Trigger eventTrigger)
        {
            ConnectedClients = connectedClients;
            EventTrigger = eventTrigger;
        }

        #endregion


        #region Properties

        public long ConnectedClients { get; }

        public Trigger EventTrigger { get; }

        #endregion


        #region Nested type: Trigger

        /// <summary>
        /// Says whether the count changed because a session activated or closed. A server stop is
        /// reported as Disconnect.
        /// </summary>
        public enum Trigger
        {
            Connect,
            Disconnect
        }

        #endregion
    }
}
