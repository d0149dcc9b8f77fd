namespace Common.Email;

/// <summary>
/// The SMTP server to send through; without a user name no login is made.
/// </summary>
public class SmtpServerInfo
{
    public SmtpServerInfo(string host, int port)
    {
        Host = host;
        Port = port;
    }

    public string Host { get; }

    public int Port { get; }

    public string UserName { get; set; }

    public string Password { get; set; }
}
