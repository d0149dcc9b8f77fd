namespace Communication.Common.Api.Requests.System
{
    public enum BoilerReleaseCode
    {
        Inactive = 0,
        ActiveReleased = 1,
        ActiveNotReleased = 2
    }
}
