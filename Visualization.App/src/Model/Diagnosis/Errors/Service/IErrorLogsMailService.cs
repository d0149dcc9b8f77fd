/*
 * Declares a start/stop mail service updated with mailer and culture settings, and a manager with
 * Initialize and Shutdown; both report IsRunning.
 */
using Common.Settings;

namespace Visualization.App.Model.Diagnosis.Errors.Service;

public interface IErrorLogsMailService {
    bool IsRunning { get; }

    void UpdateSettings(IMailerSettings settings, ICultureSettings cultureSettings);
    bool Start();
    bool Stop();
}


interface IErrorLogsMailServiceManager {
    bool IsRunning { get; }

    void Initialize();
    void Shutdown();
}
