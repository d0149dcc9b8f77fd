/*
 * Lists the connection modes; Unknown is 0 and so is the default value.
 */
namespace Visualization.App.Model.Common.Initializing;

enum ConnectionModeEnum {
    Unknown,
    Serial,
    SerialOverEthernet,
    Rest
}
