/*
 * Gathers server address, optional credentials and session timeout bounds; AddressSettings starts
 * as null and must be assigned before use.
 */
using System.Net;

namespace Plugin.OPC.Server.Configuration
{
    public class OpcServerSettings
    {
        public OpcServerAddressSettings AddressSettings { get; set; } = null!;

        public NetworkCredential? Credentials { get; set; }

        /// <summary>
        /// The defaults are 10000 ms (10 s) for the minimum and 60000 ms (60 s) for the maximum.
        /// </summary>
        public int SessionTimeoutMinMs { get; set; } = 10000;

        public int SessionTimeoutMaxMs { get; set; } = 60000;
    }
}
