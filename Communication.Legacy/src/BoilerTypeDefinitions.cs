/*
 * Integer configuration codes for two controller families, kept in nested static classes so
 * callers write Ltc3200.X or Sps4000.X. Many LTC3200 codes are small multiples of 0x10000,
 * 0x800000, 0x1000000, 0x2000000 or 0x4000000, which places them at separate bit positions within
 * one int.
 */
#nullable enable


namespace Communication.Legacy
{
	internal static class BoilerTypeDefinitions
	{
        /// <summary>
        /// Boiler config for LTC3200.
        /// </summary>
        internal static class Ltc3200
		{
			/// <summary>
			/// These evaluate to 0x30000, 0xC0000 and 0x300000: three adjacent two-bit fields
			/// starting at bit 16 that do not overlap each other.
			/// </summary>
			internal const int BOILER_CONFIG_TMC = ( 3 * 0x10000 );
			internal const int BOILER_CONFIG_TX = ( 12 * 0x10000 );
			internal const int BOILER_CONFIG_T4 = ( 48 * 0x10000 );

			internal const int BOILER_CONFIG_F2 = 128; //Reinigungspumpe
			internal const int BOILER_CONFIG_FHG = 62;

			internal const int BOILER_CONFIG_S3 = 1;                // Zusatz 1 rot oder gewerblich grau
			/// <summary>
			/// 256 * 0x10000 is 0x1000000, so this code is 0x1000001, which is the S3 value 1 plus
			/// bit 24.
			/// </summary>
			internal const int BOILER_CONFIG_S4 = ( 256 * 0x10000 + 1 ); //rot-blau
			internal const int BOILER_CONFIG_S3_OPTION_2 = ( 1 * 0x2000000 ); //no extra display text, but else equal to S3

			internal const int BOILER_CONFIG_P2 = 13056;
			internal const int BOILER_CONFIG_P4 = 19456; //19456 = 0x4C00

            internal const int BOILER_CONFIG_S1 = 64;
            
            internal const int BOILER_CONFIG_SP_DUAL = ( 4 * 0x4000000 );
            internal const int BOILER_CONFIG_SP_DUAL_COMPACT = ( 8 * 0x4000000 );
            
            internal const int BOILER_CONFIG_P1 = 32768;
            internal const int BOILER_CONFIG_TI = ( 1 * 0x800000 );
            internal const int BOILER_CONFIG_T4_NXG = ( 11 * 0x1000000 );
		}

		/// <summary>
		/// Boiler config for SPS4000.
		/// </summary>
		internal static class Sps4000
		{
			internal const int BOILER_CONFIG_LM750_1000 = 7;
			internal const int BOILER_CONFIG_TM150_250 = 48;
			internal const int BOILER_CONFIG_TM320_500 = 432;
		}
	}
}
