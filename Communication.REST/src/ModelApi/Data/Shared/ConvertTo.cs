namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Lenient conversions of template strings.
    /// </summary>
    internal static class ConvertTo
    {
        /// <summary>
        /// Reads "true"/"false" in any case and "1"/"0"; any other text gives null.
        /// </summary>
        public static bool? Boolean(string text)
        {
            var trimmed = text?.Trim();
            if (bool.TryParse(trimmed, out var result))
            {
                return result;
            }

            return trimmed switch
            {
                "1" => true,
                "0" => false,
                _ => null
            };
        }
    }
}
