/*
 * Exposes the application settings, saving, a language-changeable flag with its change event, test
 * mail sending and the third-party license list; SoftwareLicenseTypeEnum pins license kinds to
 * explicit values 0 to 5.
 */
using Common.Email;
using Common.Settings;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Visualization.App.Model.Settings;

public enum SoftwareLicenseTypeEnum {
    MIT = 0,
    Apache2 = 1,
    BSD3 = 2,
    MsDotNet = 3,
    TraegerOpc = 4,
    LGPL2_1 = 5
}

interface ISettingsModel {
    event EventHandler LanguageChangeableFlagChanged;

    IApplicationSettings AppSettings { get; }
    bool IsLanguageChangeable { get; }

    void SaveSettings();

    Task<(bool, string)> SendTestMailAsync(MailData mailData, SmtpServerInfo smtpInfo, CancellationToken token);

    IReadOnlyList<ThirdPartySoftwareLicense> GetThirdPartySoftwareLicenses();
}
