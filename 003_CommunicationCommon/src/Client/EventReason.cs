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
        ConfigurationReloaded = ComponentsChanged,

        // Names the listeners in the OPC plug-in and the app use for a reload of the components
        Configuration = ComponentsChanged,
        Overall = ComponentsChanged,
        Components = ComponentsChanged,

        // Further reasons the listeners handle; no client raises them yet
        User = 5,
        Users = User,
        Unknown = 6,
        FirstTimeLogin = 7,
        Periodic = 8,
        EnforceReload = 9,
        Added = 10,
        Removed = 11,
        Changed = 12,
        SharedSettings = 13,
        TrendSchemaSettings = 14,
        SystemSchemaSettings = 15,

        // Names the app's views use: the same reasons under other names, and further reasons no client raises yet
        UserChanged = User,
        Firmware = SoftwareVersionChanged,
        Reload = ComponentsChanged,
        Insert = Added,
        Update = Changed,
        Delete = Removed,
        Import = 16,
        Connected = 17,
        InformationChanged = 18,
        AccessLevel = 19,
        Language = 20,
        ApplicationChanged = 21,
        CounterVisibilityRangesChanged = 22,
        SourceVisibilityRangesChanged = 23,
        UserGroupCounterRightsChanged = 24,
        ValueAdded = 25,
        ValueUpdated = 26,
        SerializableAdded = 27,
        SerializableUpdated = 28,
        SerializableRemoved = 29,
        USER_READY_SUCCESS = 30,
        EXPERT_CHANGE_PASSED = 31,
        EXPERT_CHANGE_REJECTED = 32,
        OTHER_PASSED_CHANGES = 33,
        OTHER_REJECTED_CHANGES = 34
    }
}
