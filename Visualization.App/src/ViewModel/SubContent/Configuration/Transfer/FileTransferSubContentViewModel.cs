/*
 * Moves a live boiler's system configuration to and from files. GetExportConfigurationAsync,
 * called during LoadAndExportConfigurationAsync, requests the configuration over the connection
 * while busy mode is held, pairs it with a file header and returns two nulls on failure. The
 * download command sets up the cancellation token that this request uses. Upload, resume and
 * suspend are all handled by a ConfigurationTransferViewModel created for the same tab source.
 * Sources that are not live are rejected in the constructor.
 */
using Communication.Common.Api.Requests.System;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Manager;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile;

namespace Visualization.App.ViewModel.SubContent.Configuration.Transfer
{
    internal class FileTransferSubContentViewModel : AbstractConfigurationSubContentViewModel
    {
        private readonly ConfigurationTransferViewModel _configurationTransferViewModel;
        private AsyncCommand? _backingFieldDownloadConfigurationCommand;
        /// <summary>
        /// Shared by the download command and GetExportConfigurationAsync; it holds None whenever
        /// no download is running.
        /// </summary>
        private CancellationToken _downloadConfigCancellationToken = CancellationToken.None;
        public FileTransferSubContentViewModel(
            AbstractDataSourceInfo tabSourceInfo,
            Bundle savedInstanceBundle,
            INavigationController navigationController,
            IBusyController busyController) : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            if (tabSourceInfo.SourceType != DataSourceType.ActiveSource)
            {
                throw new ArgumentException("This view model can only be used for live connections!");
            }

            _configurationTransferViewModel = new ConfigurationTransferViewModel(TabSourceInfo);
        }

        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            return _configurationTransferViewModel.OnResumeAsync();
        }

        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            return _configurationTransferViewModel.OnSuspendAsync();
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

        protected override async Task<(ISystemConfiguration? Configuration, FileHeader? FileHeader)> GetExportConfigurationAsync()
        {
            GetSystemConfigurationResponse response;
            // Busy mode covers only the connection lookup and the request. It ends before the
            // error dialog is shown or the header is fetched.
            using (await BusyController.EnterBusyModeAsync())
            {
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection is null)
                {
                    Logger.Error("[FileTransferSubContentViewModel.GetExportConfigurationAsync] Connection was null.");
                    // A missing connection is logged and returns two nulls without showing any
                    // dialog.
                    return (null, null);
                }

                var request = new GetSystemConfigurationRequest(_downloadConfigCancellationToken);
                response = await connection.GetSystemConfigurationAsync(request).ConfigureAwait(false);
            }

            if (!response.WasSuccessful)
            {
                string title = ViewLocalizationManager.Instance.DIAG_SYS_CONFIG_LOADING_FAILED_TITLE;
                string message = ViewLocalizationManager.Instance.DIAG_SYS_CONFIG_LOADING_FAILED_MSG;
                var generic = GenericDialogViewModel.FromError(title, message)
                    .SetDetails(response.StatusCode.GetLocalizedMessage()).Build();

                // The dialog is not awaited, so the method returns two nulls while the dialog is
                // still open.
                TaskUtilities.FireAndForgetSafeAsync(DialogController.ShowDialogAsync(generic), this);

                return (null, null);
            }

            // The header is built from the type of the received configuration.
            var fileHeader = await GetFileHeaderInformationAsync(response.SystemConfiguration.Type).ConfigureAwait(false);
            return (response.SystemConfiguration, fileHeader);
        }

        public IAsyncCommand DownloadConfigurationCommand =>
            _backingFieldDownloadConfigurationCommand ??= new AsyncCommand(async () =>
            {

                using var cts = new CancellationTokenSource();
                // The token is stored in the field so GetExportConfigurationAsync can pass it to
                // the request. The finally block puts back None before the using statement
                // disposes cts, so no later request gets a token from a disposed source.
                _downloadConfigCancellationToken = cts.Token;
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the finally block
                    // runs there.
                    await LoadAndExportConfigurationAsync().ConfigureAwait(true);
                }
                finally
                {
                    _downloadConfigCancellationToken = CancellationToken.None;
                }
            }, this);

        /// <summary>
        /// Returns the transfer view model's own command instance, so both places trigger the same
        /// command.
        /// </summary>
        public IAsyncCommand UploadConfigurationCommand => _configurationTransferViewModel.ChooseAndTransferConfigurationCommand;

    }
}
