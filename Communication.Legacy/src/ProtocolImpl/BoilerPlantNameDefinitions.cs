namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Name and types of supported control types by the LMU or I920 and the specific P4 Boiler plant and logic control variation
/// </summary>
internal static class BoilerPlantNameDefinitions
{
    /// <summary>
    /// Stands for no known id.
    /// </summary>
    public const int UNKNOWN = -1;

    /// <summary>
    /// Indexation based SPS 4000 PP65 Readout
    /// </summary>
    public const int RAW_PARAM_ID_SPS_4000_C70_INDEX_BASED = 36;

    /// <summary>
    /// Actual ID based Timer Readout 
    /// </summary>
    public const int RAW_PARAM_ID_SPS_4000_C70_ACTUAL_ID_BASED = 9004;

    /// <summary>
    /// Indexation based SPS 4000 PP1203 Readout
    /// </summary>
    public const int RAW_PARAM_ID_SPS_4000_PP65_INDEX_BASED = 1203;
}
