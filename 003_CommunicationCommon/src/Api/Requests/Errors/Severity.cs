namespace Communication.Common.Api.Requests.Errors
{
    public enum Severity
    {
        // Severity for Information
        Info = 0,

        // Severity for warning
        Warning = 1,

        // Severity for error
        Error = 2,

        // Severity for alarm
        Alarm = 3
    }
}
