using Common.Email;
using Visualization.App.Model.Settings;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// Mail sent through the app's settings model to an SMTP listener on loopback. (The error-mail service comes in with
/// the view models, and its mailer reads its texts from the view localization, which needs WPF.)
/// </summary>
public class MailTests
{
    [Fact]
    public async Task SendTestMailAsync_DeliversTheMailToTheSmtpServer()
    {
        using var smtp = new SmtpListener();
        var mail = new MailData("Visualization", "visualization@example.test", new[] { "service@example.test" }, "Test mail", "<p>Boiler 1 is fine</p>");

        var (isSent, error) = await AppServices.Get<ISettingsModel>().SendTestMailAsync(mail, new SmtpServerInfo("127.0.0.1", smtp.Port), CancellationToken.None);

        Assert.True(isSent, error);
        var (recipients, data) = await smtp.Received;
        Assert.Equal(new[] { "service@example.test" }, recipients);
        Assert.Contains("Subject: Test mail", data);
        Assert.Contains("Boiler 1 is fine", data);
    }
}
