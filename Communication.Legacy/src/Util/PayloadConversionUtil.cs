/*
 * Extension methods that convert between the protocol's HeatingTimePhase and the common
 * TimeFrameLegacy, copying start minutes, end minutes and the enabled flag unchanged in both
 * directions.
 */
using Communication.Common.Api.Requests;
using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.Util
{
    internal static class PayloadConversionUtil
    {
        public static TimeFrameLegacy ToCommonType(this HeatingTimePhase legacyType)
        {
            var isEnabled = legacyType.IsEnabled;
            return new TimeFrameLegacy(legacyType.StartTotalMinutes, legacyType.EndTotalMinutes, isEnabled);
        }

        /// <summary>
        /// Builds a new HeatingTimePhase and leaves the source object unmodified.
        /// </summary>
        public static HeatingTimePhase ToLegacyType(this TimeFrameLegacy commonType)
        {
            return new HeatingTimePhase
                   {
                       IsEnabled = commonType.IsEnabled,
                       StartTotalMinutes = commonType.StartTotalMinutes,
                       EndTotalMinutes = commonType.EndTotalMinutes
                   };
        }
    }
}
