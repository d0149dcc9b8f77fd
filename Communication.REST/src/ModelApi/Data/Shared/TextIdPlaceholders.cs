namespace Communication.REST.ModelApi.Data.Shared
{

    /// <summary>
    /// We need to replace some Placeholder with the componentIndex.
    /// There are some TextIds which don't reference the Placeholders in a common format.
    /// </summary>
    internal static class TextIdPlaceholders
    {

        /// <summary>
        /// Some texts hardcode the component index with curly brackets.
        /// We need to replace this a common componentIndex placeholders.
        /// </summary>
        public const string PLACEHOLDER_COMPONENT_INDEX_LEGACY = "{}";

        /// <summary>
        /// Some texts wrongly use "{componentIndex}" instead of "{component}".
        /// We need to replace this a common componentIndex placeholders.
        /// </summary>
        public const string PLACEHOLDER_COMPONENT_INDEX = "{componentIndex}";

    }

}
