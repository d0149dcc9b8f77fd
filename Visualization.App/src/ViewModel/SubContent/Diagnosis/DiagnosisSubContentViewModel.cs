/*
 * Hosts the diagnosis tab's four sub-pages (errors, quick access, counters, IP cameras) and
 * switches between them by navigation state, creating each child view model on first use and
 * keeping it for reuse. Sidebar visibility is kept in the saved-instance bundle rather than a
 * field, and the selected sub-page is written to the bundle on suspend and read back on resume.
 * For live (non-import) sources, OnCreateAsync subscribes to external-tools settings changes to
 * show or hide the IP cameras menu, and Dispose removes that subscription. OnCreateAsync is
 * expected before use, and OnDestroyAsync at the end, since it tears down the children and then
 * disposes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Common.Settings;
using Common.Util;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.SubContent.Diagnosis.Counters;
using Visualization.App.ViewModel.SubContent.Diagnosis.Errors;
using Visualization.App.ViewModel.SubContent.Diagnosis.IpCamera;
using Visualization.App.ViewModel.SubContent.Diagnosis.QuickAccess;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Diagnosis
{
    /// <summary>
    /// Represents a VM for the "Diagnosis" sub-content.
    /// </summary>
    internal class DiagnosisSubContentViewModel : TabSubContentViewModel, IDisposable, IExtendedLifecycleViewModel
    {
        #region FIELDS

        /// <summary>
        /// Bundle key for sidebar visibility; the value lives in the bundle, so it persists for as
        /// long as that bundle object does.
        /// </summary>
        private const string BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED  = "KEY_SHARED_IS_SIDE_MENU_OPEN";
        /// <summary>
        /// Bundle key holding the selected sub-menu, stored as the int value of the enum.
        /// </summary>
        private const string BUNDLE_KEY_SUB_NAV_STATE               = "DiagnosisSubContentViewModel_NAV";

        /// <summary>
        /// Each child is built lazily by NavigateToSubMenuAsync and reused afterwards; only errors
        /// and counters get OnCreateAsync and OnDestroyAsync, and only errors is disposed in
        /// Dispose.
        /// </summary>
        private ErrorsSubContentViewModel        _errorsSubViewModel;
        private QuickAccessSubContentViewModel   _quickAccessSubViewModel;
        private CountersSubContentViewModel      _countersSubViewModel;
        private IpCamerasSubContentViewModel     _ipCamerasSubViewModel;

        private readonly Bundle      _savedInstanceBundle;

        private bool           _isDisposed;

        private BaseViewModel   _backingFieldSelectedSubViewModel;
        private DiagnosisSubContentNavigationState    _backingFieldCurrentNavigationState;
        private bool            _backingFieldIsIpCamerasMenuVisible;

        private IAsyncCommand<bool>?    _setSidebarVisibilityCommand;
        private IAsyncCommand<DiagnosisSubContentNavigationState>?   _backingFieldNavigateToSubMenuCommand;

        #endregion FIELDS

        #region PROPERTIES

        public bool IsImport { get; }

        public bool IsSidebarVisible
        {
            // With no stored value, the default is !IsImport, so an imported source starts with
            // the sidebar hidden and a live source with it shown.
            get => _savedInstanceBundle.GetBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, !IsImport);
            set
            {
                // Comparing first avoids a bundle write and a change notification when the value
                // is set to what it already is.
                if (IsSidebarVisible == value)
                {
                    return;
                }

                _savedInstanceBundle.PutBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, value);
                this.RaisePropertyChanged(nameof(IsSidebarVisible));
            }
        }

        public BaseViewModel SelectedSubViewModel
        {
            get => _backingFieldSelectedSubViewModel;
            private set => this.SetBackingField(ref _backingFieldSelectedSubViewModel, value);
        }

        public DiagnosisSubContentNavigationState CurrentNavigationState
        {
            get => _backingFieldCurrentNavigationState;
            private set => this.SetBackingField(ref _backingFieldCurrentNavigationState, value);
        }

        public bool IsIpCamerasMenuVisible
        {
            get => _backingFieldIsIpCamerasMenuVisible;
            private set
            {
                // Returns when the value did not change or when the menu becomes visible, so only
                // a true-to-false transition goes on.
                if (!this.SetBackingField(ref _backingFieldIsIpCamerasMenuVisible, value) || value)
                {
                    return;
                }

                // menu disabled => make sure we leave IpCameras submenu
                if (CurrentNavigationState == DiagnosisSubContentNavigationState.IpCameras)
                {
                    // A property setter cannot await, so the switch back to Errors is started
                    // fire-and-forget.
                    TaskUtilities.FireAndForgetSafeAsync(NavigateToSubMenuAsync(DiagnosisSubContentNavigationState.Errors), this);
                }
            }
        }

        public IAsyncCommand<bool> SetSidebarVisibilityCommand
        {
            get
            {
                // Created on first access and cached, so bindings always receive the same command
                // instance.
                _setSidebarVisibilityCommand ??= new AsyncCommand<bool>(isVisible =>
                {
                    IsSidebarVisible = isVisible;
                }, errorHandler: this);

                return _setSidebarVisibilityCommand;
            }
        }

        public IAsyncCommand<DiagnosisSubContentNavigationState> NavigateToSubMenuCommand
        {
            // Does nothing if the target is already selected; otherwise the busy scope is held
            // while navigation runs on the thread pool through Task.Run.
            get => _backingFieldNavigateToSubMenuCommand ?? (_backingFieldNavigateToSubMenuCommand = new AsyncCommand<DiagnosisSubContentNavigationState>(async target =>
            {
                if (CurrentNavigationState == target)
                {
                    return;
                }

                // Disposing this scope, which ends busy mode, happens only after the awaited
                // navigation finishes or throws.
                using var _ = await BusyController.EnterBusyModeAsync().ConfigureAwait(false);

                await Task.Run(async () =>
                {
                    await NavigateToSubMenuAsync(target).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }, errorHandler: this));
        }

        #endregion PROPERTIES

        #region INIT

        [SuppressMessage("Style", "CA1806:Do not ignore method results", Justification = "A constructor can not return a value :)")]
        public DiagnosisSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstance,
                            INavigationController navigationController, IBusyController busyController) :
                                base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
            // The same bundle backs IsSidebarVisible and is handed to every child view model.
            _savedInstanceBundle = savedInstance;

            // IsImport is only set here, so whether the sidebar defaults to open and whether
            // settings are subscribed is fixed for the object's lifetime.
            if (tabSourceInfo is ImportedDataSourceInfo)
            {
                IsImport = true;
            }
        }

        protected override async Task OnResumeAsync(IReadOnlyBundle? savedInstance)
        {
            LogOnResume();
            // RestoreViewState falls back to Errors when reading fails.
            RestoreViewState(savedInstance, out var nextNavigationState);
            await NavigateToSubMenuAsync(nextNavigationState).ConfigureAwait(true);
        }

        protected override async Task OnSuspendAsync(Bundle? saveInstance)
        {
            LogOnSuspend();
            // State is saved before the child is suspended; clearing SelectedSubViewModel
            // afterwards stops the next NavigateToSubMenuAsync from suspending the same child a
            // second time.
            SaveViewState(saveInstance);

            if (SelectedSubViewModel != null)
            {
                await SelectedSubViewModel.OnSuspendAsync();
            }

            SelectedSubViewModel = null;
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

        #endregion INIT

        #region CORE

        /// <summary>
        /// The initial IP cameras visibility is read right after subscribing, so later settings
        /// changes are caught by the handler.
        /// </summary>
        public Task OnCreateAsync()
        {
            if (!IsImport)
            {
                var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                appSettings.OnExternalToolsSettingsChanged += AppSettings_OnExternalToolsSettingsChanged;
                IsIpCamerasMenuVisible = appSettings.ExternalToolsSettings.IsVideoStreamsFeatureEnabled;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the errors and counters children were created with OnCreateAsync, so only they get
        /// OnDestroyAsync before Dispose.
        /// </summary>
        public async Task OnDestroyAsync()
        {
            if (_errorsSubViewModel != null)
            {
                await _errorsSubViewModel.OnDestroyAsync().ConfigureAwait(false);
            }

            if (_countersSubViewModel != null)
            {
                await _countersSubViewModel.OnDestroyAsync();
            }

            Dispose();
        }

        #endregion CORE

        #region PRIVATE

        private void RestoreViewState(IReadOnlyBundle? savedInstance, out DiagnosisSubContentNavigationState currentNavigationState)
        {
            try
            {
                // Any exception while reading, from either the bundle or the key, ends in the
                // catch, which selects Errors.
                var navStateAsInt           = savedInstance.GetInt(BUNDLE_KEY_SUB_NAV_STATE, (int) DiagnosisSubContentNavigationState.Errors);
                // The cast does not check the value; in NavigateToSubMenuAsync, any value other
                // than Errors, QuickAccessTools or Counters takes the final branch and opens IP
                // cameras.
                currentNavigationState      = (DiagnosisSubContentNavigationState) navStateAsInt;
            }
            catch (Exception e)
            {
                Logger.Warn($"[{nameof(DiagnosisSubContentViewModel)}.{nameof(RestoreViewState)}] Failed to restore view state", e);
                currentNavigationState = DiagnosisSubContentNavigationState.Errors;
            }
        }

        private void SaveViewState(Bundle? saveInstance)
        {
            try
            {
                // Failures are only logged, so a suspend still completes and the next resume falls
                // back to Errors.
                saveInstance.PutInt(BUNDLE_KEY_SUB_NAV_STATE, (int) CurrentNavigationState);
            }
            catch (Exception e)
            {
                Logger.Warn($"[{nameof(DiagnosisSubContentViewModel)}.{nameof(SaveViewState)}] Failed to save view state", e);
            }
        }

        /// <summary>
        /// Sets the state first, suspends the current child, selects or creates the target child,
        /// then resumes it.
        /// </summary>
        private async Task NavigateToSubMenuAsync(DiagnosisSubContentNavigationState targetState)
        {
            CurrentNavigationState = targetState;

            if (SelectedSubViewModel != null)
            {
                await SelectedSubViewModel.OnSuspendAsync().ConfigureAwait(false);
            }

            if (targetState == DiagnosisSubContentNavigationState.Errors)
            {
                // OnCreateAsync runs only on first creation; later visits just reuse the existing
                // instance.
                if (_errorsSubViewModel == null)
                {
                    _errorsSubViewModel = new ErrorsSubContentViewModel(TabSourceInfo, _savedInstanceBundle, NavigationController, BusyController);
                    await _errorsSubViewModel.OnCreateAsync().ConfigureAwait(false);
                }

                SelectedSubViewModel = _errorsSubViewModel;
            }
            else if (targetState == DiagnosisSubContentNavigationState.QuickAccessTools)
            {
                _quickAccessSubViewModel ??= new QuickAccessSubContentViewModel(TabSourceInfo, _savedInstanceBundle, NavigationController, BusyController);
                SelectedSubViewModel = _quickAccessSubViewModel;
            }
            else if (targetState == DiagnosisSubContentNavigationState.Counters)
            {
                if (_countersSubViewModel == null)
                {
                    _countersSubViewModel = new CountersSubContentViewModel(TabSourceInfo, _savedInstanceBundle, NavigationController, BusyController);
                    await _countersSubViewModel.OnCreateAsync().ConfigureAwait(false);
                }

                SelectedSubViewModel = _countersSubViewModel;
            }
            else
            {
                // Reached by IpCameras and by every state not matched above.
                _ipCamerasSubViewModel ??= new IpCamerasSubContentViewModel(TabSourceInfo, _savedInstanceBundle, NavigationController, BusyController);
                SelectedSubViewModel = _ipCamerasSubViewModel;
            }

            // Runs on every navigation, including a return to an already-created child.
            await SelectedSubViewModel.OnResumeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on every external-tools settings change and re-reads the flag;
        /// IsIpCamerasMenuVisible ignores values that did not change.
        /// </summary>
        private void AppSettings_OnExternalToolsSettingsChanged()
        {
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            IsIpCamerasMenuVisible = settings.ExternalToolsSettings.IsVideoStreamsFeatureEnabled;
        }

        #endregion PRIVATE

        #region IDisposable

        /// <summary>
        /// The _isDisposed flag makes repeat calls return at once, including Dispose after
        /// OnDestroyAsync.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            _errorsSubViewModel?.SafeDispose();

            // Same condition as the subscription in OnCreateAsync, so the handler is only removed
            // where it was added.
            if (!IsImport)
            {
                var appSettingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
                appSettingsModel.AppSettings.OnExternalToolsSettingsChanged -= AppSettings_OnExternalToolsSettingsChanged;
            }
        }

        #endregion IDisposable
    }
}
