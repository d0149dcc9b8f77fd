namespace Communication.REST.ModelApi.Data.Shared.Dto
{

    /// <summary>
    /// Represents the timestamp format of the trend data entry provided by the modelApi (generate trend logs endpoint).
    /// </summary>
    public enum TrendDataEntryTimestampType
    {

        /// <summary>
        /// Iso8601 is 0, so it is the value used when no timestamp type has been set.
        /// </summary>
        Iso8601 = 0,
        UnixMs = 1

    }

}
