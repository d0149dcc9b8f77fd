namespace Communication.REST.ModelApi.Data.v1_2_3
{
    /// <summary>
    /// Wire codes of a value's "OperationMode", as the value builders read them back.
    /// </summary>
    internal enum OperationMode
    {
        Auto = 0,

        Manual = 1
    }

    /// <summary>
    /// Wire codes of a value's "ManualDirection", as BuildDirectionalManualNumberValue reads them
    /// back.
    /// </summary>
    internal enum ValueDirectionState
    {
        Open = 0,

        Close = 1,

        Stop = 2,

        UnknownOrNotSupported = 3
    }
}
