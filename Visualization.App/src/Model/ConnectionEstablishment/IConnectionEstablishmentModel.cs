/*
 * Declares the connection setup contract. It enumerates serial ports and network interfaces, turns
 * saved entries or command-line arguments into connection settings, and connects with progress
 * reports and cancellation. It also handles direct Ethernet resets and logs users in and out.
 * ChangeUserState lists the states and outcomes of a user change, including separate license
 * failure cases.
 */
using Communication.DirectEthernet;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Connections.Dao;

namespace Visualization.App.Model.ConnectionEstablishment;

/// <summary>
/// None is 0, the default; Success is the last member.
/// </summary>
enum ChangeUserState {
    None,
    Authenticate,
    InvalidCredentials,
    Cancelling,
    Cancelled,
    Timeout,
    UnknownError,
    LicenseInvalidContent,
    LicenseNotValidYet,
    LicenseExpired,
    LicenseInvalidCertificate,
    LicenseNoRootCA,
    LicenseInvalidSignature,
    LicenseLoadFailed,
    LicenseNotAllowedDomainRestriction,
    Success
}

interface IConnectionEstablishmentModel {
    /// <summary>
    /// Interface constant, read as IConnectionEstablishmentModel.TIME_DIFF_SYNC_THRESHOLD_MINUTES;
    /// being a double, it can express fractions of a minute.
    /// </summary>
    public const double TIME_DIFF_SYNC_THRESHOLD_MINUTES = 1.0;

    IEnumerable<SerialPort> GetAllComPorts();

    IList<DirectEthernetInterface> GetAllNetworkInterfaces();

    Task<ConnectResult> CreateConnectionAsync(ConnectionSettings settings, EventHandler<Communication.Common.Client.ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellation);

    /// <summary>
    /// Returns a list, so one set of arguments can yield several settings, or none.
    /// </summary>
    IReadOnlyList<ConnectionSettings> CreateConnectSettingsFromCommandLineArguments(CommandLineArguments arguments);

    ConnectionSettings GetConnectionSettingsFromEntry(ConnectionEntry entry);

    #region Direct Ethernet Connection Handling

    bool IsDirectEthernetConnectionActive();

    Task<bool> ConnectionSettingsResetConnectionQuestion();

    Task ResetConnectionWithoutUserQuestionAsync(string connectionId);

    Task ResetConnectionWithUserQuestionAsync(string connectionId);
    
    #endregion


    Task<ChangeUserResult> ChangeUserAsync(Communication.Connection.IBoilerConnection connection, Communication.Common.Api.Requests.Login.LoginCredentials credentials, CancellationToken cancellation);

    Task<ChangeUserResult> LogoutUserAsync(Communication.Connection.IBoilerConnection connection, CancellationToken cancellation);

    /// <summary>
    /// Returns a CloseResult directly rather than a Task, so callers receive it without awaiting.
    /// </summary>
    CloseResult CloseConnectionAsync(string sourceId);

}
