/*
 * Builds the HTTPS REST base address and the WebSocket address for a connection target, which is
 * either an IP end point or a hostname with a port. When the type is TrainingCenterType.Disabled,
 * both addresses are assembled here with UriBuilder. Otherwise the host, plus the port for
 * WebSockets, is handed to TrainingCenterUtil to form container routes. Both public methods reject
 * null arguments before they resolve the host.
 */
using System;
using Communication.Common.Client;
using Communication.REST.Utils;
using Logging;

namespace Communication.REST.Client;

internal static class EndpointConfiguration
{
    private const string API_BASE_PATH = "/api/v1";

    public static string GetApiEndpoint(ConnectArguments arguments, TrainingCenterType trainingCenterType)
    {
        if (arguments == null)
            throw new ArgumentNullException(nameof(arguments));

        if (trainingCenterType == TrainingCenterType.Disabled)
        {
            string ipAddress = GetIpOrHostname(arguments, out int port);
            var address = new UriBuilder(Uri.UriSchemeHttps, ipAddress, port, API_BASE_PATH);

            string requestAddress = address.ToString();
            return requestAddress;
        }

        return TrainingCenterUtil.GetContainerRestApiRoute(GetIpOrHostname(arguments), trainingCenterType, apiBasePath: API_BASE_PATH);
    }

    public static string GetWebsocketEndpoint(ConnectArguments arguments, int port, bool doUseSecureWebSocket, TrainingCenterType trainingCenterType)
    {
        if (arguments == null)
            throw new ArgumentNullException(nameof(arguments));

        if (trainingCenterType == TrainingCenterType.Disabled)
        {
            string webSocketScheme = doUseSecureWebSocket ? "wss://" : "ws://";
            string ipAddress = GetIpOrHostname(arguments);
            // Unlike the REST address, this one takes its port from the caller, and the port in
            // the connect arguments is discarded.
            var address = new UriBuilder(webSocketScheme, ipAddress, port);

            string websocketAddress = address.Uri.ToString();
            return websocketAddress;
        }

        return TrainingCenterUtil.GetContainerWebsocketRoute(GetIpOrHostname(arguments), port, trainingCenterType);
    }

    private static string GetIpOrHostname(ConnectArguments arguments)
    {
        return GetIpOrHostname(arguments, out _);
    }

    private static string GetIpOrHostname(ConnectArguments arguments, out int port)
    {
        switch (arguments)
        {
            case IpEndPointConnectArguments ipEndPoint:
                port = ipEndPoint.IpEndPoint.Port;
                return ipEndPoint.IpEndPoint.Address.ToString();
            case HostnameEndPointConnectArguments hostname:
                port = hostname.Port;
                return hostname.Hostname;
            // Any other ConnectArguments subtype is logged as fatal and rejected, so a new subtype
            // needs its own case here.
            default:
                Logger.Default().Fatal($"[{nameof(EndpointConfiguration)}.{nameof(GetIpOrHostname)}] Connect arguments of type '{arguments?.GetType()}' are not supported!");
                throw new ArgumentOutOfRangeException(nameof(arguments));
        }
    }
}
