/*
 * Builds an HTML error-report email from a list of error entries and sends it with the configured
 * SMTP settings. SendErrorDetectionMailAsync loads an HTML template embedded in the assembly and
 * builds a table with one localized header row and one row per entry, tinted by severity. It
 * substitutes the subject, intro, outro and table into the template's placeholders and returns the
 * task from Mailer.SendMailAsync. All texts come from the view localization manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Email;
using Common.Settings;
using Common.Util;
using Common.Util.Tools;
using Communication.Common.Api.Requests.Errors;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.Diagnosis.Errors.Service;

public class ErrorLogsMailer
{
    /// <summary>
    /// Placeholders that must appear verbatim in the embedded template; each is replaced by its
    /// localized text or, for the data table, by the generated HTML.
    /// </summary>
    private const string TEMPLATE_KEY_EMAIL_SUBJECT = "[EMAIL_SUBJECT]";
    private const string TEMPLATE_KEY_EMAIL_INTRO = "[EMAIL_INTRO]";
    private const string TEMPLATE_KEY_EMAIL_OUTRO = "[EMAIL_OUTRO]";
    private const string TEMPLATE_KEY_DATA_TABLE = "[DATA_TABLE]";

    /// <summary>
    /// Row background colors, one per severity, used by GetBgColorForErrorSeverity.
    /// </summary>
    private const string HEX_COLOR_VALUE_ALERT = "#ff6961";
    private const string HEX_COLOR_VALUE_ERROR = "#ffb447";
    private const string HEX_COLOR_VALUE_WARNING = "#fffd96";
    private const string HEX_COLOR_VALUE_INFO = "#ffffff";

    private readonly IMailerSettings _mailerSettings;
    private readonly ICultureSettings _cultureSettings;

    public ErrorLogsMailer(IMailerSettings mailerSettings, ICultureSettings cultureSettings)
    {
        _mailerSettings = mailerSettings;
        _cultureSettings = cultureSettings;
    }

    public Task SendErrorDetectionMailAsync(IList<ErrorEntry> data, CancellationToken token)
    {
        var localizationManager = ViewLocalizationManager.Instance;
        var htmlTemplate = GetTemplate();

        var subject = localizationManager.EMAIL_SUBJECT;
        var intro = localizationManager.EMAIL_INTRO;
        var outro = localizationManager.EMAIL_OUTRO;

        string tableCode = localizationManager.ERROR_CODE;
        string tableTimestamp = localizationManager.ERROR_TIMESTAMP;
        string tableSeverity = localizationManager.ERROR_SEVERITY;
        string tableState = localizationManager.ERROR_STATE;
        string tableScope = localizationManager.ERROR_GROUP;
        string tableMessage = localizationManager.ERROR_MESSAGE;

        var dataTable = $"<table align=\"center\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
        // The header cell order must match the data row cell order below; both have six columns,
        // which the spacer row's colspan relies on. With null data the table has only this header
        // row.
        dataTable +=
            $"<tr bgcolor=\"#d0d6da\"><th align=\"left\" style=\"padding:2px;\">{tableCode}</th><th align=\"left\" style=\"padding:2px;\">{tableTimestamp}</th><th align=\"left\" style=\"padding:2px;\">{tableSeverity}</th><th align=\"left\" style=\"padding:2px;\">{tableState}</th><th align=\"left\" style=\"padding:2px;\">{tableScope}</th><th align=\"left\" style=\"padding:2px;\">{tableMessage}</th></tr>";
        if (data != null)
        {
            // Each entry adds a one-pixel spacer row and a data row. The timestamp is converted to
            // local time and formatted with the current culture, while severity, state and scope
            // are shown by their localized names.
            foreach (var entry in data)
            {
                // make empty row to simulate left+right border 
                dataTable += "<tr><td colspan=\"6\" height=\"1\"></td></tr>";
                // The message text is HTML-encoded; the other entry fields go into the HTML as is.
                dataTable +=
                    $"<tr{GetBgColorForErrorSeverity(entry.Severity)}><td align=\"right\" style=\"padding:2px;\">{entry.Code}</td><td align=\"right\" style=\"padding:2px;\">{entry.Timestamp.ToLocalTime()}</td><td align=\"center\" style=\"padding:2px;\">{localizationManager.GetLocalizedErrorSeverity(entry.Severity)}</td><td align=\"center\" style=\"padding:2px;\">{localizationManager.GetLocalizedErrorState(entry.State)}</td><td align=\"center\" style=\"padding:2px;\">{localizationManager.GetLocalizedErrorGroup(entry.Scope)}</td><td align=\"left\" style=\"padding:2px;\">{System.Net.WebUtility.HtmlEncode(entry.Message)}</td></tr>";
            }
        }

        dataTable += "</table>";

        // Replacement is case-sensitive and covers every occurrence of a placeholder; the subject
        // fills the template and also becomes the mail subject.
        htmlTemplate = htmlTemplate.Replace(TEMPLATE_KEY_EMAIL_SUBJECT, subject, false, _cultureSettings.UiCulture);
        htmlTemplate = htmlTemplate.Replace(TEMPLATE_KEY_EMAIL_INTRO, intro, false, _cultureSettings.UiCulture);
        htmlTemplate = htmlTemplate.Replace(TEMPLATE_KEY_EMAIL_OUTRO, outro, false, _cultureSettings.UiCulture);

        htmlTemplate = htmlTemplate.Replace(TEMPLATE_KEY_DATA_TABLE, dataTable, false, _cultureSettings.UiCulture);

        var mailData = new MailData(_mailerSettings.SenderName, _mailerSettings.SenderAddress, _mailerSettings.RecipientsList.AsReadOnly(), subject, htmlTemplate);
        // A null SMTP password stays null; otherwise it is converted to plain text for the server
        // info.
        var smtp = new SmtpServerInfo(_mailerSettings.SmtpServerNameOrIp, _mailerSettings.SmtpPort)
        {
            UserName = _mailerSettings.SmtpUserName,
            Password = _mailerSettings.SmtpUserPassword?.ToPlainString()
        };
        return Mailer.SendMailAsync(mailData, smtp, token);
    }

    /// <summary>
    /// Returns a bgcolor attribute with a leading space so it can follow "&lt;tr" directly; a
    /// severity outside the four listed returns an empty string and the row keeps the default
    /// background.
    /// </summary>
    private string GetBgColorForErrorSeverity(Severity type)
    {
        var tmp = string.Empty;
        switch (type)
        {
            case Severity.Alert:
                tmp = $" bgcolor=\"{HEX_COLOR_VALUE_ALERT}\"";
                break;
            case Severity.Error:
                tmp = $" bgcolor=\"{HEX_COLOR_VALUE_ERROR}\"";
                break;
            case Severity.Warning:
                tmp = $" bgcolor=\"{HEX_COLOR_VALUE_WARNING}\"";
                break;
            case Severity.Info:
                tmp = $" bgcolor=\"{HEX_COLOR_VALUE_INFO}\"";
                break;
        }

        return tmp;
    }

    /// <summary>
    /// Reads the whole mail template from the executing assembly's manifest resource as UTF-8 text;
    /// if the resource name does not match, the stream is null and the StreamReader constructor
    /// throws.
    /// </summary>
    private static string GetTemplate()
    {
        string html;
        var assemblyPath = Assembly.GetExecutingAssembly();
        const string templatePath = "Visualization.App.Resources.Templates.MailTemplate.html";


        using (var stream = assemblyPath.GetManifestResourceStream(templatePath))
        {
            using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8)) 
            { 
                html = streamReader.ReadToEnd(); 
            } 
        }

        return html;
    }
}
