namespace Communication.Common.Client
{
    public enum EventReason
    {
        /// <summary>
        /// Triggered whenever the configuration codes changed
        /// </summary>
        ConfigurationCodesChanged = 0,

        /// <summary>
        /// Triggered whenever the software version changed
        /// </summary>
        SoftwareVersionChanged = 1,

        /// <summary>
        /// Has no summary, unlike the other reasons; it sits between the software change and the
        /// abort case.
        /// </summary>
        ComponentsChanging = 2,

        /// <summary>
        /// Triggered whenever the boiler/plant could not reach READY state within a certain time
        /// (before initiating a component update)
        /// </summary>
        ComponentsChangingAborted = 3,

        /// <summary>
        /// Triggered whenever the boiler/plant changed components
        /// </summary>
        ComponentsChanged = 4,

        // Names the REST client uses for the reasons above
        ConfigurationReloading = ComponentsChanging,
        ConfigurationReloadingFailed = ComponentsChangingAborted,
        ConfigurationReloaded = ComponentsChanged
    }
}
