namespace Communication.Common.Values.Descriptor;

/// <summary>
/// The module kind a module port/address configuration is for.
/// </summary>
public enum ModuleConfigurationType
{
    Unknown = 0,
    PumpModule,
    Pump = PumpModule,
    SensorModule,
    Sensor = SensorModule,
}
