namespace Communication.Common.Api.Requests.System
{
    public enum BoilerReleaseCode
    {
        Inactive = 0,
        ActiveReleased = 1,
        ActiveNotReleased = 2,

        // Names the legacy client uses for the codes above
        Unknown = Inactive,
        ReleaseActiveBoilerReleased = ActiveReleased,
        ReleaseActiveBoilerNotReleased = ActiveNotReleased
    }
}
