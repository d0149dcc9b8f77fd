/*
 * Request payload carrying the system time to write.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct SetSystemTimeCall
{
    public DateTime SystemTime;
}
