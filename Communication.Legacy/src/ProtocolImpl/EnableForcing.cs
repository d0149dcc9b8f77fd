/*
 * Requests forcing on or off; the reply reports the resulting forcing state.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct SetForcingCall
{
    public bool Enabled;
}

internal struct SetForcingReply
{
    public bool IsEnabled;
}
