/*
 * Defines an OPC data type for one schedule frame, split into start and end hours and minutes,
 * buildable from minute totals.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    [OpcDataType("ns=2;s=TimeScheduleFrame")]
    [OpcDataTypeEncoding("ns=2;s=TimeScheduleFrame.Binary", Type = OpcEncodingType.Binary)]
    public class TimeScheduleFrame
    {
        public int StartHour { get; set; }

        public int StartMinute { get; set; }

        public int EndHour { get; set; }

        public int EndMinute { get; set; }

        public TimeScheduleFrame()
        {
        }

        /// <summary>
        /// Each total is split by 60: 480 and 1050 give 8:00 to 17:30. End is not checked against
        /// start.
        /// </summary>
        public TimeScheduleFrame(int startTotalMinutes, int endTotalMinutes)
        {
            StartHour = startTotalMinutes / 60;
            StartMinute = startTotalMinutes % 60;
            EndHour = endTotalMinutes / 60;
            EndMinute = endTotalMinutes % 60;
        }
    }
}
