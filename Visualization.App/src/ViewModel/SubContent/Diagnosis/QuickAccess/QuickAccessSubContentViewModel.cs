/*
 * Lets the user open an FTP client, a VNC viewer or a web browser aimed at the device behind the
 * tab's live connection. The constructor resolves the device endpoint once; the three support
 * flags are true only when it resolved. The two configured flags track whether the tool paths in
 * the external-tools settings are valid files, and they are refreshed on resume and on each
 * settings change while resumed, because the handler is added on resume and removed on suspend.
 * Each command first runs the license check, which shows a warning dialog and stops unless service
 * access is active, and then launches the tool with the endpoint's address.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Common;
using Communication.Manager;
using Common.Settings;
using Common.Util;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Dialog;
using ZENROVEX.MVVM.Logging;
using ZENROVEX.MVVM.Navigation;
using ZENROVEX.MVVM.Utils.Extensions;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Diagnosis.Utils;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.QuickAccess
{
    /// <summary>
    /// Represents a VM for the "Quick access" sub-content.
    /// </summary>
    internal class QuickAccessSubContentViewModel : TabSubContentViewModel
    {
        #region FIELDS

        /// <summary>
        /// Null when the source is not online, no connection is found, or the connection string
        /// does not parse as an endpoint; it is never reassigned after the constructor.
        /// </summary>
        private readonly IPEndPoint? _targetIpEndPoint;

        /// <summary>
        /// The support flags depend only on the endpoint, while the configured flags depend on tool
        /// paths in the settings.
        /// </summary>
        private bool _isFtpSupported;
        private bool _isFtpConfigured;
        private bool _isVncSupported;
        private bool _isVncConfigured;
        private bool _isWebInterfaceSupported;

        private IAsyncCommand? _openFtpClientCommand;
        private IAsyncCommand? _openVncViewerCommand;
        private IAsyncCommand? _openWebBrowserCommand;

        #endregion FIELDS

        #region PROPERTIES

        /// <summary>
        /// Like the other flag setters, this raises a change notification only when the value
        /// actually changes.
        /// </summary>
        public bool IsFtpSupported
        {
            get => _isFtpSupported;
            set
            {
                if (_isFtpSupported == value)
                {
                    return;
                }

                _isFtpSupported = value;
                RaisePropertyChanged(nameof(IsFtpSupported));
            }
        }

        public bool IsFtpConfigured
        {
            get => _isFtpConfigured;
            set
            {
                if (_isFtpConfigured == value)
                {
                    return;
                }

                _isFtpConfigured = value;
                RaisePropertyChanged(nameof(IsFtpConfigured));
            }
        }

        public bool IsVncSupported
        {
            get => _isVncSupported;
            set
            {
                if (_isVncSupported == value)
                {
                    return;
                }

                _isVncSupported = value;
                RaisePropertyChanged(nameof(IsVncSupported));
            }
        }

        public bool IsVncConfigured
        {
            get => _isVncConfigured;
            set
            {
                if (_isVncConfigured == value)
                {
                    return;
                }

                _isVncConfigured = value;
                RaisePropertyChanged(nameof(IsVncConfigured));
            }
        }

        public bool IsWebInterfaceSupported
        {
            get => _isWebInterfaceSupported;
            set
            {
                if (_isWebInterfaceSupported == value)
                {
                    return;
                }

                _isWebInterfaceSupported = value;
                RaisePropertyChanged(nameof(IsWebInterfaceSupported));
            }
        }

        #endregion PROPERTIES

        #region INIT

        [SuppressMessage("Style", "CA1806:Do not ignore method results", Justification = "A constructor can not return a value :)")]
        public QuickAccessSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle,
                                                INavigationController navigationController, IBusyController busyController)
                                    : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            _targetIpEndPoint = GetTargetIpEndPoint();

            // All three flags follow the same condition, so they are either all true or all false.
            IsFtpSupported          = _targetIpEndPoint != null;
            IsVncSupported          = _targetIpEndPoint != null;
            IsWebInterfaceSupported = _targetIpEndPoint != null;
        }

        protected override Task OnResumeAsync(IReadOnlyBundle? savedInstance)
        {
            LogOnResume();
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // Paired with the removal in OnSuspendAsync, so settings changes are only tracked
            // while this page is resumed.
            settings.AppSettings.OnExternalToolsSettingsChanged += OnExternalToolsSettingsChanged;
            // Refreshing right away picks up path changes made while the page was suspended and
            // missed by the detached handler.
            UpdateConfiguredToolsProperties();
            return Task.CompletedTask;
        }

        protected override Task OnSuspendAsync(Bundle? saveInstance)
        {
            LogOnSuspend();
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>();
            settings.AppSettings.OnExternalToolsSettingsChanged -= OnExternalToolsSettingsChanged;
            return Task.CompletedTask;
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

        private IPEndPoint? GetTargetIpEndPoint()
        {
            if (TabSourceInfo.SourceType != DataSourceType.Online)
            {
                return null;
            }

            var connectionMgr = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var targetConnection = connectionMgr.GetConnection(TabSourceInfo.SourceId);

            if (targetConnection == null)
            {
                Logger.Warn($"[{nameof(GetTargetIpEndPoint)}] Failed to fetch connection.");
                return null;
            }

            // A null connection string becomes empty, which fails to parse; a string holding a
            // host name rather than an IP literal also fails, and both cases yield null.
            if (!IPEndPoint.TryParse(targetConnection.ConnectionInfo.ConnectionString ?? string.Empty, out var endPoint))
            {
                return null;
            }

            return endPoint;
        }

        private void UpdateConfiguredToolsProperties()
        {
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.ExternalToolsSettings;

            // Only FTP and VNC need a configured executable path; the web interface uses the
            // default browser.
            IsFtpConfigured = FileUtils.IsValidFilePath(settings.FTPClientPath);
            IsVncConfigured = FileUtils.IsValidFilePath(settings.VNCViewerPath);
        }

        private void OnExternalToolsSettingsChanged()
        {
            UpdateConfiguredToolsProperties();
        }

        /// <summary>
        /// Returns true at once with service access; otherwise shows the warning dialog, waits for
        /// it to close, and returns false.
        /// </summary>
        private async Task<bool> CheckForLicensedFeatureAsync()
        {
            if (ViewFeatureManager.Instance.IsServiceAccess)
            {
                return true;
            }

            var dialogViewModel = GenericDialogViewModel
                              .FromWarning(ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_TITLE,
                                           ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_MSG)
                              .Build();

            // Resuming on the captured context keeps the caller's code after the dialog on the
            // same context.
            await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);

            return false;
        }

        #endregion INIT

        #region COMMANDS

        public IAsyncCommand OpenFtpClientCommand
        {
            get => _openFtpClientCommand ?? (_openFtpClientCommand = new AsyncCommand(async () =>
            {
                // The license check comes before the endpoint check, so an unlicensed user sees
                // the dialog even when no endpoint exists.
                if (!await CheckForLicensedFeatureAsync().ConfigureAwait(true))
                {
                    return;
                }

                if (_targetIpEndPoint == null)
                {
                    // The exception is not caught inside the command; the view model is passed as
                    // the command's errorHandler.
                    throw new InvalidOperationException("Target IP is null!");
                }

                var utilsModel = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                var settings   = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.ExternalToolsSettings;

                string? homeFolderPath = null;

                try
                {
                    // If this fails, the warning is logged and homeFolderPath stays null, and null
                    // is still passed to StartFTPClient.
                    homeFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                catch (Exception e)
                {
                    Logger.Warn("[OpenFtpClientCommand] Failed to get documents folder.", e);
                }

                // Only the address is passed; the port parsed from the connection string is not
                // used.
                utilsModel.StartFTPClient(settings.FTPClientPath, _targetIpEndPoint.Address.ToString(), homeFolderPath);
            }, errorHandler: this));
        }

        public IAsyncCommand OpenVncViewerCommand
        {
            get => _openVncViewerCommand ?? (_openVncViewerCommand = new AsyncCommand(async () =>
            {
                if (!await CheckForLicensedFeatureAsync().ConfigureAwait(true))
                {
                    return;
                }

                if (_targetIpEndPoint == null)
                {
                    throw new InvalidOperationException("Target IP is null!");
                }

                var utilsModel = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                var settings   = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.ExternalToolsSettings;

                // Same order as the FTP command: license, endpoint, then launch with the
                // configured viewer path and the address only.
                utilsModel.StartVNCViewer(settings.VNCViewerPath, _targetIpEndPoint.Address.ToString());
            }, errorHandler: this));
        }

        public IAsyncCommand OpenWebBrowserCommand
        {
            get => _openWebBrowserCommand ?? (_openWebBrowserCommand = new AsyncCommand(async () =>
            {
                if (!await CheckForLicensedFeatureAsync().ConfigureAwait(true))
                {
                    return;
                }

                if (_targetIpEndPoint == null)
                {
                    throw new InvalidOperationException("Target IP is null!");
                }

                var utilsModel = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                // The URL uses the address with no port, so the browser takes the HTTP default
                // port whatever port the connection string held.
                utilsModel.StartDefaultBrowser(new Uri($"http://{_targetIpEndPoint.Address}/"));
            }, errorHandler: this));
        }

        #endregion COMMANDS
    }
}
