using System.Security;

namespace Common.Settings;

/// <summary>
/// The error mail notification: SMTP server, sender, recipients, and when mails go out.
/// </summary>
public interface IMailerSettings
{
    /// <summary>
    /// When error mails go out. The upper-case and view names are the same modes under other names.
    /// </summary>
    enum NotificationMode
    {
        /// <summary>Each entry at once.</summary>
        Immediately,

        /// <summary>All entries in an hourly batch.</summary>
        Hourly,

        /// <summary>Errors at once, all other entries in the hourly batch.</summary>
        HourlyImmediateAlarm,

        INSTANT = Immediately,
        Scheduled = Hourly,
        DOWNTIME = HourlyImmediateAlarm,
        AllOnce = HourlyImmediateAlarm
    }

    bool IsActivated { get; set; }

    NotificationMode SmtpNotificationMode { get; set; }

    TimeSpan SmtpNotificationTimeframeBegin { get; set; }

    TimeSpan SmtpNotificationTimeframeEnd { get; set; }

    string SmtpServerNameOrIp { get; set; }

    int SmtpPort { get; set; }

    string SmtpUserName { get; set; }

    SecureString SmtpUserPassword { get; set; }

    string SenderAddress { get; set; }

    string SenderName { get; set; }

    IList<string> RecipientsList { get; set; }
}
