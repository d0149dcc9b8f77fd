// Stand-in for Opc.UaFx.Server's OpcServer: states, user-name security and event reporting in memory.
// It opens no endpoint, so no client connects and no session is ever made.
using System.Collections.Generic;
using System.Linq;

namespace Opc.UaFx.Server
{
    public class OpcServer : IDisposable
    {
        private readonly OpcNodeManager[] _nodeManagers;
        private readonly List<OpcReportedEvent> _reportedEvents = new List<OpcReportedEvent>();

        public OpcServer(string baseAddress, params OpcNodeManager[] nodeManagers)
        {
            _nodeManagers = nodeManagers;
            SystemContext = new OpcContext(_reportedEvents);
        }

        public event EventHandler<OpcServerStateChangedEventArgs>? StateChanged;

        /// <summary>
        /// None of the six session events is ever raised in this stub, unlike the real server,
        /// which raises them as clients create, activate and close sessions.
        /// </summary>
        public event EventHandler<OpcSessionEventArgs>? SessionCreating;

        public event EventHandler<OpcSessionEventArgs>? SessionCreated;

        public event EventHandler<OpcSessionEventArgs>? SessionActivating;

        public event EventHandler<OpcSessionEventArgs>? SessionActivated;

        public event EventHandler<OpcSessionEventArgs>? SessionClosing;

        public event EventHandler<OpcSessionEventArgs>? SessionClosed;

        public OpcServerState State { get; private set; } = OpcServerState.Created;

        public OpcContext SystemContext { get; }

        public OpcApplicationConfiguration Configuration { get; } = new OpcApplicationConfiguration();

        public OpcServerSecurity Security { get; } = new OpcServerSecurity();

        public OpcServerDiagnostics Diagnostics { get; } = new OpcServerDiagnostics();

        /// <summary>
        /// Stand-in only: the events reported through this server, oldest first.
        /// </summary>
        public IReadOnlyList<OpcReportedEvent> ReportedEvents
        {
            get
            {
                lock (_reportedEvents)
                {
                    return _reportedEvents.ToArray();
                }
            }
        }

        public void Start()
        {
            if (State == OpcServerState.Started)
            {
                return;
            }

            SetState(OpcServerState.Starting);
            foreach (OpcNodeManager nodeManager in _nodeManagers)
            {
                nodeManager.Initialize();
            }

            SetState(OpcServerState.Started);
        }

        public void Stop()
        {
            if (State != OpcServerState.Started)
            {
                return;
            }

            SetState(OpcServerState.Stopping);
            SetState(OpcServerState.Stopped);
        }

        public void ReportEvent(OpcEventNode eventNode)
        {
            eventNode.ReportEvent(SystemContext);
        }

        public void Dispose()
        {
            Stop();
        }

        private void SetState(OpcServerState newState)
        {
            OpcServerState oldState = State;
            State = newState;
            StateChanged?.Invoke(this, new OpcServerStateChangedEventArgs(oldState, newState));
        }
    }

    public enum OpcServerState
    {
        Created,
        Starting,
        Started,
        Stopping,
        Stopped,
    }

    public sealed class OpcServerStateChangedEventArgs : EventArgs
    {
        public OpcServerStateChangedEventArgs(OpcServerState oldState, OpcServerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public OpcServerState OldState { get; }

        public OpcServerState NewState { get; }
    }

    public sealed class OpcApplicationConfiguration
    {
        public OpcServerConfiguration ServerConfiguration { get; } = new OpcServerConfiguration();
    }

    /// <summary>
    /// Session timeout bounds in milliseconds.
    /// </summary>
    public sealed class OpcServerConfiguration
    {
        public int MinSessionTimeout { get; set; } = 10000;

        public int MaxSessionTimeout { get; set; } = 3600000;
    }

    public sealed class OpcServerDiagnostics
    {
        /// <summary>
        /// Always 0 in this stub, unlike the real server, where it counts the sessions currently
        /// open.
        /// </summary>
        public int CurrentSessionCount => 0;
    }

    /// <summary>
    /// Who may open a session: anonymous users and/or the user names on the user-name list.
    /// </summary>
    public sealed class OpcServerSecurity
    {
        public OpcAnonymousAcl AnonymousAcl { get; } = new OpcAnonymousAcl();

        public OpcUserNameAcl UserNameAcl { get; } = new OpcUserNameAcl();

        /// <summary>
        /// Returns the identity the token is let in as, or null if no enabled list admits it
        /// (a null token is anonymous).
        /// </summary>
        public OpcUserIdentity? Authenticate(OpcUserIdentityToken? token)
        {
            if (token == null)
            {
                return AnonymousAcl.IsEnabled ? new OpcUserIdentity("Anonymous", null) : null;
            }

            return UserNameAcl.IsEnabled && UserNameAcl.Contains(token.UserName, token.Password)
                ? new OpcUserIdentity(token.UserName, token)
                : null;
        }
    }

    public sealed class OpcAnonymousAcl
    {
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class OpcUserNameAcl
    {
        private readonly List<(string UserName, string Password)> _entries = new List<(string, string)>();

        public bool IsEnabled { get; set; }

        public void AddEntry(string userName, string password)
        {
            lock (_entries)
            {
                _entries.Add((userName, password));
            }
        }

        internal bool Contains(string userName, string password)
        {
            lock (_entries)
            {
                return _entries.Any(x => x.UserName == userName && x.Password == password);
            }
        }
    }

    public sealed class OpcUserIdentityToken
    {
        public OpcUserIdentityToken(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }

    public sealed class OpcUserIdentity
    {
        public OpcUserIdentity(string? displayName, OpcUserIdentityToken? token)
        {
            DisplayName = displayName;
            Token = token;
        }

        public string? DisplayName { get; }

        public OpcUserIdentityToken? Token { get; }
    }

    /// <summary>
    /// A client session; the stand-in opens no endpoint, so none is ever made.
    /// </summary>
    public sealed class OpcSession
    {
        internal OpcSession()
        {
        }

        public OpcNodeId Id { get; } = new OpcNodeId(Guid.NewGuid().ToString());

        public OpcUserIdentity? UsedIdentity { get; internal set; }

        public OpcUserIdentity? SuppliedIdentity { get; internal set; }
    }

    public sealed class OpcSessionEventArgs : EventArgs
    {
        internal OpcSessionEventArgs(OpcSession session)
        {
            Session = session;
        }

        public OpcSession Session { get; }
    }
}
