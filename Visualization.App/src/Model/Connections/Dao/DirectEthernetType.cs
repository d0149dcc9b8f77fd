/*
 * Lists the direct Ethernet modes; only Dhcp and IpPortSettings carry display Description
 * attributes.
 */
using System.ComponentModel;

namespace Visualization.App.Model.Connections.Dao;

public enum DirectEthernetType {
    [Description("DHCP")]
    Dhcp,
    [Description("IP")]
    IpPortSettings,
    ResetToDhcpClient
}
