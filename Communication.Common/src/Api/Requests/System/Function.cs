namespace Communication.Common.Api.Requests.System
{
    public enum Function
    {
        ExtraHeating = 0,
        ChimneySweeperNominalLoad = 1,
        ChimneySweeperPartialLoad = 2,
        CleaningService = 3,
        Automatic = 4,
        Off = 5,

        // Names the legacy client uses for the functions above
        ServiceFunction = CleaningService,
        Auto = Automatic
    }
}
