/*
 * Tracks which OPC UA sessions have passed authentication, so the plugin can count real clients
 * separately from every session the server holds. The plugin adds a session after it activates and
 * authenticates, and removes it when it closes. TotalSessionsCount comes from the server's
 * diagnostics and also includes sessions that are not yet authenticated.
 */
#region Usings

using System;
using System.Collections.Generic;
using Opc.UaFx;
using Opc.UaFx.Server;

#endregion

namespace Plugin.OPC.Server.Session
{
    internal class SessionHelper
    {
        #region Fields

        /// <summary>
        /// Keyed by the session ID as a string, so adding the same session twice stores it once.
        /// </summary>
        private readonly Dictionary<string, OpcSession> _sessions;

        private readonly OpcServer _server;

        #endregion


        #region Constructors

        public SessionHelper(OpcServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _sessions = new Dictionary<string, OpcSession>();
        }

        #endregion


        #region Properties

        public long TotalSessionsCount => _server.Diagnostics.CurrentSessionCount;


        public long SessionsCount => _sessions.Count;

        #endregion


        #region Methods

        public bool TrySessionAuthenticate(OpcSession session, out string? user)
        {
            if (session == null)
            {
                user = null;
                return false;
            }

            // The display name is returned for logging even when authentication later fails.
            user = session.UsedIdentity?.DisplayName;

            // Is the server marked as stopping or stopped?
            OpcServerState state = _server.State;
            // Sessions that activate while the server is stopping or stopped are rejected, so they
            // are never counted.
            if (state is OpcServerState.Stopping or OpcServerState.Stopped)
            {
                user = null;
                return false;
            }

            // The server's security settings decide the result. A null result from Authenticate
            // means the supplied token was rejected.
            return _server.Security.Authenticate(session.SuppliedIdentity?.Token) != null;
        }

        public void AddSession(OpcSession session)
        {
            if (session == null)
                return;

            string sessId = session.Id.ValueAsString;
            _sessions[sessId] = session;
        }

        public bool TryRemoveSession(OpcSession session)
        {
            if (session == null)
                return false;

            string sessId = session.Id.ValueAsString;
            // Returns false for a session that was never added, which tells the caller not to
            // change its count.
            return _sessions.Remove(sessId);
        }

        #endregion
    }
}
