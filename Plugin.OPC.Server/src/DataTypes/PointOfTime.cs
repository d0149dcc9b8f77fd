/*
 * Defines an OPC data type for a time of day in whole hours and minutes, and can build one from a
 * count of minutes.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    [OpcDataType("ns=2;s=PointOfTime")]
    [OpcDataTypeEncoding("ns=2;s=PointOfTime.Binary", Type = OpcEncodingType.Binary)]
    public class PointOfTime
    {
        public int Hours { get; set; }

        public int Minutes { get; set; }

        public PointOfTime()
        {
        }

        public PointOfTime(int hours, int minutes)
        {
            Hours = hours;
            Minutes = minutes;
        }

        /// <summary>
        /// Integer division and remainder split the total: 135 gives 2:15. Values of 1440 or more
        /// give 24 hours or more (1500 gives 25:00). Negative input gives negative parts (-75 gives
        /// -1 and -15).
        /// </summary>
        public static PointOfTime FromTotalMinutes(int totalMinutes)
        {
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;

            return new PointOfTime(hours, minutes);
        }
    }
}
