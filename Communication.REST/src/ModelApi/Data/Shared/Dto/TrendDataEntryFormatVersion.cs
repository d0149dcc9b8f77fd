namespace Communication.REST.ModelApi.Data.Shared.Dto
{

    /// <summary>
    /// Represents the format version of the trend data entry provided by the modelApi (generate trend logs endpoint).
    /// </summary>
    public enum TrendDataEntryFormatVersion
    {

        /// <summary>
        /// Undefined is 0, so an entry whose format was never set does not read as V1_0.
        /// </summary>
        Undefined = 0,
        V1_0 = 1,
        V2_0 = 2

    }

}
