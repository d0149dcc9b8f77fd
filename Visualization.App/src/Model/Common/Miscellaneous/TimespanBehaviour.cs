namespace Visualization.App.Model.Common.Miscellaneous;

/// <summary>
/// When the error-log mail notification is sent, as the settings page offers it (the stored
/// IMailerSettings.NotificationMode in the settings' own words).
/// </summary>
public enum TimespanBehaviour
{
    /// <summary>Each error log is mailed at once.</summary>
    Immediately,

    /// <summary>The error logs are collected and mailed once an hour.</summary>
    Hourly,

    /// <summary>The error logs are mailed once an hour, all of them at once.</summary>
    HourlyAlarm,
}
