using System;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// The values are ordered by rank, with gaps at 4 and 8. None uses Int32.MaxValue so it sorts
    /// above every real level.
    /// </summary>
    public enum Permission
    {
        Everyone = 0,

        Customer = 1,

        CustomerPlus = 2,
        
        Expert = 3,
        
        Service = 5,
        
        ServicePlus = 6,

        Developer = 7,

        Nobody = 9,

        None = Int32.MaxValue,

        // Names the clients and the app use for the levels above
        All = Everyone,
        Guest = Everyone,
        User = Customer,
        CustomerLogin = Customer,
        MaintenanceCustomerTemp = Customer,
        Operator = CustomerPlus,
        HeatingContractor = CustomerPlus,
        MaintenanceCustomer = CustomerPlus,
        ExpertLogin = Expert,
        GasHeatingOperator = Expert,
        ExpertForcable = Expert,
        License = Expert,
        ForceValues = Expert,
        ServiceLogin = Service,
        GasHeatingContractor = Service,
        Maintenance = ServicePlus,
        Inspector = ServicePlus,
        DeveloperLogin = Developer,
        DeveloperOption = Developer,
        Programmer = Developer,
        Factory = Developer,
        Restricted = Nobody,
        SwitchUser = Nobody,
        Extended = Service,
        Integrator = Service,
        Trainee = Service,
        Support = ServicePlus,
        SuperUser = Developer,
        Supplier = Developer,
        Administrator = Developer,
        Admin = Developer,
        Boss = Developer,
        RestrictedControl = Everyone,

        // Names the app uses: the customer and the service levels of the controller families and licence rights,
        // the installer level that is logged out after a while, the level of a stored history entry and of an
        // imported component, the fallback read level, and the floor of what a trend recording keeps
        Ltc5000_Customer = Customer,
        Ltc5000_ServiceGatewayPro = Service,
        Ltc5000_ServiceInterface = Service,
        Airflow_ServiceElectric = Service,
        TechnicianHybridIsOwner = Expert,
        Read = Everyone,
        ReadWrite = Everyone,
        ReadStandard = Customer,
        PowerOpenData = Service,

        /// <summary>
        /// Below every level: a user with it may change nothing.
        /// </summary>
        Disabled = -1,

        /// <summary>
        /// Function rights, not user levels: reading the status information, and updating the controller software.
        /// </summary>
        StatusInfo = 10,
        Upgrade = 11
    }
}
