/*
 * The kinds of component a controller reports. They have fixed numbers 0 to 44, aliases for the
 * names the clients use, and Undefined at Int32.MaxValue for ids that match no known type.
 */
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

        // Component types only the legacy or REST controllers report
        NetworkPump = 32,
        BoilerController = 33,
        PowerMeter = 34,
        FlueGasController = 35,
        FlueGasController3200 = 36,
        SwitchingValve = 37,
        SwitchingValve3200 = 38,
        FuelSupply = 39,
        EnergyBufferController = 40,
        FeedTank = 41,
        DynamicMenu = 42,
        ListMenu = 43,
        ListMenuWithClock = 44,

        // Names the clients use for the types above
        System = SystemInfo,
        PlusMinusControl = Boiler,
        /// <summary>
        /// An alias shares its target's number; for example, Dhw, DHW, DomesticHotWater and
        /// BoilerCircuit are all 3. Enum.Parse accepts any of these names, but ToString on such a
        /// value may give any of them.
        /// </summary>
        DomesticHotWater = HotWaterTank,
        Dhw = HotWaterTank,
        DHW = HotWaterTank,
        BoilerCircuit = HotWaterTank,
        BufferTank = Buffer,
        BufferTankDual = BufferDual,
        DifferenceControl = DifferentialRegulator,
        Ees = ExternalEnergySource,
        Ess = ExternalEnergySource,
        Run = SystemInfo,
        /// <summary>
        /// Unknown refers to Undefined, which is declared below it; C# allows this, so both are
        /// Int32.MaxValue.
        /// </summary>
        Unknown = Undefined,
        
        Undefined = Int32.MaxValue // Used for internal mapping unknown ids / unknown hw component types
    }
}
