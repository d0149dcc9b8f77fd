using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.Util
{
    /// <summary>
    /// Utility class for handling IDs from LTC 3200/LTC 3400 controllers.
    /// </summary>
    public static class LegacyIdUtil
    {
        /// <summary>
        /// Calculates an user friendly explanation for the provided <paramref name="valueId"/>.
        /// </summary>
        /// <param name="valueId">
        /// The value ID.
        /// </param>
        /// <param name="explanation">
        /// The according explanation for <paramref name="valueId"/>.
        /// </param>
        /// <returns>
        /// <c>True</c> if was possible to calculate a value, <c>false</c> otherwise.
        /// Will also return <c>false</c> if the provided ID is <c>null</c>, empty or not a valid number.
        /// </returns>
        public static bool TryExplainLegacyValueId(string valueId, out string explanation)
        {
            try
            {
                ushort rawId;
                MenuEntryDisplayType type;
                // The ID must be a plain unsigned decimal number; anything else returns false
                // before it is decoded.
                if (!uint.TryParse(valueId, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    explanation = string.Empty;
                    return false;
                }

                // Splits the unique ID into the raw controller ID and the display type.
                rawId = UniqueIdUtil.FromUniqueId(valueId, out type);
                var displayType = (byte)type;
                // Shows both parts in hex and decimal, e.g. raw ID 1 gives 0x0001 in the text.
                explanation = $"Value ID {valueId} = 0x{rawId:X4}.0x{displayType:X4} (original ID: {rawId}, type: {displayType})";
                return true;
            }
            catch
            {
                // Ignore ...
                // => This method is just an explanation "aid" and has to fail silently.
                explanation = string.Empty;
                return false;
            }
        }
    }
}
