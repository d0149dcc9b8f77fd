/*
 * Shows a warning about an index-based cache mismatch that first names the connection string and
 * switches to the device name once the data source with the given connection id is live. The
 * dialog subscribes to data source events in its constructor and unsubscribes on suspend. The name
 * is resolved either right away or in OnDataSourceAddedAsync, and the _isUpdated flag, guarded by
 * its lock, lets the text switch happen at most once.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.Dialog.DialogService
{
    class ConfirmIndexBasedCacheMismatchDialogViewModel : GenericDialogViewModel, IDataSourceAsyncEventListener
    {
        #region Fields

        private readonly string? _connectionId;
        private readonly string _connectionString;
        private bool _isUpdated;
        private readonly object _isUpdatedLock = new object();

        #endregion

        public ConfirmIndexBasedCacheMismatchDialogViewModel(string? connectionId, string connectionString)
            : base(
                ViewLocalizationManager.Instance.TXT_HINT,
                Severity.Warning,
                ViewLocalizationManager.Instance.TXT_HINT_INDEX_BASED_CACHE_MISMATCH(connectionString),
                MessageBoxButton.OK)
        {
            _connectionId = connectionId;
            _connectionString = connectionString;

            // Subscribing before the first lookup means a source added right after the check still
            // arrives as an event, and the lock keeps both paths from rewriting the text.
            SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);

            lock (_isUpdatedLock)
            {
                if (!_isUpdated && TryGetDeviceNameOrFallback(out var deviceName))
                {
                    Description = ViewLocalizationManager.Instance.TXT_HINT_INDEX_BASED_CACHE_MISMATCH(deviceName);
                    _isUpdated = true;
                }
            }
        }

        public override async Task OnSuspendAsync()
        {
            await base.OnSuspendAsync();

            SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
        }

        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            lock (_isUpdatedLock)
            {
                // Events for other sources are ignored, and once the text has been updated, later
                // events change nothing.
                if (!_isUpdated && eventArgs.SourceInfo.SourceId == _connectionId &&
                    TryGetDeviceNameOrFallback(out var deviceName))
                {
                    Description = ViewLocalizationManager.Instance.TXT_HINT_INDEX_BASED_CACHE_MISMATCH(deviceName);
                    _isUpdated = true;
                }
            }

            return Task.FromResult(true);
        }

        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        #region Private Methods


        /// <summary>
        /// Sets name to the connection string and returns false when the id is blank, the source is
        /// not live, or it has no name. Only a resolved name returns true and replaces the
        /// fallback.
        /// </summary>
        private bool TryGetDeviceNameOrFallback(out string name)
        {
            if (string.IsNullOrWhiteSpace(_connectionId))
            {
                name = _connectionString;
                return false;
            }

            name = _connectionString;
            var result = false;

            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            if (dataSourceManager.GetLiveDataSourceInfos().Any(x => x.SourceId == _connectionId))
            {
                var sourceName = dataSourceManager.GetSourceName(_connectionId);
                if (sourceName != null)
                {
                    name = sourceName.Name;
                    result = true;
                }
            }

            return result;
        }


        #endregion
    }
}
