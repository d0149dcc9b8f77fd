namespace Communication.REST.ModelApi.Data.Shared
{

    using System;

    internal static class CommonDefinitions
    {

        /// <summary>
        /// We need to use a small tolerance here.
        /// If you try to send a min which is lower than the present min, it won't work.
        /// The back end computes a floating point number based on its min/max values if it found an update.
        /// This floating point number has more decimal places than the (probably) same value which was sent
        /// from the UI.
        /// It is probably caused due to some precision loss during the floating point conversions.
        /// The back end sends its values through ZeroMq. And we have floats on both sides.
        /// So it can't be a double/float conversion issue itself.
        /// The difference is small enough (for the values we are sending [10/25]) to have a tolerance of 0.000001f.
        /// </summary>
        internal const float FLOAT_TOLERANCE_MIN_MAX = 0.000001f;

        /// <summary>
        /// Unit ids are compared as plain ints against values sent by the back end, so these
        /// constants must match its numbering exactly.
        /// </summary>
        internal static class Units
        {
            internal const int UNIT_ID_UNKNOWN = 0;

            internal const int UNIT_ID_NO_UNIT = 5130572;

            /// <summary>
            /// Returns false for null, for the unknown id 0 and for the no-unit id; any other id,
            /// including negative ones, is kept.
            /// </summary>
            internal static bool ShouldIncludeUnit(int? unitId)
            {
                // these two unit ids are null object or no unit at all
                // the other unit ids should be included in the result
                return unitId.HasValue && unitId != UNIT_ID_UNKNOWN && unitId != UNIT_ID_NO_UNIT;
            }
        }

        internal static class Weekday
        {
            // day ints have to represent the same days as in the json structure
            // 0 = So
            // 1 = Mo
            // 2 = Di
            // 3 = Mi
            // 4 = Do
            // 5 = Fr
            // 6 = Sa
            private const int MONDAY_INT = 1;
            /// <summary>
            /// The numbering starts with Sunday at 0, so these values line up with System.DayOfWeek
            /// and with the Weekdays enums.
            /// </summary>
            private const int TUESDAY_INT = 2;
            private const int WEDNESDAY_INT = 3;
            private const int THURSDAY_INT = 4;
            private const int FRIDAY_INT = 5;
            private const int SATURDAY_INT = 6;
            private const int SUNDAY_INT = 0;

            /// <summary>
            /// Maps the json weekday numbers onto DayOfWeek, for example 1 gives Monday and 0 gives
            /// Sunday. Anything outside 0 to 6 throws ArgumentOutOfRangeException instead of being
            /// clamped.
            /// </summary>
            internal static DayOfWeek GetDayOfWeekFromInt(int weekdayInt)
            {
                switch (weekdayInt)
                {
                    case MONDAY_INT:
                        return DayOfWeek.Monday;
                    case TUESDAY_INT:
                        return DayOfWeek.Tuesday;
                    case WEDNESDAY_INT:
                        return DayOfWeek.Wednesday;
                    case THURSDAY_INT:
                        return DayOfWeek.Thursday;
                    case FRIDAY_INT:
                        return DayOfWeek.Friday;
                    case SATURDAY_INT:
                        return DayOfWeek.Saturday;
                    case SUNDAY_INT:
                        return DayOfWeek.Sunday;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(weekdayInt), "Invalid weekday value (int): " + weekdayInt.ToString());
                }
            }

        }

    }

}
