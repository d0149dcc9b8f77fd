namespace Common.Email;

/// <summary>
/// One mail: sender, recipients (blank entries are skipped), subject and HTML body.
/// </summary>
public class MailData
{
    public MailData(string senderName, string senderAddress, IEnumerable<string> recipients, string subject, string body)
    {
        SenderName = senderName;
        SenderAddress = senderAddress;
        Recipients = recipients;
        Subject = subject;
        Body = body;
    }

    public string SenderName { get; }

    public string SenderAddress { get; }

    public IEnumerable<string> Recipients { get; }

    public string Subject { get; }

    public string Body { get; }
}
