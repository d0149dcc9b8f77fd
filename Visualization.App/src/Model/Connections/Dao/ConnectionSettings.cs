/*
 * Holds the parameters of one stored connection as a LiteDB document and builds a display string
 * for it. Each public constructor sets the connection type plus only the fields that kind of
 * connection uses: a serial port, an address or hostname with a port, or direct-Ethernet mode,
 * netmask and interface. The parameterless constructor leaves every field at its default. ToString
 * picks a format by ConnectionType, and the IP formats prefer Address over Hostname.
 */
using System.Net;

using LiteDB;

using Communication.DirectEthernet;

namespace Visualization.App.Model.Connections.Dao {
    internal class ConnectionSettings {
        /// <summary>
        /// The public constructors chain here through this(connectionType), so the type is set
        /// before they assign their own fields.
        /// </summary>
        private ConnectionSettings(ConnectionType connectionType) {
            this.ConnectionType = connectionType;
        }

        public ConnectionSettings() {
            
        }
        
        public ConnectionSettings(ConnectionType connectionType, string serialPort) : this(connectionType) {
            SerialPort = serialPort;
        }

        public ConnectionSettings(ConnectionType connectionType, IPAddress address, ushort port) : this(connectionType) {
            Address = address;
            Port = port;
        }

        public ConnectionSettings(ConnectionType connectionType, string hostname, ushort port) : this(connectionType) {
            Hostname = hostname;
            Port = port;
        }

        public ConnectionSettings(ConnectionType connectionType, IPAddress address, ushort port,
                                  DirectEthernetType directEthernetType,
                                  DirectEthernetNetmask directEthernetNetmask,
                                  DirectEthernetInterface directEthernetInterface) : this(connectionType) {
            this.DirectEthernetType = directEthernetType;
            Address = address;
            Port = port;
            DirectEthernetNetmask = directEthernetNetmask;
            DirectEthernetInterface = directEthernetInterface;
        }
        
        /// <summary>
        /// Maps to the document's _id key in LiteDB.
        /// </summary>
        [BsonId]
        public long Id { get; set; }

        [BsonField("ConnectionType")]
        public ConnectionType ConnectionType { get; set; }
        
        [BsonField("SerialPort")]
        public string SerialPort { get; set; }
        
        [BsonField("Address")]
        public IPAddress Address { get; set; }
        
        [BsonField("Hostname")]
        public string Hostname { get; set; }
        
        [BsonField("Port")]
        public ushort Port { get; set; }

        [BsonField("DirectEthernetType")]
        public DirectEthernetType DirectEthernetType { get; set; }

        [BsonField("DirectEthernetNetmask")]
        public DirectEthernetNetmask DirectEthernetNetmask { get; set; }

        [BsonField("DirectEthernetInterface")]
        public DirectEthernetInterface DirectEthernetInterface { get; set; }

        public override string ToString()
        {
            // Network IP and legacy-over-Ethernet share the address:port format. Legacy shows only
            // the serial port name. Any other value gives a fixed fallback text.
            return ConnectionType switch
            {
                ConnectionType.IpOverNetwork    => IpGuiString(),
                ConnectionType.IpDirect         => IpDirectGuiString(),
                ConnectionType.LegacyOverEthernet => IpGuiString(),
                ConnectionType.Legacy           => SerialPort,
                _                               => "Unknown connection type"
            };
        }

        private string IpGuiString() {
            return Address != null ? 
                $"{Address}:{Port}" :
                $"{Hostname}:{Port}";
        }

        private string IpDirectGuiString() {
            return DirectEthernetType switch {
                       DirectEthernetType.IpPortSettings => $"{IpGuiString()}/{(byte)DirectEthernetNetmask}",
                       DirectEthernetType.Dhcp           => $"{IpGuiString()} via DHCP",
                       _                                 => "Unknown connection type"
                   };
        }
    }
}
