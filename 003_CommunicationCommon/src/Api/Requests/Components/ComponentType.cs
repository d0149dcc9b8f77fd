namespace Communication.Common.Api.Requests.Components
{
    public enum ComponentType
    {
        None = 0,
        SystemInfo = 1,
        HeatingCircuit = 2,
        HotWaterTank = 3,
        Solar = 4,
        SolarCircuit = 5,
        Buffer = 6,
        BufferDual = 7,
        Boiler = 8,
        SecondaryBoiler = 9,
        Ignition = 10,
        DifferentialRegulator = 11,
        CirculationPump = 12,
        ElectricHydraulicPump = 13,
        Cascade = 14,
        Discharge = 15,
        FeedSystem = 16,
        AnalogModule = 17,
        CoreModule = 18,
        DigitalModule = 19,
        HeatingCircuitModule = 20,
        HydraulicModule = 21,
        PelletModule = 22,
        ReturnFlowMixingValveModule = 23,
        RoomControlModule = 24,
        ThermostatController = 25,
        ExternalEnergySource = 26,
        AutonomousConsumer = 27,
        MaterialStorage = 28,
        Display = 29,
        RoomDisplay = 30,
        SystemSeparation = 31,
        
        /// <summary>
        /// Int32.MaxValue keeps it clear of any real type id.
        /// </summary>
        Undefined = Int32.MaxValue // Used for internal mapping unknown ids / unknown hw component types
    }
}
