using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Common.Email;

/// <summary>
/// Sends mails over SMTP. Port 465 uses TLS from the start; on other ports STARTTLS is used when the server offers it.
/// </summary>
public static class Mailer
{
    /// <summary>
    /// Sends the mail; any failure (connection, login, refused address) is thrown to the caller.
    /// </summary>
    public static async Task SendMailAsync(MailData mailData, SmtpServerInfo serverInfo, CancellationToken token)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(mailData.SenderName ?? string.Empty, mailData.SenderAddress));
        foreach (string recipient in mailData.Recipients ?? Enumerable.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(recipient))
            {
                message.To.Add(MailboxAddress.Parse(recipient.Trim()));
            }
        }

        message.Subject = mailData.Subject ?? string.Empty;
        message.Body = new BodyBuilder { HtmlBody = mailData.Body ?? string.Empty }.ToMessageBody();

        using var client = new SmtpClient();
        await client.ConnectAsync(serverInfo.Host, serverInfo.Port, SecureSocketOptions.Auto, token).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(serverInfo.UserName))
        {
            await client.AuthenticateAsync(serverInfo.UserName, serverInfo.Password ?? string.Empty, token).ConfigureAwait(false);
        }

        await client.SendAsync(message, token).ConfigureAwait(false);
        await client.DisconnectAsync(true, token).ConfigureAwait(false);
    }
}
