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
        Alarm = 3,

        // Severity of an app side exception
        Exception = 4,

        // Severity the controller gave but that is not known here
        Undefined = -1,

        // Names the controller error classes and other parts use for the levels above
        Nothing = Info,
        NonCritical = Warning,
        CriticalWait = Error,
        ERROR = Error,
        CriticalNoWait = Alarm,
        Critical = Alarm,
        Alert = Alarm
    }
}
