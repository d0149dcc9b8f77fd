/*
 * Changes two mailer settings on one SettingsModel, saves them, reads them through a new model and
 * then saves the old values back.
 */
using Visualization.App.Model.Settings;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// The application settings saved to the user's settings file and read back.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void SaveSettings_ValuesAreReadBackByANewModel()
    {
        var model = new SettingsModel(null);
        var mailer = model.AppSettings.MailerSettings;
        var (port, server) = (mailer.SmtpPort, mailer.SmtpServerNameOrIp);
        mailer.SmtpPort = port + 1;
        mailer.SmtpServerNameOrIp = "smtp.example.test";

        model.SaveSettings();

        var readBack = new SettingsModel(null).AppSettings.MailerSettings;
        // The read-back values are captured before the originals are restored and saved, so the
        // restore runs before the assertion can throw.
        var values = (readBack.SmtpPort, readBack.SmtpServerNameOrIp);
        (mailer.SmtpPort, mailer.SmtpServerNameOrIp) = (port, server);
        model.SaveSettings();
        Assert.Equal((port + 1, "smtp.example.test"), values);
    }
}
