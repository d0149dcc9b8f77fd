using System.Security;

namespace Common.Settings;

/// <summary>
/// The built-in OPC UA server: on or off, its port and its login.
/// </summary>
public interface IOpcUaSettings
{
    bool IsOpcUaServerEnabled { get; set; }

    int OpcUaServerPort { get; set; }

    string OpcUaServerUsername { get; set; }

    SecureString OpcUaServerPassword { get; set; }
}
