/*
 * Backs one row of the connections list, wrapping a stored ConnectionEntry. Assigning the entry,
 * in the constructor or in ReloadConnectionEntry, updates the controller type and connection
 * method and raises change notifications for every property that reads through the entry. The
 * delete and toggle-favorite commands work on the stored entry, then deselect the row and raise
 * ListUpdateNeeded so the owning list can rebuild. GetConnectSettings turns the entry into connect
 * settings through IConnectionEstablishmentModel. CheckIsCacheDeletionPossible is static and is
 * also used by the settings dialog to block deletion while a connection sharing the cache key is
 * open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.ViewModel;
using Common.Exceptions;
using Communication.Common.Caching;
using Communication.Common.Api.Requests;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Connections.Dao;
// the connect settings, not the stored record of the same name in Connections.Dao
using ConnectionSettings = Visualization.App.Model.ConnectionEstablishment.ConnectionSettings;
using Visualization.App.View.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Generic;
using CacheKey = Visualization.App.Model.Connections.Dao.CacheKey;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// View Model for ConnectionEntry
    /// </summary>
    /// <remarks>Is intended to push the context view (<see cref="ConnectScreen"/>) into an connecting state.</remarks>
    internal class ConnectionEntryViewModel : AbstractConnectionEntryViewModel, IConnectionsListEntryViewModel
    {
        #region Fields

        /// <summary>
        /// Replaced only through the private ConnectionEntry setter, so derived notifications
        /// always follow a change.
        /// </summary>
        private ConnectionEntry _connectionEntry;

        #endregion // Fields

        #region Constructor

        public ConnectionEntryViewModel(ConnectionEntry connectionEntry, OnSelectionChanged onSelectionChangedCallback)
            : base(onSelectionChangedCallback)
        {
            ConnectionEntry = connectionEntry;
        }

        #endregion // Constructor

        #region LoadingConnectionViewModel Members

        /// <summary>
        /// Raised after a delete confirmed with Ok or after a favorite toggle, once the row has
        /// been deselected.
        /// </summary>
        public event EventHandler ListUpdateNeeded;

        public ConnectionEntry ConnectionEntry
        {
            get => _connectionEntry;
            private set
            {
                // Runs only when SetBackingField reports a new value. ConnectionMethod falls back
                // to Legacy when the entry or its ConnectionSettings is null.
                if (SetBackingField(ref _connectionEntry, value))
                {
                    ControllerType = _connectionEntry.BoilerControllerType;
                    ConnectionMethod = ConnectionEntry?.ConnectionSettings?.ConnectionType ?? ConnectionType.Legacy;

                    // These properties have no backing fields and read through the entry, so
                    // bindings must be told to re-read them.
                    RaisePropertyChanged(nameof(GuiConnectionString));
                    RaisePropertyChanged(nameof(IsFavorite));
                    RaisePropertyChanged(nameof(IsAutostart));
                    RaisePropertyChanged(nameof(DoEnableAutoExportOnConnect));
                    RaisePropertyChanged(nameof(PlantName));
                    RaisePropertyChanged(nameof(Permission));
                }
            }
        }

        /// <summary>
        /// Both IP types use the same Ethernet label followed by the entry's string form. Legacy
        /// shows the serial port instead, e.g. the serial label plus " COM3". Any other type gives
        /// the unlocalized "Unknown Connection Type".
        /// </summary>
        public string GuiConnectionString
        {
            get
            {
                var connectionString = "Unknown Connection Type";

                switch (ConnectionEntry.ConnectionSettings.ConnectionType)
                {
                    case ConnectionType.IpOverNetwork:
                        connectionString = $"{ViewLocalizationManager.Instance.TXT_ETHERNET} {ConnectionEntry}";
                        break;
                    case ConnectionType.IpDirect:
                        connectionString = $"{ViewLocalizationManager.Instance.TXT_ETHERNET} {ConnectionEntry}";
                        break;
                    case ConnectionType.LegacyOverEthernet:
                        connectionString = $"{ViewLocalizationManager.Instance.TXT_SERIAL_OVER_ETHERNET} {ConnectionEntry}";
                        break;
                    case ConnectionType.Legacy:
                        connectionString = ViewLocalizationManager.Instance.TXT_SERIAL + " " + ConnectionEntry.ConnectionSettings.SerialPort;
                        break;
                }

                return connectionString;
            }
        }

        /// <summary>
        /// The setter changes only the in-memory entry and raises a notification; it does not save.
        /// ToggleFavoriteCommand is the path that persists the favorite flag.
        /// </summary>
        public bool IsFavorite
        {
            get => ConnectionEntry.IsFavorite;
            set
            {
                if (ConnectionEntry.IsFavorite == value)
                {
                    return;
                }

                ConnectionEntry.IsFavorite = value;

                RaisePropertyChanged(nameof(IsFavorite));
            }
        }

        /// <summary>
        /// Like IsFavorite, this changes only the in-memory entry without saving it or touching the
        /// autostart handling.
        /// </summary>
        public bool IsAutostart
        {
            get => ConnectionEntry.IsAutostart;
            set
            {
                if (ConnectionEntry.IsAutostart == value)
                {
                    return;
                }

                ConnectionEntry.IsAutostart = value;

                RaisePropertyChanged(nameof(IsAutostart));
            }
        }

        /// <summary>
        /// Read-only. Changes to it are announced only when a new entry is assigned.
        /// </summary>
        public bool DoEnableAutoExportOnConnect => ConnectionEntry.DeviceSettings.DoEnableAutoExportOnConnect;

        public string PlantName => ConnectionEntry.DeviceName;

        public Permission Permission => ConnectionEntry.Permission;

        #region Connect

        /// <inheritdoc/>
        public override ConnectionSettings GetConnectSettings()
        {
            // Returns null when no entry is assigned; otherwise the establishment model builds the
            // settings from the entry.
            var entry = ConnectionEntry;

            return entry != null
                ? SimpleIoc.Default
                    .GetInstance<IConnectionEstablishmentModel>()
                    .GetConnectionSettingsFromEntry(entry)
                : null;
        }

        #endregion // Connect

        #endregion

        #region IAsyncViewModel Support

        /// <summary>
        /// This row holds no state that needs loading or saving when it is resumed or suspended.
        /// </summary>
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }
        #endregion // IAsyncViewModel Support

        /// <summary>
        /// Reloads the assigned <see cref="IConnectionEntriesModel"/> and updates the assigned items properties accordingly.
        /// </summary>
        /// <returns>
        /// Returns <see langword="true"/> if the entry could be processed a new.
        /// Otherwise <see langword="false"/> will be returned.
        /// </returns>
        public bool ReloadConnectionEntry()
        {
            // The entry is looked up again by the current entry's Id. When nothing is found, the
            // error is logged, the old entry is kept and false is returned.
            var model = SimpleIoc
                .Default
                .GetInstance<IConnectionEntriesModel>();

            var entry = model.GetEntryById(_connectionEntry.Id);

            if (entry == null)
            {
                Logger.Error($"[{nameof(ConnectionEntryViewModel)}.{nameof(ReloadConnectionEntry)}] Entry was null!");
                return false;
            }

            // Assigning through the setter refreshes ControllerType, ConnectionMethod and the
            // dependent bindings.
            ConnectionEntry = entry;
            
            return true;
        }

        #region Commands

        private IAsyncCommand _deleteConnectionCommand;

        /// <summary>
        /// Deletes a connection.
        /// </summary>
        /// <remarks>Will also delete all connection files including caches (if any)</remarks>
        public IAsyncCommand DeleteConnectionCommand
        {
            get
            {
                // Flow: run the cache-key guard, ask the user which parts to delete, delete the
                // chosen cache directories, then optionally delete the entry, and finally deselect
                // the row and notify the list.
                return _deleteConnectionCommand ??= new AsyncCommand(async () =>
                {
                    // This check fails while an open connection shares the entry's cache key; only
                    // a warning is shown.
                    if (!CheckIsCacheDeletionPossible(ConnectionEntry))
                    {
                        var errorTitle =
                            ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE;
                        var errorMessage =
                            ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG;


                        var warningVmToDisplay = GenericDialogViewModel.FromWarning(errorTitle, errorMessage).Build();
                        await DialogController.ShowDialogAsync(warningVmToDisplay).ConfigureAwait(false);

                        return;
                    }

                    var dialogVm = new DeleteConnectionDialogViewModel { ShowIsAutostartWarning = ConnectionEntry.IsAutostart };
                    // ConfigureAwait(true) resumes on the captured context. The code after it sets
                    // IsSelected and raises ListUpdateNeeded.
                    var result = await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(true);

                    // Any result other than Ok leaves everything untouched, including the
                    // selection.
                    if (result == ZENROVEX.MVVM.Navigation.DialogResult.Ok)
                    {
                        // Clear cache (if wanted)
                        if ((ConnectionEntry.CacheKey != default && dialogVm.DeleteBoilerData) || dialogVm.DeleteSchema || dialogVm.DeleteTrendConfiguration)
                        {
                            // Cache deletion runs when boiler data is chosen and the entry has a
                            // cache key, or when schema or trend configuration is chosen whether
                            // or not a key exists.
                            try
                            {
                                // If the stored key cannot be converted, no directory is deleted
                                // and the flow continues to the entry deletion. The flags are
                                // passed in the order boiler data, trend configuration, schema.
                                var cacheKey = CacheKey.ToConnectionCacheKey(ConnectionEntry.CacheKey);

                                if (cacheKey != null)
                                {
                                    CommunicationCacheManager.DeleteDirectory(
                                        cacheKey.Value,
                                        dialogVm.DeleteBoilerData,
                                        dialogVm.DeleteTrendConfiguration,
                                        dialogVm.DeleteSchema
                                    );
                                }

                            }
                            catch (Exception ex)
                            {
                                // Any failure shows an error dialog and returns. The entry is then
                                // neither deleted nor deselected, and the list is not notified.
                                var locMan = ViewLocalizationManager.Instance;
                                var errorTitle = locMan.TXT_DIAG_DELETE_CONNECTION_TITLE;
                                var errorMessage = locMan.TXT_DIAG_DELETE_CONNECTION_ERROR_MSG;

                                var dialogBuilder = GenericDialogViewModel
                                    .FromError(errorTitle, errorMessage)
                                    .SetException(ex)
                                    .SetSeverity(Severity.Exception);

                                // For a CacheDeletionException that names a directory, the
                                // directory and the inner message (or the exception's own message)
                                // are added as details, and the severity becomes Error instead of
                                // Exception.
                                if (ex is CacheDeletionException cacheDeletionException && !string.IsNullOrWhiteSpace(cacheDeletionException.Directory))
                                {
                                    var details = $"{locMan.TXT_DIRECTORY}: {cacheDeletionException.Directory}{Environment.NewLine}";
                                    details += $"{locMan.ERROR_MESSAGE}: {cacheDeletionException.InnerException?.Message ?? cacheDeletionException.Message}";

                                    dialogBuilder.SetDetails(details);
                                    dialogBuilder.SetSeverity(Severity.Error);
                                }

                                await DialogController.ShowDialogAsync(dialogBuilder.Build()).ConfigureAwait(false);

                                return;
                            }
                        }

                        // Delete the connection entry (if wanted)
                        if (dialogVm.DeleteEntry)
                        {
                            // A failed database delete is only logged; the row is still deselected
                            // and the list is still notified.
                            if (!SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().DeleteEntry(ConnectionEntry))
                            {
                                // Error deleting connection?
                                Logger.Error($"[{nameof(DeleteConnectionCommand)}] Failed to remove entry from local database.");
                            }
                        }

                        // Revert back selection 
                        IsSelected = false;

                        // Update List
                        ListUpdateNeeded?.Invoke(this, EventArgs.Empty);
                    }
                }, this);
            }
        }

        private IAsyncCommand _toggleFavoriteCommand;

        public IAsyncCommand ToggleFavoriteCommand
        {
            get
            {
                // The flag is flipped on the entry directly and saved at once. No IsFavorite
                // notification is raised here, so the displayed state follows from the list
                // update.
                return _toggleFavoriteCommand ??= new AsyncCommand(() =>
                {
                    var connectionEntriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();

                    ConnectionEntry.IsFavorite = !ConnectionEntry.IsFavorite;
                    connectionEntriesModel.AddOrUpdateEntry(ConnectionEntry);
                    
                    // Revert back selection
                    IsSelected = false;

                    // Update List
                    ListUpdateNeeded?.Invoke(this, EventArgs.Empty);

                }, this);
            }
        }
        #endregion // Commands

        /// <summary>
        /// Indicates if the specified <paramref name="connectionEntry"/> can be deleted.
        /// </summary>
        /// <remarks>
        /// Can't delete to a connection if a connection with the same cache key is already open.
        /// </remarks>
        /// <param name="connectionEntry"></param>
        /// <returns>
        /// Returns <see langword="true"/> if <paramref name="connectionEntry"/>'s cache can be deleted.
        /// Otherwise <see langword="false"/> will be returned.
        /// <para/>
        /// <b>ATTENTION:</b> <see langword="true"/> is returned as well for <paramref name="connectionEntry"/> == null.
        /// </returns>
        public static bool CheckIsCacheDeletionPossible(ConnectionEntry connectionEntry)
        {
            // A null entry or an entry with a default cache key has no cache to protect, so
            // deletion is allowed.
            if (connectionEntry?.CacheKey == default)
            {
                // No Cache Key available!
                return true;
            }

            var entryCacheKey = CacheKey.ToConnectionCacheKey(connectionEntry.CacheKey);

            // A stored key that does not convert to a connection cache key is treated the same as
            // having no key.
            if (!entryCacheKey.HasValue)
            {
                return true;
            }

            // Checks the manager's open connections, ignoring their dictionary keys. The first
            // connection whose cache key equals the entry's key blocks deletion.
            foreach ((string _, IBoilerConnection value) in SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().AvailableConnections)
            {
                var cacheKey = value.CacheKey;

                if (cacheKey == entryCacheKey.Value)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
