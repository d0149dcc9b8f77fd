/*
 * Lists the controller models; Unknown is 0, the value of an unset field.
 */
namespace Visualization.App.Model.Common.Initializing;

enum ControllerTypeEnum {
    Unknown,
    Ltc3200,
    Sps4000,
    Ltc5000
}
