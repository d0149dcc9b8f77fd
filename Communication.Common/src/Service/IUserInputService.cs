using Communication.Common.Client;
using Communication.Common.Exceptions;

namespace Communication.Common.Service
{
    /// <summary>
    /// Questions the communication layer puts to the user while connecting or importing; the app
    /// registers an implementation that shows dialogs.
    /// </summary>
    public interface IUserInputService
    {
        Task<GetCustomerAndBoilerInformationResult> GetUserAndBoilerInformationAsync(
            GetCustomerAndBoilerInformationRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Tells the user that the cached data of the connection no longer matches the controller.
        /// </summary>
        Task ConfirmIndexBasedCacheMismatchAsync(string connectionId, string connectionString);

        /// <summary>
        /// Lets the user pick one of several trend recordings; null when none was chosen.
        /// </summary>
        Task<TrendImportSelectionEntry> SelectTrendImportEntryAsync(IReadOnlyList<TrendImportSelectionEntry> trendSelection);

        /// <summary>
        /// True when the user wants the device unpaired because its certificate changed.
        /// </summary>
        Task<bool> ShouldUnpairOnInvalidCertificateAsync(CertificateMismatchArguments arguments);

        Task ShowPairingFailedOutdatedWindowsAsync(ConnectArguments connectArgs, GetSslCertificateException exception);
    }
}
