namespace Communication.REST.Utils
{
    /// <summary>
    /// Training-center backend a target is routed through; None for a device reached directly.
    /// </summary>
    public enum TrainingCenterType
    {
        None = 0,
        Production,
        Staging,

        /// <summary>Same as <see cref="None"/> (the endpoint code uses this name).</summary>
        Disabled = None
    }
}
