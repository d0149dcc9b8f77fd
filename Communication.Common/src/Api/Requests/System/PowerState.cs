namespace Communication.Common.Api.Requests.System
{
    public enum PowerState
    {
        Automatic = 0,
        Off = 1,

        // Name the legacy client uses
        Auto = Automatic
    }
}
