/*
 * Runs the home tab. It keeps an ordered list of page view models: the dashboard first, then one
 * per schema page of the tab's schema source. It tracks the selected page with a 1-based index
 * used for previous/next navigation, and exposes commands that create, edit, rename, delete,
 * import and export schema pages. OnResumeAsync builds the pages, subscribes to data-source and
 * schema events, creates the multi-source-mode subject, resumes the components and reselects the
 * saved page; OnSuspendAsync tears these down in the same reverse order and stores the index and
 * mode in the bundle. Schema page add and remove events keep the page list, counters and selection
 * in step, and the available-components collection is shared with WPF bindings under one lock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Data;
using GalaSoft.MvvmLight.Ioc;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Microsoft.Win32;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.IO;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Model.SystemSchema.Source;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Helper;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.ViewState;
using Visualization.App.ViewModel.SubContent.Home.Dashboard;
using Visualization.App.ViewModel.SubContent.Home.Schema;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Visualization.App.Utils;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.Progress;
using Common.Rx;
using Common.Util;

namespace Visualization.App.ViewModel.SubContent.Home
{
    /// <summary>
    /// View model for the home tab sub content.
    /// </summary>
    internal class HomeSubContentViewModel : TabSubContentViewModel, Schema.IHomeTabPageHost,
        IExtendedLifecycleViewModel
    {
        /// <summary>
        /// Bundle key for the 1-based CurrentPageIndex, written by SaveViewState and read back by
        /// RestoreViewState on the next resume.
        /// </summary>
        private const string BUNDLE_KEY_SELECTED_PAGE_INDEX = nameof(HomeSubContentViewModel) + "_SelectedPageIndex";
        /// <summary>
        /// Bundle key for IsMultiSourceMode; restoring it goes through the property setter, so it
        /// is pushed into the multi-source subject.
        /// </summary>
        private const string BUNDLE_KEY_IS_MULTI_SOURCE_MODE = nameof(HomeSubContentViewModel) + "_IsMultiSourceMode";
        /// <summary>
        /// Prefix under which ComponentViewStateUtil stores and restores per-component view state
        /// when ReplaceAvailableValues swaps the component set.
        /// </summary>
        private const string BUNDLE_KEY_COMPONENTS_PREFIX = nameof(HomeSubContentViewModel);

        #region Fields

        /// <summary>
        /// Resolved once in the constructor from the tab's connection and only handed to the
        /// dashboard page view model.
        /// </summary>
        private readonly string _connectionId;
        private readonly ISystemSchemaSource _schemaSource;
        /// <summary>
        /// Exists only between SetupReactiveSubjects and DisposeReactiveSubjects; the multi-source
        /// property setters use ?. on it, so changes made while it is null are not pushed anywhere.
        /// </summary>
        private Subject<MultiModeData>? _toggleIsMultiSourceModeSubject;
        private IDisposable? _toggleIsMultiSourceModeSubscription;

        /// <summary>
        /// After LoadPagesAsync, position 0 holds the dashboard and later positions hold schema
        /// pages in schema order, with pages added at runtime appended. CurrentPageIndex is always
        /// position + 1. Schema events and background tasks touch this list, so every read and
        /// write goes through _pagesLock.
        /// </summary>
        private readonly List<AbstractPageViewModel> _pages = new List<AbstractPageViewModel>();
        private readonly object _pagesLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public HomeSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstance,
            INavigationController navigationController, IBusyController busyController)
            : base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
            // The schema source is looked up by the tab's source id; commands, page creation and
            // schema event subscriptions all go through it.
            var schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();
            _schemaSource = schemaModel.GetSchemaSource(tabSourceInfo.SourceId);

            // The same source id selects the connection, whose id is kept for the dashboard page.
            var connectionsManager = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();
            var connection = connectionsManager.GetConnection(tabSourceInfo.SourceId);

            var connectionInfo = connection.ConnectionInfo;
            _connectionId = connectionInfo.ConnectionId;
        }

        #endregion

        #region MVVM Overrides

        /// <inheritdoc />
        protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            // Pages must be loaded first, because SelectPageAsync at the end only accepts view
            // models already in _pages.
            LogOnResume();

            await LoadPagesAsync().ConfigureAwait(false);

            // SubscribeToDataSourceEvents sets IsMultiSourceModeAvailable before the subject
            // exists, so that first value is stored but not pushed; only changes made after
            // SetupReactiveSubjects reach OnIsMultiSourceModeChanged.
            SubscribeToDataSourceEvents(true);
            SubscribeToSchemaEvents(true);
            SetupReactiveSubjects();

            // Resume available components
            Task[] componentTasks;
            // The collection can be replaced from another thread by ReplaceAvailableValues, so the
            // resume tasks are started from a snapshot taken under the lock and awaited outside
            // it.
            lock (_availableComponentsLock)
            {
                componentTasks =
                    AvailableComponents
                        .Select(x => x.OnResumeAsync())
                        .ToArray();
            }
            await Task.WhenAll(componentTasks).ConfigureAwait(false);
            
            // The stored index is 1-based and GetPageViewModel(int) clamps it, so a stale value
            // such as 5 with only 3 pages selects the last page, and 0 (missing key) selects the
            // dashboard.
            var selectedPageIndex = RestoreViewState(savedInstance);
            var selectedPageViewModel = GetPageViewModel(selectedPageIndex);
            await SelectPageAsync(selectedPageViewModel).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override async Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();

            // The selected page is suspended before the components, and the teardown below runs in
            // the reverse order of OnResumeAsync.
            var currentPageVm = SelectedPage;
            if (currentPageVm != null)
            {
                await currentPageVm.OnSuspendAsync().ConfigureAwait(false);
            }

            // Suspend available components
            Task[] componentTasks;
            lock (_availableComponentsLock)
            {
                componentTasks =
                    AvailableComponents
                        .Select(x => x.OnSuspendAsync())
                        .ToArray();
            }
            await Task.WhenAll(componentTasks).ConfigureAwait(false);

            // Disposing the subject first means the property changes still possible during the
            // rest of suspension are not pushed to OnIsMultiSourceModeChanged.
            DisposeReactiveSubjects();
            SubscribeToSchemaEvents(false);
            SubscribeToDataSourceEvents(false);

            // Saved while CurrentPageIndex and IsMultiSourceMode still describe the page the user
            // was on; clearing SelectedPage below does not change CurrentPageIndex.
            SaveViewState(saveInstance);

            // The setter detaches the page's event handlers, resets the view state to Dashboard
            // and the page name to empty.
            SelectedPage = null;

            // The list is rebuilt from the schema by LoadPagesAsync on the next resume.
            lock (_pagesLock)
            {
                _pages.Clear();
            }
        }

        /// <inheritdoc />
        public override async Task<bool> HandleNavigateAsync(INavigationState destination)
        {
            // Only the base decision matters: the result of the base navigation handling is passed
            // through unchanged.
            if (!await base.HandleNavigateAsync(destination)
                .ConfigureAwait(true))
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override SubContentNavigationStateEnum NavigationState =>
            SubContentNavigationStateEnum.Home;

        #endregion

        #region Ui Actions

        /// <inheritdoc />
        public Task OnCreateAsync()
        {
            // EnableCollectionSynchronization is run on the UI thread so WPF can read
            // AvailableComponents while background code changes it, as long as every writer locks
            // _availableComponentsLock.
            ExecuteOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(AvailableComponents, _availableComponentsLock);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task OnDestroyAsync()
        {
            // C# does not allow await inside a lock, so the pages are copied under the lock and
            // destroyed from the copy.
            List<AbstractPageViewModel> pages;
            lock (_pagesLock)
            {
                pages = _pages.ToList();
            }

            foreach (var page in pages)
            {
                // Only pages that implement IExtendedLifecycleViewModel get OnDestroyAsync; other
                // page types are passed over.
                switch (page)
                {
                    case IExtendedLifecycleViewModel extendedVm:
                        await extendedVm.OnDestroyAsync().ConfigureAwait(false);
                        break;
                }
            }
        }

        #endregion

        #region Properties

        #region Search Term Filter

        private string _backingFieldComponentSearchTerm;

        /// <inheritdoc />
        public string ComponentSearchTerm
        {
            get => _backingFieldComponentSearchTerm;
            // Setting the term only stores it; items are filtered when SearchCommand runs or when
            // ReplaceAvailableValues brings in new components.
            set => SetBackingField(ref _backingFieldComponentSearchTerm, value, nameof(ComponentSearchTerm));
        }

        #endregion

        #region View State

        /// <summary>
        /// Only written by UpdateViewStateProperty: Dashboard for no page or the dashboard page,
        /// otherwise Edit or Preview from the page's edit mode.
        /// </summary>
        private HomeContentViewState _backingFieldCurrentViewState;

        /// <inheritdoc />
        public HomeContentViewState CurrentViewState
        {
            get => _backingFieldCurrentViewState;
            private set => SetBackingField(ref _backingFieldCurrentViewState, value, nameof(CurrentViewState));
        }

        #endregion

        #region Pages

        #region Current Page

        private AbstractPageViewModel? _backingFieldSelectedPage;

        /// <inheritdoc />
        public AbstractPageViewModel? SelectedPage
        {
            get => _backingFieldSelectedPage;
            private set
            {
                // Assigning the same page again returns here, so its handlers are never attached
                // twice.
                if (_backingFieldSelectedPage == value)
                {
                    return;
                }

                // The old page's handlers are removed before the swap so its later edit,
                // navigation-suppression or name changes no longer update this view model.
                if (_backingFieldSelectedPage != null)
                {
                    _backingFieldSelectedPage.OnEditStateChanged -= CurrentPageOnEditStateChanged;
                    _backingFieldSelectedPage.OnDoSuppressNavigationChanged -= CurrentPageOnSuppressNavigationChanged;
                    _backingFieldSelectedPage.OnPageNameChanged -= CurrentPageOnNameChanged;
                }
                
                _backingFieldSelectedPage = value;

                if (_backingFieldSelectedPage != null)
                {
                    _backingFieldSelectedPage.OnEditStateChanged += CurrentPageOnEditStateChanged;
                    _backingFieldSelectedPage.OnDoSuppressNavigationChanged += CurrentPageOnSuppressNavigationChanged;
                    _backingFieldSelectedPage.OnPageNameChanged += CurrentPageOnNameChanged;
                }
                
                // The derived properties are recomputed from the new page; a null page gives
                // Dashboard, no suppression and an empty name.
                UpdateViewStateProperty();
                DoSuppressPageNavigation = value?.DoSuppressPageNavigation ?? false;
                CurrentPageName = value?.PageName ?? string.Empty;
                RaisePropertyChanged();
            }
        }
        
        /// <summary>
        /// Starts at 1 because the dashboard alone counts as one page; LoadPagesAsync and the
        /// schema page events set the real count.
        /// </summary>
        private int _backingFieldTotalPagesCount = 1;

        /// <inheritdoc />
        public int TotalPagesCount
        {
            get => _backingFieldTotalPagesCount;
            private set
            {
                // SetBackingField reports whether the value changed; only then are the two
                // computed navigation flags raised, since they depend on this count.
                if (SetBackingField(ref _backingFieldTotalPagesCount, value, nameof(TotalPagesCount)))
                {
                    RaisePropertyChanged(nameof(CanNavigateNext));
                    RaisePropertyChanged(nameof(CanNavigatePrevious));
                }
            }
        }

        /// <summary>
        /// 1-based, with 1 meaning the dashboard; SelectPageAsync and OnSchemaPageRemoved keep it
        /// equal to the selected page's position + 1.
        /// </summary>
        private int _backingFieldCurrentPageIndex = 1;

        /// <inheritdoc />
        public int CurrentPageIndex
        {
            get => _backingFieldCurrentPageIndex;
            private set
            {
                if (SetBackingField(ref _backingFieldCurrentPageIndex, value, nameof(CurrentPageIndex)))
                {
                    RaisePropertyChanged(nameof(CanNavigateNext));
                    RaisePropertyChanged(nameof(CanNavigatePrevious));
                }
            }
        }
        
        /// <inheritdoc />
        public bool CanNavigateNext => CurrentPageIndex < TotalPagesCount;

        /// <inheritdoc />
        public bool CanNavigatePrevious => CurrentPageIndex > 1;
        
        #endregion

        #region Multi Source Mode

        private bool _backingFieldIsMultiSourceModeAvailable;

        /// <inheritdoc />
        public bool IsMultiSourceModeAvailable
        {
            get => _backingFieldIsMultiSourceModeAvailable;
            set
            {
                // Each change pushes the new availability together with the current mode; the
                // subscription in SetupReactiveSubjects drops pairs whose IsAvailableAndEnabled
                // value did not change.
                if (SetBackingField(ref _backingFieldIsMultiSourceModeAvailable, value, nameof(IsMultiSourceModeAvailable)))
                {
                    _toggleIsMultiSourceModeSubject?.OnNext(new MultiModeData(value, IsMultiSourceMode));
                }
            }
        }

        private bool _backingFieldIsMultiSourceMode;

        /// <inheritdoc />
        public bool IsMultiSourceMode
        {
            get => _backingFieldIsMultiSourceMode;
            set
            {
                if (SetBackingField(ref _backingFieldIsMultiSourceMode, value, nameof(IsMultiSourceMode)))
                {
                    // Same pairing as for availability, with the new mode value and the current
                    // availability.
                    _toggleIsMultiSourceModeSubject?.OnNext(new MultiModeData(IsMultiSourceModeAvailable, value));
                }
            }
        }

        #endregion

        #region Loading Values Flags

        private bool _backingFieldIsLoadingAvailableComponents;

        /// <inheritdoc />
        public bool IsLoadingAvailableComponents
        {
            get => _backingFieldIsLoadingAvailableComponents;
            // Set from outside through UpdateIsLoadingAvailableValuesFlag.
            private set => SetBackingField(ref _backingFieldIsLoadingAvailableComponents, value, nameof(IsLoadingAvailableComponents));
        }

        #endregion

        #region Page Navigation Suppression

        private bool _backingFieldDoSuppressPageNavigation;

        /// <inheritdoc />
        public bool DoSuppressPageNavigation
        {
            get => _backingFieldDoSuppressPageNavigation;
            // Mirrors the selected page's DoSuppressPageNavigation, refreshed on page change and
            // on the page's suppression event.
            protected set => SetBackingField(ref _backingFieldDoSuppressPageNavigation, value, nameof(DoSuppressPageNavigation));
        }

        #endregion

        #region Page Name

        private string _backingFieldPageName = string.Empty;

        /// <inheritdoc />
        public string CurrentPageName
        {
            get => _backingFieldPageName;
            // A null name is stored as an empty string so bindings never receive null.
            protected set => SetBackingField(ref _backingFieldPageName, value ?? string.Empty, nameof(CurrentPageName));
        }

        #endregion

        #endregion

        #region Available Values

        /// <inheritdoc />
        public RangedObservableCollection<ComponentsCollectionViewModel> AvailableComponents { get; } =
            new RangedObservableCollection<ComponentsCollectionViewModel>();
        
        /// <summary>
        /// Guards AvailableComponents for both this class and WPF, because OnCreateAsync registers
        /// it for collection synchronization.
        /// </summary>
        private readonly object _availableComponentsLock = new object();

        #endregion

        #endregion

        #region Commands

        #region Search

        private IAsyncCommand? _backingFieldSearchCommand;

        /// <inheritdoc />
        public IAsyncCommand SearchCommand =>
            _backingFieldSearchCommand ??= new AsyncCommand(async () =>
            {
                // Filtering runs on the thread pool so large component trees don't block the UI;
                // ConfigureAwait(true) brings the command back to the captured context.
                await Task.Run(() => FilterAvailableItemsBySearchTerm(ComponentSearchTerm))
                    .ConfigureAwait(true);
            }, this);

        /// <summary>
        /// Used to filter the available items according to a user's input.
        /// </summary>
        /// <param name="filterTerm">The term to filter items by.</param>
        private void FilterAvailableItemsBySearchTerm(string filterTerm)
        {
            // The term is cleaned by the same helper ReplaceAvailableValues uses, so both paths
            // compare items the same way.
            filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(filterTerm);

            // The lock is held for the whole loop so a concurrent ReplaceRange cannot change Count
            // or the items while they are being updated.
            lock (_availableComponentsLock)
            {
                for (int i = 0; i < AvailableComponents.Count; ++i)
                {
                    var componentVm = AvailableComponents[i];
                    componentVm.UpdateDoesMatchSearchTerm(in filterTerm);
                }
            }
        }

        #endregion

        #region Navigation

        private IAsyncCommand<PageNavigationDirection>? _backingFieldNavigateCommand;

        /// <inheritdoc />
        public IAsyncCommand<PageNavigationDirection> NavigateCommand =>
            _backingFieldNavigateCommand ??= new AsyncCommand<PageNavigationDirection>(async direction =>
            {
                // Guards such as CanNavigateNext are checked inside NavigateAsync, so calling the
                // command while a direction is disabled only logs a warning.
                await NavigateAsync(direction).ConfigureAwait(true);
            }, this);

        #endregion

        #region Create Page

        private IAsyncCommand? _backingFieldCreateNewSchemaPageCommand;

        /// <inheritdoc />
        public IAsyncCommand AddSchemaPageCommand =>
            _backingFieldCreateNewSchemaPageCommand ??= new AsyncCommand(() =>
            {
                // The work is queued on the thread pool and not awaited here; failures are handed
                // to FireAndForgetSafeAsync with this view model.
                Task.Run(async () => 
                {
                    var pageModel = _schemaSource.GetSchema();
                    // The name is the localized schema text plus the page count plus one; with 2
                    // schema pages the new one is numbered 3.
                    var pageName = $"{ViewLocalizationManager.Instance.TXT_SCHEMA} {pageModel.GetPages().Count + 1}";

                    ISchemaPage newSchemaPage = pageModel.AddNewSchemaPage(pageName);

                    // This lookup finds a view model only if OnSchemaPageAdded has already
                    // appended one for the new page, since that handler and LoadPagesAsync are the
                    // only places that add schema page view models.
                    SchemaPageViewModel? pageViewModel = GetSchemaPageViewModel(newSchemaPage.PageId);
                    if (pageViewModel == null)
                    {
                        Logger.Fatal("[AddSchemaPageCommand] View model for newly created instance not found!");
                        return;
                    }
                    
                    // The page is selected before entering edit mode, so the edit-state event
                    // reaches CurrentPageOnEditStateChanged and the view state becomes Edit.
                    await SelectPageAsync(pageViewModel).ConfigureAwait(false);
                    
                    await Task.Run(pageViewModel.EnterEditMode)
                        .ConfigureAwait(false);
                }).FireAndForgetSafeAsync(this);
            }, this);

        #endregion

        #region Edit Page

        private IAsyncCommand? _backingFieldEnterEditModeCommand;

        /// <inheritdoc />
        public IAsyncCommand EnterEditModeCommand
        {
            get
            {
                if (_backingFieldEnterEditModeCommand == null)
                {
                    _backingFieldEnterEditModeCommand = new AsyncCommand(async () =>
                    {
                        // Only schema pages can be edited; while the dashboard is selected the
                        // command does nothing.
                        var currentPage = SelectedPage;
                        if (currentPage is SchemaPageViewModel schemaPage)
                        {
                            await Task.Run(schemaPage.EnterEditMode)
                                .ConfigureAwait(true);
                        }
                    }, this);
                }

                return _backingFieldEnterEditModeCommand;
            }
        }

        private IAsyncCommand? _backingFieldSaveChangesCommand;

        /// <inheritdoc />
        public IAsyncCommand SaveChangesCommand
        {
            get
            {
                if (_backingFieldSaveChangesCommand == null)
                {
                    _backingFieldSaveChangesCommand = new AsyncCommand(async () =>
                    {
                        // Saving is delegated to the selected schema page; nothing happens on the
                        // dashboard.
                        if (SelectedPage is SchemaPageViewModel viewModel)
                        {
                            await viewModel.SaveChangesAsync()
                                .ConfigureAwait(true);
                        }
                    }, this);
                }

                return _backingFieldSaveChangesCommand;
            }
        }

        private IAsyncCommand? _backingFieldCancelEditModeCommand;

        /// <inheritdoc />
        public IAsyncCommand CancelEditModeCommand
        {
            get
            {
                if (_backingFieldCancelEditModeCommand == null)
                {
                    _backingFieldCancelEditModeCommand = new AsyncCommand(async () =>
                    {
                        // Cancelling, like entering edit mode, runs on the thread pool and is
                        // ignored for the dashboard.
                        var currentPage = SelectedPage;
                        if (currentPage is SchemaPageViewModel schemaPage)
                        {
                            await Task.Run(schemaPage.CancelEditMode)
                                .ConfigureAwait(true);
                        }
                    }, this);
                }

                return _backingFieldCancelEditModeCommand;
            }
        }

        private IAsyncCommand? _backingFieldRenamePageCommand;

        /// <inheritdoc />
        public IAsyncCommand RenamePageCommand
        {
            get
            {
                if (_backingFieldRenamePageCommand == null)
                {
                    _backingFieldRenamePageCommand = new AsyncCommand(async () =>
                    {
                        // The rename dialog belongs to the selected schema page; the new name
                        // returns here through the OnPageNameChanged handler.
                        if (SelectedPage is SchemaPageViewModel viewModel)
                        {
                            await viewModel.OpenRenamePageDialogAsync()
                                .ConfigureAwait(true);
                        }
                    }, this);
                }

                return _backingFieldRenamePageCommand;
            }
        }

        private IAsyncCommand? _backingFieldDeletePageCommand;

        /// <inheritdoc />
        public IAsyncCommand DeletePageCommand
        {
            get
            {
                if (_backingFieldDeletePageCommand == null)
                {
                    _backingFieldDeletePageCommand = new AsyncCommand(async () =>
                    {
                        var currentPage = SelectedPage;
                        if (currentPage is SchemaPageViewModel schemaPage)
                        {
                            // The whole delete flow, dialogs included, runs on the thread pool;
                            // the command waits for it to finish.
                            await Task.Run(async () =>
                            {
                                // Do not allow deletion if in edit mode
                                if (_schemaSource.GetSchema().GetPages().Any(x => x.IsInEditMode))
                                {
                                    // The check covers every page of the schema, not only the
                                    // selected one, so any page in edit mode blocks deletion.
                                    var warningDialogVm = GenericDialogViewModel
                                        .FromWarning(ViewLocalizationManager.Instance.DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE,
                                            ViewLocalizationManager.Instance.DIAG_SCHEMA_DELETE_WARNING_MSG)
                                        .Build();
                                    await DialogController.ShowDialogAsync(warningDialogVm).ConfigureAwait(false);
                                    return;
                                }

                                // Ensure page deletion
                                var confirmationDialog = GenericDialogViewModel
                                    .FromInfo(ViewLocalizationManager.Instance.BTN_SCHEMA_DELETE_PAGE,
                                        ViewLocalizationManager.Instance.TXT_SCHEMA_DELETE_CONFIRMATION_MSG)
                                    .SetDisplayButtons(System.Windows.MessageBoxButton.YesNo)
                                    .Build();
                                // The confirmation uses Yes/No buttons; DeletePage and the save to
                                // file run only after Yes.
                                DialogResult result = await DialogController.ShowDialogAsync(confirmationDialog)
                                    .ConfigureAwait(false);
                                // Only Yes goes ahead; No, closing the dialog or a failure
                                // keep the page.
                                if (result != DialogResult.Yes)
                                {
                                    return;
                                }

                                // Delete schema page
                                schemaPage.DeletePage();

                                // Save schema changes
                                await _schemaSource.SaveSchemaToFileAsync()
                                    .ConfigureAwait(false);
                            }).ConfigureAwait(true);
                        }
                    }, this);
                }

                return _backingFieldDeletePageCommand;
            }
        }

        private IAsyncCommand? _backingFieldExportSchemaCommand;

        /// <inheritdoc />
        public IAsyncCommand ExportSchemaCommand
        {
            get
            {
                if (_backingFieldExportSchemaCommand == null)
                {
                    _backingFieldExportSchemaCommand = new AsyncCommand(async () =>
                    {
                        // Construct save file dialog
                        var filterValue = ViewLocalizationManager.Instance.TXT_SCHEMA_SAVE_PAGE_FILE_FILTER;
                        // The dialog suggests a file name and adds the extension when the user
                        // leaves it out.
                        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                        {
                            Filter = filterValue,
                            AddExtension = true,
                            DefaultExt = ".schp",
                            FileName = "Schema.schp"
                        };
                        
                        // ShowDialogCentered returns a DialogResult; anything other than OK, such
                        // as cancelling, ends the command without exporting.
                        if (saveFileDialog.ShowDialogCentered(null) != DialogResult.OK)
                        {
                            return;
                        }

                        // Export schema page
                        var pages = _schemaSource.GetSchema().GetPages();
                        // Every page of the schema is written to the chosen file, not just the
                        // selected page.
                        var serializer = new SystemSchemaXmlSerializer();
                        var exportResult = await serializer.SerializeSchemaPagesAsync(pages, saveFileDialog.FileName)
                            .ConfigureAwait(false);
                        
                        // Handle export result
                        if (exportResult.WasSuccessful)
                        {
                            // Success only shows a snackbar through the background progress
                            // reporter; no dialog is opened.
                            var progressReporter = SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>();
                            progressReporter.PushSnackbarNotification(ViewLocalizationManager.Instance.NOTIFY_EXPORT_SCHEMA_PAGE_SUCCESS);
                        }
                        else
                        {
                            // The message is the localized text for the result code, and the
                            // exception, if any, is attached to the error dialog.
                            string message = ViewLocalizationManager.Instance.GetLocalizedErrorMessage(exportResult.ResultCode);
                            var errorDialogVm = GenericDialogViewModel
                                .FromError(ViewLocalizationManager.Instance.DIAG_SCHEMA_EXPORT_FAILED_TITLE, message)
                                .SetException(exportResult.Exception)
                                .Build();
                            await DialogController.ShowDialogAsync(errorDialogVm).ConfigureAwait(false);
                        }
                    }, this);
                }

                return _backingFieldExportSchemaCommand;
            }
        }

        private IAsyncCommand? _backingFieldImportSchemaCommand;

        /// <inheritdoc />
        public IAsyncCommand ImportSchemaCommand
        {
            get
            {
                if (_backingFieldImportSchemaCommand == null)
                {
                    _backingFieldImportSchemaCommand = new AsyncCommand(async () =>
                    {
                        // The current schema is captured once and used both for the edit-mode
                        // check and for adding the imported pages.
                        var pageModel = _schemaSource.GetSchema();

                        // Do not allow import if any page is in edit mode
                        if (pageModel.GetPages().Any(x => x.IsInEditMode))
                        {
                            var warningDialogVm = GenericDialogViewModel.FromWarning(ViewLocalizationManager.Instance.DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE,
                                ViewLocalizationManager.Instance.DIAG_SCHEMA_IMPORT_WARNING_MSG).Build();
                            await DialogController.ShowDialogAsync(warningDialogVm).ConfigureAwait(false);
                            return;
                        }

                        // Construct open file dialog
                        var filterValue = ViewLocalizationManager.Instance.TXT_SCHEMA_SAVE_PAGE_FILE_FILTER;
                        var openFileDialog = new Microsoft.Win32.OpenFileDialog
                        {
                            Filter = filterValue,
                            CheckFileExists = true,
                            CheckPathExists = true
                        };

                        if (openFileDialog.ShowDialogCentered(null) != DialogResult.OK)
                        {
                            return;
                        }

                        // Import page
                        var deserializer = new SystemSchemaXmlDeserializer();
                        // The file is read into a separate schema model; its pages are only merged
                        // into the current schema after the checks below.
                        var (result, schemaModel) = await deserializer.DeserializeSchemaAsync(openFileDialog.FileName, false, false)
                            .ConfigureAwait(false);
                        
                        if (result.WasSuccessful)
                        {
                            var schemaPages = schemaModel.GetPages();
                            // A file that reads without error but contains no pages is turned into
                            // an InvalidFileFormat failure, so the error dialog below reports it.
                            if (schemaPages.Count == 0)
                            {
                                result = ImportResult.FromError(ImportResultCode.InvalidFileFormat, null);
                            }
                            else
                            {
                                // AddImportedPages returns one page, which is then selected; as
                                // with page creation, its view model must already be in _pages.
                                var newPage = pageModel.AddImportedPages(schemaPages);
                                
                                SchemaPageViewModel? pageViewModel = GetSchemaPageViewModel(newPage.PageId);
                                if (pageViewModel == null)
                                {
                                    Logger.Fatal("[ImportSchemaCommand] View model for newly created instance not found!");
                                    // Returning here skips both the file save and the error
                                    // dialog.
                                    return;
                                }

                                await SelectPageAsync(pageViewModel).ConfigureAwait(false);
                                
                                // Save schema changes
                                await _schemaSource.SaveSchemaToFileAsync()
                                    .ConfigureAwait(false);
                            }
                        }
                        
                        // One error path serves both a failed read and the empty-file case set
                        // above.
                        if (result.WasSuccessful == false)
                        {
                            string message = ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode);
                            var errorDialogVm = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.DIAG_SCHEMA_IMPORT_FAILED_TITLE, message)
                                .SetException(result.Exception)
                                .Build();
                            await DialogController.ShowDialogAsync(errorDialogVm).ConfigureAwait(false);
                        }
                    }, this);
                }

                return _backingFieldImportSchemaCommand;
            }
        }

        private IAsyncCommand? _backingFieldReplaceBackgroundImageCommand;

        /// <inheritdoc />
        public IAsyncCommand ReplaceBackgroundImageCommand
        {
            get
            {
                if (_backingFieldReplaceBackgroundImageCommand == null)
                {
                    _backingFieldReplaceBackgroundImageCommand = new AsyncCommand(async () =>
                    {
                        // The background image dialog is owned by the selected schema page;
                        // nothing happens on the dashboard.
                        if (SelectedPage is SchemaPageViewModel viewModel)
                        {
                            await viewModel.OpenReplaceBackgroundImageDialogAsync()
                                .ConfigureAwait(true);
                        }
                    }, this);
                }

                return _backingFieldReplaceBackgroundImageCommand;
            }
        }

        #endregion

        #endregion

        #region Interface Impl

        /// <inheritdoc />
        public IReadOnlyList<ISchemaPage> GetSchemaPages() =>
            _schemaSource.GetSchema().GetPages();

        /// <inheritdoc />
        public async Task<bool> NavigateToSchemaPageAsync(string pageId)
        {
            // The lookup ignores case and only considers schema pages, so a dashboard id or
            // unknown id returns false instead of throwing.
            var viewModel = GetSchemaPageViewModel(pageId);
            if (viewModel == null)
            {
                Logger.Warn($"[{nameof(NavigateToSchemaPageAsync)}] {nameof(pageId)}={pageId}; Did not find view model with matching page ID.");
                return false;
            }

            await SelectPageAsync(viewModel).ConfigureAwait(false);
            return true;
        }

        /// <inheritdoc />
        public void UpdateIsLoadingAvailableValuesFlag(bool isLoading)
        {
            // Lets pages drive the loading indicator for the component list.
            IsLoadingAvailableComponents = isLoading;
        }

        /// <inheritdoc />
        public void ReplaceAvailableValues(IReadOnlyList<ComponentsCollectionViewModel>? componentViewModels, bool doSaveViewState)
        {
            // Set whether components match the search term
            if (componentViewModels != null)
            {
                // New components get their search-match flag before they enter the shared
                // collection, so they never appear unfiltered.
                var filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(ComponentSearchTerm);
                for (var i = 0; i < componentViewModels.Count; i++)
                {
                    var componentVm = componentViewModels[i];
                    componentVm.UpdateDoesMatchSearchTerm(in filterTerm);
                }
            }

            // Save view state
            IReadOnlyList<ComponentsCollectionViewModel> availableComponentsCopy;
            lock (_availableComponentsLock)
            {
                // The old components' view state is written under the prefix before they are
                // replaced, so RestoreViewStates below can reapply it to the new set.
                if (doSaveViewState)
                {
                    ComponentViewStateUtil.SaveViewStates(AvailableComponents, _savedInstance, BUNDLE_KEY_COMPONENTS_PREFIX);
                }
                
                // The old items are copied so they can be destroyed after the lock is released.
                availableComponentsCopy = AvailableComponents.ToList();

                // Replace collection
                // Note: Ignore possible sonar warning here, because the collection contents HAVE to be replaced.
                //       They include ids which dont match the updated available values.
                if (componentViewModels == null)
                {
                    AvailableComponents.Clear();
                }
                else
                {
                    // ReplaceRange swaps the whole content in one call; a null list leaves the
                    // collection empty.
                    AvailableComponents.ReplaceRange(componentViewModels);
                }
            }

            // Destroy old components
            foreach (var componentVm in availableComponentsCopy)
            {
                // Each old component is destroyed without waiting, and outside the lock; failures
                // go to FireAndForgetSafeAsync.
                componentVm.OnDestroyAsync().FireAndForgetSafeAsync(this);
            }

            // Restore view state
            ComponentViewStateUtil.RestoreViewStates(componentViewModels, _savedInstance,
                BUNDLE_KEY_COMPONENTS_PREFIX, out IComponentMenuTreeItemViewModel? _);
        }

        /// <inheritdoc />
        public void UpdateAvailableValuesSelectionState(ConnectionAndValueKey key, bool isSelected)
        {
            // Every component tree is walked under the lock and every SchemaSelectionItemViewModel
            // equal to the key gets the flag, so duplicates across components are all updated.
            lock (_availableComponentsLock)
            {
                for (var i = 0; i < AvailableComponents.Count; i++)
                {
                    var compVm = AvailableComponents[i];
                    compVm.GetValuesRecursive(valueVm =>
                    {
                        if (valueVm is SchemaSelectionItemViewModel vm && vm.EqualsItem(key))
                        {
                            vm.IsAddedToPage = isSelected;
                        }
                    }, CancellationToken.None);
                }
            }
        }

        #endregion

        #region Pages

        /// <summary>
        /// Builds the new list locally and swaps it in under the lock, so readers never see a
        /// half-built list. The dashboard is added first to keep the position + 1 index rule;
        /// schema pages follow one by one in schema order, each created and awaited.
        /// </summary>
        private async Task LoadPagesAsync()
        {
            var pageViewModels = new List<AbstractPageViewModel>();

            // Dashboard
            var dashboardPageViewModel = CreateDashboardViewModel();
            pageViewModels.Add(dashboardPageViewModel);

            // Custom schema pages
            var schemaModel = _schemaSource.GetSchema();
            IReadOnlyList<ISchemaPage> schemaPages = schemaModel.GetPages();

            foreach (var schemaPage in schemaPages)
            {
                var schemaPageViewModel = await CreateSchemaPageViewModelAsync(schemaPage).ConfigureAwait(false);
                pageViewModels.Add(schemaPageViewModel);
            }

            lock (_pagesLock)
            {
                _pages.Clear();
                _pages.AddRange(pageViewModels);
                // The count includes the dashboard; with 3 schema pages it is 4.
                TotalPagesCount = _pages.Count;
            }
        }

        /// <summary>
        /// Edit mode changes switch the view state between Edit and Preview.
        /// </summary>
        private void CurrentPageOnEditStateChanged()
        {
            UpdateViewStateProperty();
        }
        
        private void CurrentPageOnSuppressNavigationChanged()
        {
            // Re-reads the flag from whatever page is selected when the event arrives; no page
            // means no suppression.
            DoSuppressPageNavigation = SelectedPage?.DoSuppressPageNavigation ?? false;
        }
        
        private void CurrentPageOnNameChanged()
        {
            // Re-reads the name from the selected page, falling back to an empty string.
            CurrentPageName = SelectedPage?.PageName ?? string.Empty;
        }
        
        private void UpdateViewStateProperty()
        {
            var currentPage = SelectedPage;
            // No selected page is shown the same way as the dashboard.
            if (currentPage == null || currentPage.PageType == PageType.Dashboard)
            {
                CurrentViewState = HomeContentViewState.Dashboard;
                return;
            }

            CurrentViewState = currentPage.IsInEditMode 
                ? HomeContentViewState.Edit 
                : HomeContentViewState.Preview;
        }

        private void SaveViewState(Bundle saveInstance)
        {
            // Errors are logged and swallowed so a failed save does not stop the rest of
            // suspension.
            try
            {
                saveInstance.PutInt(BUNDLE_KEY_SELECTED_PAGE_INDEX, CurrentPageIndex);
                saveInstance.PutBool(BUNDLE_KEY_IS_MULTI_SOURCE_MODE, IsMultiSourceMode);
            }
            catch (Exception ex)
            {
                Logger.Error($"[{nameof(HomeSubContentViewModel)}.{nameof(SaveViewState)}] Failed to save view state", ex);
            }
        }

        private int RestoreViewState(IReadOnlyBundle savedInstance)
        {
            // This 1 is only returned if reading throws; a missing key yields 0 from GetInt, which
            // GetPageViewModel(int) clamps to the dashboard.
            int pageIndex = 1;
            
            try
            {
                pageIndex = savedInstance.GetInt(BUNDLE_KEY_SELECTED_PAGE_INDEX, 0);
                // Setting the property here happens after SetupReactiveSubjects, so a restored
                // value that changes the mode is pushed to OnIsMultiSourceModeChanged.
                IsMultiSourceMode = savedInstance.GetBool(BUNDLE_KEY_IS_MULTI_SOURCE_MODE, false);
            }
            catch (Exception ex)
            {
                Logger.Error($"[{nameof(HomeSubContentViewModel)}.{nameof(RestoreViewState)}] Failed to restore view state", ex);
            }

            return pageIndex;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private AbstractPageViewModel CreateDashboardViewModel() =>
            new DashboardPageViewModel(NavigationController, BusyController, _savedInstance, _connectionId);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task<AbstractPageViewModel> CreateSchemaPageViewModelAsync(ISchemaPage page)
        {
            // This view model is passed in so the page can call back into the host members above,
            // such as ReplaceAvailableValues and UpdateIsLoadingAvailableValuesFlag.
            var viewModel = new SchemaPageViewModel(NavigationController, BusyController, _savedInstance,
                page, _schemaSource, this);

            // OnCreateAsync is awaited before the page is returned, so no page enters _pages
            // before it has been created.
            await viewModel.OnCreateAsync().ConfigureAwait(false);

            return viewModel;
        }

        /// <summary>
        /// Checks the target is in _pages, suspends the current page, swaps the selection, sets the
        /// 1-based index, resumes the new page and then recomputes the view state from the resumed
        /// page.
        /// </summary>
        private async Task SelectPageAsync(AbstractPageViewModel viewModel)
        {
            if (viewModel == null)
            {
                Logger.Error("Tried to navigate to a null (schema) page.");
                return;
            }

            int index;

            lock (_pagesLock)
            {
                // The position gives the index: the dashboard at 0 becomes 1, and the third schema
                // page at 3 becomes 4.
                index = _pages.IndexOf(viewModel);
            }

            if (index < 0)
            {
                Logger.Error("Tried to navigate to a page that is not in the collection.");
                return;
            }

            var currentPageVm = SelectedPage;
            if (currentPageVm != null)
            {
                // If the target is already selected it is suspended here and resumed again below.
                await currentPageVm.OnSuspendAsync().ConfigureAwait(false);
            }
            
            SelectedPage = viewModel;
            CurrentPageIndex = index + 1; // +1 because the dashboard is at 0 always

            await viewModel.OnResumeAsync().ConfigureAwait(false);
            
            UpdateViewStateProperty();
        }

        private SchemaPageViewModel? GetSchemaPageViewModel(string pageId)
        {
            if (string.IsNullOrWhiteSpace(pageId))
            {
                Logger.Error($"[{nameof(GetSchemaPageViewModel)}] Passed empty page ID.");
                return null;
            }

            SchemaPageViewModel? page;

            lock (_pagesLock)
            {
                // Only schema pages are matched, ignoring case, and the first match wins.
                page = _pages.FirstOrDefault(x => x.PageType == PageType.SchemaPage && x.PageId.Equals(pageId, StringComparison.OrdinalIgnoreCase))
                    as SchemaPageViewModel;
            }

            if (page == null)
            {
                Logger.Warn($"[{nameof(GetSchemaPageViewModel)}] Could not find page for ID: {pageId}");
            }

            return page;
        }

        private AbstractPageViewModel? GetPageViewModel(PageNavigationDirection direction)
        {
            // Works in the 1-based index space, then converts to a list position; from index 3,
            // Next gives 4, which becomes position 3.
            var currentIndex = CurrentPageIndex;
            int desiredIndex;
            switch (direction)
            {
                case PageNavigationDirection.Previous:
                    desiredIndex = currentIndex - 1;
                    break;
                case PageNavigationDirection.Next:
                    desiredIndex = currentIndex + 1;
                    break;
                case PageNavigationDirection.Dashboard:
                    desiredIndex = 1; // First page is always the dashboard page
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(direction), direction, $"Page navigation direction {direction} not implemented.");
            }

            desiredIndex--; // Because we keep dashboard page in our list, and thus index needs to be modified

            AbstractPageViewModel? page;

            lock (_pagesLock)
            {
                // A position outside the list, such as Previous from the dashboard giving -1,
                // yields null instead of throwing.
                page = desiredIndex < 0 || desiredIndex > (_pages.Count - 1) 
                    ? null 
                    : _pages[desiredIndex];
            }

            if (page == null)
            {
                Logger.Warn($"[{nameof(GetPageViewModel)}] Direction={direction}, Index={desiredIndex}");
            }

            return page;
        }

        /// <summary>
        /// Unlike the direction overload this always returns a page: the 1-based index is clamped
        /// into range, so index 0 gives position 0 and index 7 with 4 pages gives position 3.
        /// </summary>
        private AbstractPageViewModel? GetPageViewModel(int index)
        {
            lock (_pagesLock)
            {
                if (_pages.Count == 0)
                {
                    Logger.Error("[GetPageViewModel] Pages were empty!");
                    // An empty list gets a fresh dashboard so restore still has something to
                    // select.
                    _pages.Add(CreateDashboardViewModel());
                    return _pages[0];
                }

                int indexCorrected = index - 1;
                if (indexCorrected < 0)
                {
                    indexCorrected = 0;
                }
                else if (indexCorrected >= _pages.Count)
                {
                    indexCorrected = _pages.Count - 1;
                }

                return _pages[indexCorrected];
            }
        }

        private async Task NavigateAsync(PageNavigationDirection direction)
        {
            // Disabled directions and a repeated dashboard request only log and return; an unknown
            // direction logs and then reaches GetPageViewModel, which throws
            // ArgumentOutOfRangeException for it.
            switch (direction)
            {
                case PageNavigationDirection.Previous:
                    if (CanNavigatePrevious == false)
                    {
                        Logger.Warn("Tried to navigate to previous page, although it is disabled");
                        return;
                    }
                    break;
                case PageNavigationDirection.Next:
                    if (CanNavigateNext == false)
                    {
                        Logger.Warn("Tried to navigate to next page, although it is disabled");
                        return;
                    }
                    break;
                case PageNavigationDirection.Dashboard:
                    if(SelectedPage?.PageType == PageType.Dashboard)
                    {
                        Logger.Warn("Tried to navigate to dashboard again.");
                        return;
                    }
                    break;
                default:
                    Logger.Error("Tried to navigate into an unimplemented direction.");
                    break;
            }

            var viewModel = GetPageViewModel(direction);
            if (viewModel == null)
            {
                Logger.Warn("Cannot navigate in the requested direction.");
                return;
            }

            // Selection goes through SelectPageAsync so the old page is suspended and the new one
            // resumed.
            await SelectPageAsync(viewModel)
                .ConfigureAwait(true);
        }

        #endregion

        #region Events

        #region Datasource

        private void SubscribeToDataSourceEvents(bool doSubscribe)
        {
            // These events come from the shared schema model in SimpleIoc, not from the tab's own
            // schema source.
            var schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();

            if (doSubscribe)
            {
                schemaModel.OnDataSourceAdded += OnSchemaDataSourceAdded;
                schemaModel.OnDataSourceRemove += OnSchemaDataSourceRemoved;
                // Availability is recomputed on subscribe so source changes made while suspended
                // are taken into account.
                UpdateIsMultiSourceModeAvailable(schemaModel);
            }
            else
            {
                schemaModel.OnDataSourceAdded -= OnSchemaDataSourceAdded;
                schemaModel.OnDataSourceRemove -= OnSchemaDataSourceRemoved;
            }
        }
     
        private void OnSchemaDataSourceAdded(object sender, DataSourceAddedEventArgs e)
        {
            UpdateIsMultiSourceModeAvailable();
        }
     
        private void OnSchemaDataSourceRemoved(object sender, DataSourceRemoveEventArgs e)
        {
            UpdateIsMultiSourceModeAvailable();
        }

        private void UpdateIsMultiSourceModeAvailable(ISystemSchemaModel? schemaModel = null)
        {
            if (schemaModel == null)
            {
                schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();
            }
            
            // Available only with more than one source: 1 gives false, 2 gives true.
            IsMultiSourceModeAvailable = schemaModel.AvailableSources.Count > 1;
        }

        #endregion

        #region Schema 

        private void SubscribeToSchemaEvents(bool doSubscribe)
        {
            // A null schema is logged and both subscribing and unsubscribing are skipped.
            ISystemSchema? systemSchema = _schemaSource.GetSchema();
            if (systemSchema == null)
            {
                Logger.Error("[SubscribeToSchemaEvents] Schema was null.");
                return;
            }
            
            // Subscribe to new/deleted schema pages 
            if (doSubscribe)
            {
                systemSchema.OnSchemaPageAdded += OnSchemaPageAdded;
                systemSchema.OnSchemaPageRemoved += OnSchemaPageRemoved;
            }
            else
            {
                systemSchema.OnSchemaPageAdded -= OnSchemaPageAdded;
                systemSchema.OnSchemaPageRemoved -= OnSchemaPageRemoved;
            }
        }

        private void OnSchemaPageAdded(object? sender, SchemaPagesChangedEventArgs e)
        {
            ISchemaPage addedSchemaPage = e.SchemaPage;

            // Blocks on .Result until the page's OnCreateAsync completes, so the view model is in
            // _pages by the time the raising call returns; the create and import commands rely on
            // that in their lookups.
            AbstractPageViewModel addedPageVm = CreateSchemaPageViewModelAsync(addedSchemaPage).Result;
            int pagesCount;

            lock (_pagesLock)
            {
                // New pages are appended, so their index is the new count.
                _pages.Add(addedPageVm);
                pagesCount = _pages.Count;
            }

            TotalPagesCount = pagesCount;
        }

        private void OnSchemaPageRemoved(object? sender, SchemaPagesChangedEventArgs e)
        {
            // Finds the neighbours of the selected page that are not the page being removed, so
            // the selection can move there. With [Dashboard, A, B, C] and B selected, removing B
            // gives next C and previous A; removing C gives no next and previous A.
            AbstractPageViewModel? selectedPageVm = SelectedPage;
            var removePageVm = GetSchemaPageViewModel(e.SchemaPage.PageId);
            string? previousPossiblePageId = null;
            string? nextPossiblePageId = null;
            
            lock (_pagesLock)
            {
                var selectedIndex = _pages.IndexOf(selectedPageVm);
                var removeIndex = _pages.IndexOf(removePageVm);
                var count = _pages.Count;

                // When the removed page sits right after the selection, the next candidate skips
                // over it.
                if (removeIndex == selectedIndex + 1)
                {
                    if (count > selectedIndex + 2)
                    {
                        nextPossiblePageId = _pages[selectedIndex + 2].PageId;
                    }
                }
                else
                {
                    if (count > selectedIndex + 1)
                    {
                        nextPossiblePageId = _pages[selectedIndex + 1].PageId;
                    }
                }

                // Both previous checks require a position above 0, so the dashboard is never
                // chosen as the previous page; it is reached through the last fallback instead.
                if (removeIndex == selectedIndex - 1)
                {
                    if (selectedIndex - 2 > 0)
                    {
                        previousPossiblePageId = _pages[selectedIndex - 2].PageId;
                    }
                }
                else
                {
                    if (selectedIndex - 1 > 0)
                    {
                        previousPossiblePageId = _pages[selectedIndex - 1].PageId;
                    }
                }
            }
            
            // Navigation runs before removal so the removed page is still in _pages when
            // SelectPageAsync suspends it and the target is still found.
            Task.Run(async () =>
            {
                if (selectedPageVm != null && selectedPageVm == removePageVm)
                {
                    // The next neighbour is preferred, then the previous one, and the dashboard is
                    // the fallback.
                    if (CanNavigateNext && string.IsNullOrWhiteSpace(nextPossiblePageId) == false)
                    {
                        await NavigateToSchemaPageAsync(nextPossiblePageId).ConfigureAwait(true);
                    }
                    else if (CanNavigatePrevious && string.IsNullOrWhiteSpace(previousPossiblePageId) == false)
                    {
                        await NavigateToSchemaPageAsync(previousPossiblePageId).ConfigureAwait(true);
                    }
                    else
                    {
                        await NavigateAsync(PageNavigationDirection.Dashboard).ConfigureAwait(true);
                    }
                }

                // A removed page without a view model skips the list update below.
                if (removePageVm != null)
                {
                    int pagesCount;
                    int newSelectedPageIndex = -1;
                    
                    lock (_pagesLock)
                    {
                        // Positions after the removed page shift down by one, so the index is
                        // recomputed: with C selected at position 3, removing A moves C to
                        // position 2 and the index from 4 to 3.
                        _pages.Remove(removePageVm);
                        pagesCount = _pages.Count;
                        
                        if (SelectedPage != null)
                        {
                            newSelectedPageIndex = _pages.IndexOf(SelectedPage);
                        }
                    }

                    TotalPagesCount = pagesCount;

                    if (newSelectedPageIndex != -1)
                    {
                        CurrentPageIndex = newSelectedPageIndex + 1;
                    }

                    // The removed view model is destroyed without waiting, after it has left the
                    // list.
                    removePageVm.OnDestroyAsync().FireAndForgetSafeAsync(this);
                }
            }).FireAndForgetSafeAsync(this);
        }

        #endregion

        #endregion

        #region Reactive Extensions

        private void SetupReactiveSubjects()
        {
            _toggleIsMultiSourceModeSubject = new Subject<MultiModeData>();

            // DistinctUntilChanged on IsAvailableAndEnabled means a change to only one flag that
            // leaves that value the same emits nothing. Values are delivered via the Latest
            // operator on Schedulers.DefaultEventLoopScheduler. On error the stream is replaced by
            // one value built from the two properties as they were when this method ran, since
            // Observable.Return is evaluated here.
            _toggleIsMultiSourceModeSubscription = _toggleIsMultiSourceModeSubject?
                .DistinctUntilChanged(x => x.IsAvailableAndEnabled)
                .Latest(1, Schedulers.DefaultEventLoopScheduler, false)
                .OnErrorResumeNext(Observable.Return(new MultiModeData(IsMultiSourceModeAvailable, IsMultiSourceMode)))
                .Subscribe(OnIsMultiSourceModeChanged, ex => Logger.Error(nameof(_toggleIsMultiSourceModeSubject), ex));
        }

        private void DisposeReactiveSubjects()
        {
            // The subscription is disposed before the subject, and both fields are nulled so the
            // property setters' ?. calls stop pushing values.
            _toggleIsMultiSourceModeSubscription?.SafeDispose();
            _toggleIsMultiSourceModeSubscription = null;

            _toggleIsMultiSourceModeSubject?.SafeDispose();
            _toggleIsMultiSourceModeSubject = null;
        }

        private void OnIsMultiSourceModeChanged(MultiModeData multiModeData)
        {
            // Only a selected schema page is told about the change; the dashboard is left alone.
            var currentPage = SelectedPage;
            if (currentPage is SchemaPageViewModel schemaPageViewModel)
            {
                schemaPageViewModel.OnMultiSourceModeChanged(multiModeData.IsAvailableAndEnabled);
            }
        }

        #endregion
    }
}
