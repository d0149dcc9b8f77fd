/*
 * Defines a day schedule as an OPC data type made of time frames, with an explicit count field
 * that sets the length of the frame array in the binary encoding.
 */
using System;
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    [OpcDataType("ns=2;s=DayTimeSchedule")]
    [OpcDataTypeEncoding("ns=2;s=DayTimeSchedule.Binary", Type = OpcEncodingType.Binary)]
    public class DayTimeSchedule
    {
        public int TimeFramesCount { get; set; }

        /// <summary>
        /// The attribute ties the encoded array length to TimeFramesCount, so the two must stay
        /// equal.
        /// </summary>
        [OpcDataTypeMemberLength(nameof(TimeFramesCount))]
        public TimeScheduleFrame[] TimeFrames { get; set; } = null!;

        public DayTimeSchedule()
        {
        }

        public DayTimeSchedule(TimeScheduleFrame[] timeFrames)
        {
            // A null argument becomes an empty array, giving a count of 0.
            timeFrames ??= Array.Empty<TimeScheduleFrame>();
            TimeFrames = timeFrames;
            TimeFramesCount = timeFrames.Length;
        }
    }
}
