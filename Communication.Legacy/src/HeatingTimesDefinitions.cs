/*
 * Maps an LTC3200 menu entry to the first index of its seven heating-time windows in one flat
 * table. Hot water tanks, heating circuits, buffers, boilers and circuit pumps occupy consecutive
 * blocks of that table. A next level that matches none of them yields -1, which IsHeatingTimeEntry
 * treats as no match.
 */
#nullable enable

namespace Communication.Legacy
{
	internal static class HeatingTimesDefinitions
	{
		internal const short NUM_OF_WINDOWS = 7;

		internal static class Ltc3200
		{
			internal const byte IMAGE_ID_HEATING_TIME = 0x1F;

			public static short GetHeatingTimesStartId( in short currentLevel, in short nextLevel )
			{
				int startId = -1;

				// The blocks start at 0, 56, 182, 210 and 217. For example, a hot water tank at
				// level 2110 gives (2110 - 2100) / 10 * 7 = 7.
				if( NextLevelDefinitions.HOT_WATER_TANKS == nextLevel )
				{
					startId = ( currentLevel - 2100 ) / 10 * NUM_OF_WINDOWS;
				}
				else if( NextLevelDefinitions.HEATING_CIRCUITS == nextLevel )
				{
					startId = ( currentLevel - 3100 ) / 10 * NUM_OF_WINDOWS + 2 * NUM_OF_WINDOWS * 4;
				}
				else if( NextLevelDefinitions.BUFFERS == nextLevel )
				{
					startId = ( currentLevel - 4100 ) / 10 * NUM_OF_WINDOWS + 2 * NUM_OF_WINDOWS * 4 + 2 * NUM_OF_WINDOWS * 9;
				}
				else if( NextLevelDefinitions.BOILERS == nextLevel )
				{
					// Unlike the three cases above, the level difference here is not divided by
					// 10, so each step of one level moves the start by a full block of 7.
					startId = ( currentLevel - 100 ) * NUM_OF_WINDOWS + ( 2 * NUM_OF_WINDOWS * 4 + 2 * NUM_OF_WINDOWS * 9 + NUM_OF_WINDOWS * 4 );
				}
				else if( NextLevelDefinitions.CIRCUIT_PUMPS == nextLevel )
				{
					startId = ( currentLevel - 570 ) * NUM_OF_WINDOWS + ( 2 * NUM_OF_WINDOWS * 4 + 2 * NUM_OF_WINDOWS * 9 + NUM_OF_WINDOWS * 4 + NUM_OF_WINDOWS );
				}

				return (short)startId;
			}

			public static bool IsHeatingTimeEntry( ProtocolImpl.MenuListEntryReply menuEntry )
			{
				return ( menuEntry.ImageId == IMAGE_ID_HEATING_TIME && GetHeatingTimesStartId( menuEntry.CurrentLevel, menuEntry.NextLevel ) != -1 );
			}

			private static class NextLevelDefinitions
			{
				internal const short HOT_WATER_TANKS = 230;
				internal const short HEATING_CIRCUITS = 350;
				internal const short BUFFERS = 430;
				internal const short BOILERS = 103;
				internal const short CIRCUIT_PUMPS = 573;
			}
		}

	}
}
