#nullable enable

namespace Communication.Legacy
{
	public static class StringListDefinitions
	{
		/// <summary>
		/// Boiler list.
		/// </summary>
		public const int BOILER_LIST = 0x0000;

		/// <summary>
		/// Special P4 boiler list.
		/// </summary>
		public const int P4_BOILER_LIST = 0x0001;

		/// <summary>
		/// Boiler options list.
		/// </summary>
		public const int BOILER_OPTIONS_LIST = 0x0002;

		/// <summary>
		/// Material list.
		/// </summary>
		public const int MATERIALS_LIST = 0x0003;

		/// <summary>
		/// Ignition modes list.
		/// </summary>
		public const int IGNITION_MODES_LIST = 0x0004;

		/// <summary>
		/// Second boiler output.
		/// </summary>
		public const int SECONDARY_BOILER_SPL = 0x0005;

		/// <summary>
		/// control unit list (Heizkurve, Temperatur, Raumfühler).
		/// </summary>
		public const int CONTROL_UNIT_LIST = 0x0006;

		/// <summary>
		/// operation mode list (Hand AUS, Normalbetrieb, etc.).
		/// </summary>
		public const int OPERATION_MODE_LIST = 0x0007;

		/// <summary>
		/// Weekday list.
		/// </summary>
		public const int WEEKDAY_LIST = 0x0008;

		/// <summary>
		/// Party mode list.
		/// </summary>
		public const int PARTY_SWITCHES_LIST = 0x000D;

		/// <summary>
		/// Heating circuit list for entries in menu structure.
		/// </summary>
		public const int HEATING_CIRCUIT_LIST = 0x000E;

		/// <summary>
		/// Hot water tank list for entries in menu structure.
		/// </summary>
		public const int HOT_WATER_TANK_LIST = 0x000F;

		/// <summary>
		/// Buffer list.
		/// </summary>
		public const int BUFFER_LIST = 0x0010;

		/// <summary>
        /// Solar list.
        /// </summary>
        public const int SOLAR_LIST = 0x0011;
        
		/// <summary>
		/// List of values for PWM pump configuration.
		/// </summary>
		public const int PWM_PUMP_CONFIG_LIST = 0x0012;

		/// <summary>
		/// List id of string array containing values for readonly string values
		/// </summary>
		public const int STRING_READONLY_VALUE_LIST = 0x0013;

		/// <summary>
		/// Demo constroller list
		/// </summary>
		public const int DEMO_CONTROLLER_LIST = 0x0014;
		
		/// <summary>
		/// Chimney sweeper list.
		/// </summary>
		public const int CHIMNEY_SWEEPER_LIST = 0x0015;


		/// <summary>
		/// Ids 0x16 and above are state lists. Each one is an index plus this offset, so 0x08
		/// becomes 0x1E and 0x09 becomes 0x1F.
		/// </summary>
		private const int OFFSET_STRL_LIST = 0x16;

		/// <summary>
		/// Heating circuit state, with names of heating circuit
		/// </summary>
		public const int HEATING_CIRCUIT_STATE_LIST = ( 0x0008 + OFFSET_STRL_LIST );

		/// <summary>
		/// Hot water tank state, with hot water tank names
		/// </summary>
		public const int HOT_WATER_TANK_STATE_LIST = ( 0x0009 + OFFSET_STRL_LIST );
	}
}
