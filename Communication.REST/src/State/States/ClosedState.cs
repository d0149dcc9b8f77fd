/*
 * On entering the closed state, this code disconnects the web socket and, if the link is still
 * Connected, logs out through the REST API. It then reports the status as Disconnected and drops
 * the REST API implementation.
 */
using System.Threading.Tasks;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.REST.ModelApi;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;

namespace Communication.REST.State.States;

internal sealed class ClosedState : AbstractState
{
    public ClosedState(Context context) : base(context)
    {
    }

    public override State State => State.Closed;


    public override async Task OnEnterAsync()
    {
        await base.OnEnterAsync().ConfigureAwait(false);
        Context.WebSocket?.Disconnect("Closing connection to target.");
        // Logout is attempted only while the status is still Connected. The shutdown phase is
        // entered before the logout request is sent.
        if (Context.GetConnectionStatus().Item1 == ConnectionStatus.Connected)
        {
            IRestApi? restApi = Context.RestApiImpl;
            restApi?.EnterShutdownPhase();
            restApi?.ProcessRequest(new RestClientLogoutRequest());
        }
        Context.UpdateConnectionStatus(ConnectionStatus.Disconnected, 1.0);
        // Cleared last, after the logout has used it. Later readers of RestApiImpl see null.
        Context.RestApiImpl = null;
    }
}
