/*
 * Lists four connection types; IpOverNetwork is 0, the default.
 */
using ZENROVEX.MVVM;
using Communication.Common.Caching;
using Communication.Connection;

namespace Visualization.App.Model.Connections.Dao;

public enum ConnectionType {
    IpOverNetwork,
    IpDirect,
    LegacyOverEthernet,
    Legacy
}
