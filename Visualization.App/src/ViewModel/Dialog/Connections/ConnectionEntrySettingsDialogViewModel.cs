/*
 * Lets the user edit the settings of one connection entry, delete it, or put a desktop shortcut
 * for it. OnResumeAsync copies the entry's values into bindable properties, and the user edits
 * only those copies. ApplyCommand writes any changes back to the entry, saves it through the
 * connection entries model, adjusts autostart if needed, and completes the dialog with Ok.
 * CancelCommand completes with Cancel and leaves the entry untouched. DeleteConnectionEntryCommand
 * first checks that no open connection shares the entry's cache key, then asks for confirmation,
 * deletes the entry and completes with No.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Datatypes;
using ZENROVEX.MVVM.Navigation;
using ZENROVEX.MVVM.Store.Request;
using Common.Headless;
using Common.Shortcut;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.View.Dialog;
using Visualization.App.View.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Generic;
using System.IO;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    internal class ConnectionEntrySettingsDialogViewModel : AbstractDialogViewModel
    {
        #region Readonly fields / constructor

        private readonly ConnectionEntry _connectionEntry;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionEntrySettingsDialogViewModel"/> class.
        /// </summary>
        /// <param name="connectionEntry">The connection entry to use.</param>
        /// <exception cref="ArgumentNullException">When <paramref name="connectionEntry"/> is <see langword="null"/>.</exception>
        public ConnectionEntrySettingsDialogViewModel(ConnectionEntry connectionEntry)
            : base(null)
        {
            // A null entry is rejected here, so every other member reads _connectionEntry without
            // a null check.
            _connectionEntry = connectionEntry ?? throw new ArgumentNullException(nameof(connectionEntry));
        }

        #endregion // Readonly fields / constructor

        #region Settings to process

        // DEVICE NAME

        private string _deviceName;

        /// <summary>
        /// Loaded from the entry's DeviceName, but ApplyChanges writes it to
        /// DeviceSettings.DeviceName.
        /// </summary>
        public string DeviceName
        {
            get => _deviceName;
            set => SetBackingField(ref _deviceName, value);
        }

        // AUTOSTART

        private bool _isAutostart;

        public bool IsAutostart
        {
            get => _isAutostart;
            set => SetBackingField(ref _isAutostart, value);
        }

        // AUTO EXPORT ON CONNECT

        private bool _backingFieldDoEnableAutoExportOnConnect;

        public bool DoEnableAutoExportOnConnect
        {
            get => _backingFieldDoEnableAutoExportOnConnect;
            set => SetBackingField(ref _backingFieldDoEnableAutoExportOnConnect, value);
        }

        // FAVORITE

        private bool _isFavorite;

        public bool IsFavorite
        {
            get => _isFavorite;
            set => SetBackingField(ref _isFavorite, value);
        }

        private bool _wasDesktopShortcutCreated;

        /// <summary>
        /// Only the shortcut command sets this, and nothing in this class sets it back to false.
        /// </summary>
        public bool WasDesktopShortcutCreated
        {
            get => _wasDesktopShortcutCreated;
            private set => SetBackingField(ref _wasDesktopShortcutCreated, value);
        }

        // INFO/WARN Message

        private bool _backingFieldIsInfoMessageVisible;

        /// <summary>
        /// Starts hidden and is made visible only after a shortcut was created.
        /// </summary>
        public bool IsInfoMessageVisible
        {
            get => _backingFieldIsInfoMessageVisible;
            set => SetBackingField(ref _backingFieldIsInfoMessageVisible, value);
        }

        private string _backingFieldInfoMessage;

        public string InfoMessage
        {
            get => _backingFieldInfoMessage;
            set => SetBackingField(ref _backingFieldInfoMessage, value);
        }

        #endregion // Settings to process

        #region IDialog implementation

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_SETTINGS_CONN_MANAGEMENT;

        /// <summary>
        /// Runs on every resume and overwrites the edit properties from the entry, so any unapplied
        /// edits are lost each time.
        /// </summary>
        public override Task OnResumeAsync()
        {
            // Settings
            DeviceName = _connectionEntry.DeviceName;
            IsAutostart = _connectionEntry.IsAutostart;
            DoEnableAutoExportOnConnect = _connectionEntry.DeviceSettings.DoEnableAutoExportOnConnect;
            IsFavorite = _connectionEntry.IsFavorite;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Edits stay in the properties until ApplyCommand runs, so nothing needs saving on
        /// suspend.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        #endregion // IDialog implementation

        #region Commands

        private IAsyncCommand _createDesktopShortcutCommand;

        public IAsyncCommand CreateDesktopShortcutCommand
        {
            get
            {
                // Built once and cached in the field. GenerateShortcut returns null only for a
                // null entry; in that case neither the flag nor the message changes.
                return _createDesktopShortcutCommand ??= new AsyncCommand(() =>
                {
                    var shortcutName = GenerateShortcut(_connectionEntry);

                    if (shortcutName == null)
                    {
                        return;
                    }

                    WasDesktopShortcutCreated = true;
                    // The name is wrapped in single quotes, e.g. 'AppTitle - Boiler 1' when the
                    // device name is "Boiler 1".
                    InfoMessage = ViewLocalizationManager.Instance.TXT_DESKTOP_SHORTCUT_CREATED($"'{shortcutName}'");
                    IsInfoMessageVisible = true;
                }, this);
            }

        }

        private IAsyncCommand _deleteConnectionEntryCommand;

        public IAsyncCommand DeleteConnectionEntryCommand
        {
            get
            {
                return _deleteConnectionEntryCommand ??= new AsyncCommand(async () =>
                {
                    // Double check if deletion is allowed
                    if (!ConnectionEntryViewModel.CheckIsCacheDeletionPossible(_connectionEntry))
                    {
                        // This check fails while an open connection uses the same cache key as
                        // this entry. The user then sees a warning and nothing is deleted.
                        var errorTitle = ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE;
                        var errorMessage = ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG;


                        var warningVmToDisplay = GenericDialogViewModel.FromWarning(errorTitle, errorMessage).Build();
                        await DialogController.ShowDialogAsync(warningVmToDisplay);

                        return;
                    }

                    // show confirmation dialog
                    var toDelete = this.DeviceName;
                    // The dialog title is the device name as currently typed in the edit field,
                    // which may not be applied yet.
                    var confirmationMsg = ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_CONFIRMATION_MSG;

                    var confirmationDialogVm = GenericDialogViewModel
                        .FromWarning(toDelete, confirmationMsg)
                        .SetDisplayButtons(MessageBoxButton.OKCancel)
                        .Build();

                    confirmationDialogVm.OkButtonText = ViewLocalizationManager.Instance.BTN_DELETE;

                    var confirmationDialogResult = await DialogController.ShowDialogAsync(confirmationDialogVm);

                    // Anything other than Ok stops here. On Ok the entry is deleted through the
                    // model and the dialog completes with No rather than Ok.
                    if (confirmationDialogResult != DialogResult.Ok) return;

                    // delete this connection entry
                    SimpleIoc.Default.GetInstance<IConnectionEntriesModel>()
                        .DeleteEntry(_connectionEntry);

                    // close this dialog as NOT_OK
                    Completion.TrySetResult(DialogResult.No);

                }, this);
            }
        }

        private IAsyncCommand _applyCommand;

        public IAsyncCommand ApplyCommand
        {
            get
            {
                // Changes are written and saved before completion; if Completion is null the
                // dialog stays open.
                return _applyCommand ??= new AsyncCommand(() => {
                    ApplyChanges();

                    // close this dialog as OK to load the entry connections as they were!
                    Completion?.TrySetResult(DialogResult.Ok);
                }, this);
            }
        }

        private IAsyncCommand _cancelCommand;

        public IAsyncCommand CancelCommand
        {
            get
            {
                // Nothing is copied back to the entry, so all edits are dropped.
                return _cancelCommand ??= new AsyncCommand(() => {
                    // close this dialog as NOT_OK
                    Completion?.TrySetResult(DialogResult.Cancel);
                }, this);
            }
        }

        /// <summary>
        /// Compares each of the four edited values with the entry. If any differs, all four are
        /// copied onto the entry and the entry is saved once. For example, toggling only IsFavorite
        /// saves the entry but skips the autostart handling.
        /// </summary>
        private void ApplyChanges()
        {
            IConnectionEntriesModel connectionsEntriesAccess = null;
            var autostartChanged = IsAutostart != _connectionEntry.IsAutostart;
            var toApplyChanges =
                autostartChanged ||
                DoEnableAutoExportOnConnect != _connectionEntry.DeviceSettings.DoEnableAutoExportOnConnect ||
                IsFavorite != _connectionEntry.IsFavorite ||
                DeviceName != _connectionEntry.DeviceName;

            if (toApplyChanges)
            {
                connectionsEntriesAccess = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();

                _connectionEntry.IsAutostart = IsAutostart;
                _connectionEntry.IsFavorite = IsFavorite;
                _connectionEntry.DeviceSettings.DoEnableAutoExportOnConnect = DoEnableAutoExportOnConnect;
                _connectionEntry.DeviceSettings.DeviceName = DeviceName;

                connectionsEntriesAccess.AddOrUpdateEntry(_connectionEntry);
            }

            // autostartChanged implies toApplyChanges, so connectionsEntriesAccess has been
            // fetched by this point.
            if (autostartChanged)
            {
                // update autostart state
                var startedFromShellCheck = IsAutostart;

                // When this entry's autostart is turned off, autostart stays on if any stored
                // entry is still marked. For example, disabling A while B autostarts gives Any()
                // true and HandleAutostart(true). The query runs after the save above.
                if (!startedFromShellCheck)
                {
                    startedFromShellCheck = connectionsEntriesAccess.GetAutostartEntries().Any();
                }

                AutostartManager.HandleAutostart(startedFromShellCheck);
            }
        }

        /// <summary>
        /// Generates a connection entry shortcut on the desktop.
        /// </summary>
        /// <returns>The shortcut which have been created or <see langword="null"/> if none have been created.</returns>
        private static string GenerateShortcut(ConnectionEntry connectionEntry)
        {
            if (connectionEntry == null)
            {
                return default;
            }

            // The entry assembly's path gets a .exe extension in the same folder, e.g. App.dll
            // becomes App.exe.
            var exePath = Assembly.GetEntryAssembly().Location;
            exePath = Path.Combine(Path.GetDirectoryName(exePath), Path.GetFileNameWithoutExtension(exePath) + ".exe");
            // Uses the "-e" switch with the entry Id as the shortcut's command line.
            var arguments = $"-e {connectionEntry.Id}";
            var shortcutName = ViewLocalizationManager.Instance.APP_TITLE;

            // Without a device name the shortcut is named with the application title only;
            // otherwise it becomes "Title - DeviceName".
            if (!string.IsNullOrEmpty(connectionEntry.DeviceName))
            {
                shortcutName += $" - {connectionEntry.DeviceName}";
            }

            // Create shortcut.
            ShortcutManager.AddShortcutToDirectory(Environment.SpecialFolder.DesktopDirectory, exePath, shortcutName, arguments);
            return shortcutName;
        }

        #endregion // Commands
    }
}
