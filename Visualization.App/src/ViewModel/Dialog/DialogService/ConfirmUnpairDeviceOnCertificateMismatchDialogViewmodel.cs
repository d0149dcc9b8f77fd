/*
 * Backs a dialog asking the user to confirm unpairing a device after a certificate mismatch. The
 * constructor rejects null arguments and copies them into bindable properties, looking up the
 * display name in the connection entries model by cache key. UnpairDeviceCommand and CancelCommand
 * log the decision and complete the dialog with Save or Cancel; the lifecycle hooks do nothing.
 */
using System;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Service;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.DialogService
{
    sealed class ConfirmUnpairDeviceOnCertificateMismatchDialogViewmodel : AbstractDialogViewModel
    {
        public ConfirmUnpairDeviceOnCertificateMismatchDialogViewmodel(CertificateMismatchArguments args)
            : base()
        {
            ArgumentNullException.ThrowIfNull(args);

            InitProperties(args);
        }

        #region View properties

        private string? _backingFieldDeviceName;
        public string? DeviceName
        {
            get => _backingFieldDeviceName;
            set => SetBackingField(ref _backingFieldDeviceName, value);
        }

        private DateTime? _backingFieldLastPairedTimestamp;
        public DateTime? LastPairedTimestamp
        {
            get => _backingFieldLastPairedTimestamp;
            set
            {
                if (SetBackingField(ref _backingFieldLastPairedTimestamp, value))
                {
                    // LastPairedTimestampLocalized has no backing field, so its notification is
                    // raised here whenever the timestamp actually changes.
                    RaisePropertyChanged(nameof(LastPairedTimestampLocalized));
                }
            }
        }

        /// <summary>
        /// A null timestamp gives null; otherwise the value uses the UI culture's general date/time
        /// pattern.
        /// </summary>
        public string? LastPairedTimestampLocalized
        {
            get
            {
                if (LastPairedTimestamp is not DateTime timestamp)
                {
                    return null;
                }

                return timestamp.ToString("G", ViewLocalizationManager.Instance.UiCulture);
            }
        }

        private long? _backingFieldManufactureId;
        /// <summary>
        /// Filled from the cache key's ManufacturerId, not from the device id.
        /// </summary>
        public long? ManufactureId
        {
            get => _backingFieldManufactureId;
            set => SetBackingField(ref _backingFieldManufactureId, value);
        }

        private string? _backingFieldDeviceId;
        public string? DeviceId
        {
            get => _backingFieldDeviceId;
            set => SetBackingField(ref _backingFieldDeviceId, value);
        }

        private string? _backingFieldConnectionString;
        public string? ConnectionString
        {
            get => _backingFieldConnectionString;
            set => SetBackingField(ref _backingFieldConnectionString, value);
        }


        #endregion

        #region Overrides Window Title

        public override string WindowTitle => ViewLocalizationManager.Instance.DIAG_CERTIFICATE_MISMATCH_TITLE;

        #endregion

        #region Overrides Lifeycle Methods

        public override Task OnResumeAsync() => Task.CompletedTask;

        public override Task OnSuspendAsync() => Task.CompletedTask;

        #endregion


        #region Private Methods


        private void InitProperties(CertificateMismatchArguments args)
        {
            // A default DateTime is treated like a missing one, so the view shows no timestamp
            // instead of the minimum date value.
            LastPairedTimestamp = args.PairingTimestamp is null || args.PairingTimestamp == default(DateTime)
                ? null
                : args.PairingTimestamp;

            ManufactureId = args.CacheKey.ManufacturerId;
            DeviceId = args.DeviceId;
            ConnectionString = args.ConnectionString;

            // DeviceName stays null when no settings exist for the cache key.
            var deviceSettings = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().GetDeviceSettings(args.CacheKey);
            DeviceName = deviceSettings?.DeviceName;
        }


        #endregion


        #region Commands


        private IAsyncCommand? _backingFieldUnpairDeviceCommand;
        public IAsyncCommand UnpairDeviceCommand =>
            _backingFieldUnpairDeviceCommand ??= new AsyncCommand(() =>
                {
                    Logger.Info($"[{GetType().Name}.{nameof(UnpairDeviceCommand)}] Unpairing confirmed for device {DeviceName} (ID: {DeviceId})");
                    // Completion is accessed null-conditionally, so without a completion source
                    // the command only logs.
                    Completion?.TrySetResult(DialogResult.Save);
                },
                this);

        private IAsyncCommand? _backingFieldCancelCommand;
        public IAsyncCommand CancelCommand =>
            _backingFieldCancelCommand ??= new AsyncCommand(() =>
                {
                    Logger.Info($"[{GetType().Name}.{nameof(UnpairDeviceCommand)}] Unpairing cancelled for device {DeviceName} (ID: {DeviceId})");
                    Completion?.TrySetResult(DialogResult.Cancel);
                },
                this);


        #endregion
    }
}
