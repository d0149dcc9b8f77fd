/*
 * Holds the port and optional URL suffix for the server endpoint.
 */
namespace Plugin.OPC.Server.Configuration
{
    public class OpcServerAddressSettings
    {
        public int ServerPort { get; set; }

        public string? UrlSuffix { get; set; }
    }
}
