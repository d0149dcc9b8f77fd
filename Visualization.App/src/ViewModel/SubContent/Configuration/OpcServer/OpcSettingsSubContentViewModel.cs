/*
 * Edits a fixed table of 30 OPC UA static node mapping slots for one connection, alongside a
 * searchable tree of that connection's available components and values. On resume it subscribes to
 * settings and connection events and then works in the background: it restores the search term,
 * loads the saved server settings into the slots, rebuilds the component tree and the
 * id-to-descriptor dictionary, and then syncs slot descriptors and the tree's "added" flags. Two
 * locks guard the shared state, one for the slots and one for the tree plus the descriptor
 * dictionary; this class's own methods take them one after the other and never nest them. Slot
 * edits mark the configuration dirty. Applying pushes the settings to a running server and saves
 * them to file, and suspending offers to apply unsaved changes. The slot set can also be imported
 * from and exported to XML through file dialogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Components;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Model.Plugins.OpcServer.IO;
using Visualization.App.Model.Settings;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Factory;
using Visualization.App.ViewModel.SubContent.Components.Selection;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Visualization.App.ViewModel.SubContent.Components.ViewState;
using Visualization.App.ViewModel.SubContent.Configuration.Values;
using Visualization.App.ViewModel.ViewState.Data;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common.Util;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer;

/// <summary>
/// Contains logic for <see cref="OpcSettingsSubContent"/>.
/// </summary>
[SuppressMessage("Style", "ZENROVEX0010:Add 'switch' cases", Justification = "Reviewed.")]
internal class OpcSettingsSubContentViewModel  : TabSubContentViewModel, IMappingItemListContainer, IExtendedLifecycleViewModel
{
    /// <summary>
    /// Key to encode the last search term as saved instance state (to remember that on app restart).
    /// </summary>
    private const string SAVED_INSTANCE_SEARCH_TERM_KEY = "OpcSettingsSubContentViewModel_SEARCH";

    #region View

    /// <summary>
    /// Guards reads of ValueMappingItems and calls that change slot configurations. Callers that
    /// need both locks release this one before taking _availableComponentsAndValuesLock, as
    /// UpdateMappedItemViewModelValueDescriptors and RefreshSelectedItems do.
    /// </summary>
    private readonly object _valueMappingItemsLock = new();
    /// <summary>
    /// Guards AvailableComponents and _validValueDescriptors. SetupUiCollections also registers
    /// this lock with WPF collection synchronization, so the binding engine takes the same lock
    /// when it reads the collection after changes made on background threads.
    /// </summary>
    private readonly object _availableComponentsAndValuesLock = new();

    /// <summary>
    /// Bound to <see cref="OpcSettingsSubContent"/>.
    /// </summary>
    public RangedObservableCollection<ComponentRootItemViewModel> AvailableComponents { get; } = [];

    /// <summary>
    /// Provides visibility filtering for <see cref="AvailableComponents"/> (to show a loading animation).
    /// </summary>
    private CollectionViewSource? _visibleComponentsCvs;

    /// <summary>
    /// Bound to <see cref="OpcSettingsSubContent"/>.
    /// </summary>
    public ICollectionView? VisibleAvailableComponents => _visibleComponentsCvs?.View;

    /// <summary>
    /// Whether the value mapping view should display a loading view.
    /// </summary>
    public bool IsLoading
    {
        // Set true at the start of resume and during each component reload. Both paths clear it in
        // a finally block, so an exception cannot leave the loading view stuck.
        get => _backingFieldIsLoading;
        private set => SetBackingField(ref _backingFieldIsLoading, value);
    }

    /// <summary>
    /// Backing field for IsLoading; only changed through the private setter so change notification
    /// fires.
    /// </summary>
    private bool _backingFieldIsLoading;

    /// <summary>
    /// Whether the available values are currently being loaded.
    /// </summary>
    public bool IsLoadingAvailableComponents
    {
        // True only while ReloadAvailableComponentsAsync runs, unlike IsLoading, which also covers
        // the initial configuration load on resume.
        get => _backingFieldIsLoadingAvailableComponents;
        private set => SetBackingField(ref _backingFieldIsLoadingAvailableComponents, value);
    }

    private bool _backingFieldIsLoadingAvailableComponents;

    /// <summary>
    /// Search for available values.
    /// </summary>
    public string? SearchTerm
    {
        // The setter only stores the text. Filtering happens when SearchCommand runs, and each
        // component rebuild applies the cleaned term to the new tree. The term is saved on suspend
        // and restored on resume.
        get => _backingFieldSearchTerm;
        set => SetBackingField(ref _backingFieldSearchTerm, value);
    }
    private string? _backingFieldSearchTerm;

    /// <summary>
    /// Available mapping items.
    /// </summary>
    public IReadOnlyList<OpcSettingsMappingItemViewModel> ValueMappingItems { get; }

    /// <summary>
    /// Whether the static node configuration was changed since the last time it was saved.
    /// </summary>
    public bool IsConfigurationDirty
    {
        // Set true by NotifyIsDirty and by a successful import. Set false after loading from file
        // or after an apply in which every step succeeded.
        get => _backingFieldIsConfigurationDirty;
        private set => SetBackingField(ref _backingFieldIsConfigurationDirty, value);
    }

    /// <summary>
    /// Backing field for IsConfigurationDirty; read by the apply command and by OnSuspendAsync to
    /// decide whether to apply or prompt.
    /// </summary>
    private bool _backingFieldIsConfigurationDirty;

    /// <summary>
    /// Command to apply all mapping changes to the OPC UA server.
    /// </summary>
    public IAsyncCommand ApplyConfigurationCommand => _backingFieldApplyConfigurationCommand
                                                      ??= new AsyncCommand(async () =>
                                                      {
                                                          // A clean configuration is never re-applied, so
                                                          // executing the command without edits performs no
                                                          // server call and no file write.
                                                          if (!IsConfigurationDirty) return;
                                                          await ApplyConfigurationAsync().ConfigureAwait(true);
                                                      }, this);
    private IAsyncCommand? _backingFieldApplyConfigurationCommand;

    /// <summary>
    /// Command to import the static node configuration from file.
    /// </summary>
    public IAsyncCommand ImportConfigurationCommand => _backingFieldImportConfigurationCommand
                                                       ??= new AsyncCommand(async () =>
                                                       {
                                                           // Show dialog.
                                                           string suggestedFolder =
                                                               Path.Combine(
                                                                   Environment.GetFolderPath(
                                                                       Environment.SpecialFolder.MyDocuments),
                                                                   "Belsavia",
                                                                   ViewLocalizationManager.Instance
                                                                       .TEMPLATE_FOLDER_NAME,
                                                                   ViewLocalizationManager.Instance
                                                                       .TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME);

                                                           // Creating the folder is best effort and its result
                                                           // is ignored. If creation fails, the dialog still
                                                           // opens and the system chooses where to start.
                                                           if (!Directory.Exists(suggestedFolder))
                                                               DirectoryUtil.TryCreateDirectoryWithPermissions(
                                                                   suggestedFolder, out _);

                                                           // Allows exactly one existing file, with XML as the
                                                           // default filter and "all files" as the alternative.
                                                           Microsoft.Win32.OpenFileDialog openFileDialog = new()
                                                           {
                                                               DefaultExt = ".xml",
                                                               Filter = ViewLocalizationManager.Instance
                                                                            .PATH_DIALOG_FILTER_XML_FILES +
                                                                        " (.xml)|*.xml" + "|" +
                                                                        ViewLocalizationManager.Instance
                                                                            .PATH_DIALOG_FILTER_ALL_FILES +
                                                                        " (*.*)|*.*",
                                                               CheckFileExists = true,
                                                               CheckPathExists = true,
                                                               Multiselect = false,
                                                               AddExtension = true,
                                                               ValidateNames = true,
                                                               InitialDirectory = suggestedFolder
                                                           };

                                                           // A cancelled dialog returns before any parsing, so
                                                           // the slots and the dirty flag stay untouched.
                                                           if (openFileDialog.ShowDialogCentered() !=
                                                               DialogResult.OK) return;

                                                           try
                                                           {
                                                               // Read before Task.Run so the background work never
                                                               // touches the dialog object.
                                                               string filePath = openFileDialog.FileName;

                                                               // Deserialize.
                                                               var (importResult, settings) = await Task.Run(async () =>
                                                               {
                                                                   // Parsing runs on the thread pool. Because of
                                                                   // ConfigureAwait(false), everything after this
                                                                   // await, including applying the settings and showing
                                                                   // dialogs, continues off the UI thread.
                                                                   OpcServerSettingsXmlDeserializer deserializer =
                                                                       new();
                                                                   return await deserializer
                                                                       .DeserializeAsync(
                                                                           filePath, false, false)
                                                                       .ConfigureAwait(false);
                                                               }).ConfigureAwait(false);

                                                               // Both a successful result and non-null settings are
                                                               // required. If either check fails, the else branch
                                                               // shows an error dialog instead of applying
                                                               // anything.
                                                               if (importResult is
                                                                       { WasSuccessful: true } &&
                                                                   settings != null)
                                                               {
                                                                   // Deserialization was successful.
                                                                   bool wasImportSuccessful =
                                                                       await TryApplyImportedConfigurationAsync(
                                                                           settings).ConfigureAwait(false);
                                                                   // TryApplyImportedConfigurationAsync already shows
                                                                   // its own dialog when it rejects the file, for
                                                                   // example on duplicate positions, so this branch
                                                                   // only logs.
                                                                   if (!wasImportSuccessful)
                                                                       Logger.Warn(
                                                                           "[OpcSettingsSubContentViewModel.ImportConfigurationCommand] Failed to apply configuration.");
                                                               }
                                                               else
                                                               {
                                                                   // Show error.
                                                                   var dialogController =
                                                                       SimpleIoc.Default
                                                                           .GetInstance<IDialogController>();
                                                                   // Picks the message text. When a result exists and
                                                                   // its code is not OK, the code's localized message
                                                                   // is used. A null result, or an OK code that came
                                                                   // with null settings, falls back to the generic
                                                                   // import error text.
                                                                   GenericDialogViewModelBuilder errorDialogBuilder =
                                                                       GenericDialogViewModel.FromError(
                                                                           ViewLocalizationManager.Instance
                                                                               .DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_TITLE,
                                                                           importResult is
                                                                           {ResultCode: not ImportResultCode.OK }
                                                                               ? ViewLocalizationManager
                                                                                   .Instance
                                                                                   .GetLocalizedErrorMessage(
                                                                                       importResult.ResultCode)
                                                                               : ViewLocalizationManager
                                                                                   .Instance
                                                                                   .DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_MSG);
                                                                   // The exception is attached only when the
                                                                   // deserializer reported one, so that the dialog can
                                                                   // show its details.
                                                                   if (importResult?.Exception != null)
                                                                       errorDialogBuilder.SetException(
                                                                           importResult.Exception);

                                                                   // Waits until the user closes the error dialog
                                                                   // before the command completes.
                                                                   await dialogController.ShowDialogAsync(
                                                                       errorDialogBuilder.Build()).ConfigureAwait(false);
                                                               }
                                                           }
                                                           catch (Exception e)
                                                           {
                                                               // Catches failures from parsing as well as from
                                                               // applying the imported settings; each is logged and
                                                               // also shown to the user.
                                                               Logger.Warn(
                                                                   $"[ImportConfigurationCommand] Failed to import static node configuration",
                                                                   e);

                                                               await DialogController.ShowExceptionAsync(e)
                                                                   .ConfigureAwait(false);
                                                           }
                                                       }, this);
    private IAsyncCommand? _backingFieldImportConfigurationCommand;

    /// <summary>
    /// Command to export the static node configuration to file.
    /// </summary>
    public IAsyncCommand ExportConfigurationCommand => _backingFieldExportConfigurationCommand
                                                       ??= new AsyncCommand(async () =>
                                                       {
                                                           // The slot snapshot is taken before any dialog
                                                           // opens, so edits made while the save dialog is open
                                                           // are not part of the exported file.
                                                           ExtendedOpcServerSettings exportData = GetSettings();

                                                           string suggestedFolder =
                                                               Path.Combine(
                                                                   Environment.GetFolderPath(Environment.SpecialFolder
                                                                       .MyDocuments),
                                                                   "Belsavia",
                                                                   ViewLocalizationManager.Instance
                                                                       .TEMPLATE_FOLDER_NAME,
                                                                   ViewLocalizationManager.Instance
                                                                       .TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME);

                                                           // Same best-effort folder creation as in the import
                                                           // command; a failure only affects where the dialog
                                                           // starts.
                                                           if (!Directory.Exists(suggestedFolder))
                                                               DirectoryUtil.TryCreateDirectoryWithPermissions(
                                                                   suggestedFolder, out _);

                                                           // Show dialog.
                                                           Microsoft.Win32.SaveFileDialog saveFileDialog = new()
                                                           {
                                                               DefaultExt = ".xml",
                                                               Filter = ViewLocalizationManager.Instance
                                                                            .PATH_DIALOG_FILTER_XML_FILES + " (.xml)|*.xml" +
                                                                        "|" +
                                                                        ViewLocalizationManager.Instance
                                                                            .PATH_DIALOG_FILTER_ALL_FILES +
                                                                        " (*.*)|*.*",
                                                               CheckPathExists = true,
                                                               AddExtension = true,
                                                               ValidateNames = true,
                                                               InitialDirectory = suggestedFolder
                                                           };

                                                           // Try to set file name suggestion.
                                                           try
                                                           {
                                                               // The suggested name is derived from this tab's data
                                                               // source with an .xml extension. If that fails, the
                                                               // exception is logged and the dialog opens without a
                                                               // suggested name.
                                                               string suggestedFilename =
                                                                   ExportFileNamingUtil.GetSuggestedFileName(
                                                                       TabSourceInfo, ".xml");

                                                               // Pre-fills the dialog so the user can accept the
                                                               // suggested name or change it.
                                                               saveFileDialog.FileName = suggestedFilename;
                                                           }
                                                           catch (Exception e)
                                                           {
                                                               Logger.Warn(
                                                                   "[ExportConfigurationCommand] An error occurred while trying to set suggested filename.",
                                                                   e);
                                                           }

                                                           // Cancelling returns without writing anything and
                                                           // without any notification.
                                                           if (saveFileDialog.ShowDialogCentered() != DialogResult.OK)
                                                               return;

                                                           // Process file.
                                                           ExportResult? exportResult;
                                                           try
                                                           {
                                                               // Serialization runs on the thread pool, writing the
                                                               // earlier snapshot to the chosen path.
                                                               exportResult = await Task.Run(async () =>
                                                               {
                                                                   OpcServerSettingsXmlSerializer serializer =
                                                                       new();
                                                                   return await serializer
                                                                       .SerializeAsync(exportData,
                                                                           saveFileDialog.FileName)
                                                                       .ConfigureAwait(false);
                                                               }).ConfigureAwait(false);
                                                           }
                                                           catch (Exception e)
                                                           {
                                                               // Logged as an error, unlike the non-fatal file name
                                                               // suggestion failure above.
                                                               Logger.Error(
                                                                   "[ExportConfigurationCommand] An error occurred while trying to export the static node configuration.",
                                                                   e);
                                                               // An exception is turned into an ExportResult so
                                                               // that the single check below handles both thrown
                                                               // and reported failures.
                                                               exportResult = ExportResult.FromException(e);
                                                           }

                                                           // A null or unsuccessful result shows an error
                                                           // dialog and ends the command; only a result with
                                                           // WasSuccessful true reaches the success
                                                           // notification.
                                                           if (exportResult is not {WasSuccessful: true})
                                                           {
                                                               var dialogController =
                                                                   SimpleIoc.Default
                                                                       .GetInstance<IDialogController>();
                                                               GenericDialogViewModelBuilder errorDialogBuilder =
                                                                   GenericDialogViewModel.FromError(
                                                                       ViewLocalizationManager.Instance
                                                                           .DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE,
                                                                       exportResult is
                                                                       {ResultCode: not ExportResultCode.OK }
                                                                           ? ViewLocalizationManager.Instance
                                                                               .GetLocalizedErrorMessage(
                                                                                   exportResult.ResultCode)
                                                                           : ViewLocalizationManager.Instance
                                                                               .DIAG_EXPORT_OPC_CONFIG_ERROR_MSG);
                                                               // Attaches the underlying exception, including one
                                                               // captured by ExportResult.FromException above, so
                                                               // the dialog can show it.
                                                               if (exportResult?.Exception != null)
                                                                   errorDialogBuilder.SetException(exportResult.Exception);

                                                               // Waits for the dialog to close, then the return
                                                               // skips the success snackbar.
                                                               await dialogController.ShowDialogAsync(errorDialogBuilder.Build())
                                                                   .ConfigureAwait(false);
                                                               return;
                                                           }

                                                           // Notify success.
                                                           IBackgroundTaskProgressReporter progressReporter =
                                                               SimpleIoc.Default
                                                                   .GetInstance<IBackgroundTaskProgressReporter>();

                                                           // Success is reported through a snackbar instead of
                                                           // a blocking dialog.
                                                           progressReporter.PushSnackbarNotification(
                                                               ViewLocalizationManager.Instance
                                                                   .NOTIFY_EXPORT_OPC_CONFIG_SUCCESS);

                                                           // Awaiting the already-completed task returns
                                                           // immediately and has no further effect.
                                                           await Task.CompletedTask.ConfigureAwait(true);
                                                       }, this);
    private IAsyncCommand? _backingFieldExportConfigurationCommand;

    /// <summary>
    /// The OPC UA server url.
    /// </summary>
    public string? OpcUaServerUrl
    {
        // Refreshed by UpdateServerUrlProperty on create, on resume and whenever the OPC UA app
        // settings change.
        get => _backingFieldOpcUaServerUrl;
        private set => SetBackingField(ref _backingFieldOpcUaServerUrl, value);
    }
    /// <summary>
    /// Starts as an empty string until the plugin manager is first queried.
    /// </summary>
    private string? _backingFieldOpcUaServerUrl = string.Empty;

    /// <summary>
    /// Copies <see cref="OpcUaServerUrl"/> to clipboard.
    /// </summary>
    public IAsyncCommand CopyOpcUaServerUrlCommand => _backingFieldCopyOpcUaServerUrlCommand
                                                      ??= new AsyncCommand(() =>
                                                      {
                                                          try
                                                          {
                                                              // Clipboard errors are caught and logged without the
                                                              // exception object, so the command itself does not
                                                              // fail.
                                                              Clipboard.SetText(OpcUaServerUrl);
                                                          }
                                                          catch (Exception e)
                                                          {
                                                              Logger.Error(
                                                                  $"[CopyOpcUaServerUrlCommand] Failed to set text on Clipboard: {e.Message}");
                                                          }
                                                      }, this);
    /// <summary>
    /// Backing field for CopyOpcUaServerUrlCommand; created lazily on the first read.
    /// </summary>
    private IAsyncCommand? _backingFieldCopyOpcUaServerUrlCommand;

    /// <summary>
    /// Command to search for available values.
    /// </summary>
    public IAsyncCommand SearchCommand => _backingFieldSearchCommand
                                          ??= new AsyncCommand(async () =>
                                          {
                                              // The tree walk runs on the thread pool.
                                              // FilterAvailableItemsBySearchTerm holds the
                                              // components lock, so filtering cannot overlap a
                                              // reload that is replacing the collection.
                                              await Task.Run(() =>
                                              {
                                                  FilterAvailableItemsBySearchTerm(SearchTerm);
                                              }).ConfigureAwait(true);
                                          }, this);
    /// <summary>
    /// Backing field for SearchCommand; created lazily on the first read.
    /// </summary>
    private IAsyncCommand? _backingFieldSearchCommand;

    /// <summary>
    /// Gets executed by a mapping item view model when it gets drag-dropped on another
    /// item view model.
    /// Swaps the configuration of the two items.
    /// </summary>
    public void MoveValueMapping(int fromPosition, int toPosition)
    {
        // Both slots are resolved under the slot lock. The lock is released before
        // MoveConfigurationTo runs.
        OpcSettingsMappingItemViewModel? source, target;
        lock (_valueMappingItemsLock)
        {
            // Positions are unique (1 to 30 from PrepareMappingItemViewModels), so at most one
            // slot matches each position.
            source = ValueMappingItems.FirstOrDefault(x => x.Position == fromPosition);
            target = ValueMappingItems.FirstOrDefault(x => x.Position == toPosition);
        }

        // Any position outside 1 to 30, such as 0 or 31, finds no slot and throws.
        if (source == null)
            throw new ArgumentOutOfRangeException(nameof(fromPosition), "Source with the given position not found!");
        if (target == null)
            throw new ArgumentOutOfRangeException(nameof(toPosition), "Target with the given position not found!");

        // The slot view models carry out the move themselves.
        source.MoveConfigurationTo(target);
    }

    #endregion View

    #region Logic

    /// <summary>
    /// Provider for the current OPC UA server instance.
    /// </summary>
    private readonly IOpcUaPluginManager _pluginManager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();

    /// <summary>
    /// Resolved once in the constructor from the tab's source id and never null afterwards. All
    /// plugin manager calls and event subscriptions use this connection.
    /// </summary>
    private readonly IBoilerConnection _connection;
    /// <summary>
    /// Maps each value descriptor Id to its descriptor for the current tree. It is rebuilt on every
    /// reload and set to null on suspend; while it is null or empty, every slot's descriptor is
    /// cleared.
    /// </summary>
    private Dictionary<string, IValueDescriptor>? _validValueDescriptors;

    public OpcSettingsSubContentViewModel(
        AbstractDataSourceInfo tabSourceInfo,
        Bundle savedInstanceBundle,
        INavigationController navigationController,
        IBusyController busyController)
        : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
    {
        // Resolves the connection for this tab's source from the connections manager.
        _connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
            .GetConnection(tabSourceInfo.SourceId);
        // A tab without a resolvable connection cannot be constructed.
        if (_connection == null)
            throw new ArgumentException("Failed to resolve connection!", nameof(tabSourceInfo));

        // ToList materializes the 30 slots once. Without it, each enumeration of the Select would
        // create new slot instances and drop their state.
        ValueMappingItems =
            PrepareMappingItemViewModels(tabSourceInfo.SourceId, _connection.CacheKey).ToList();
    }

    /// <summary>
    /// Returns at once. All slow loading runs in a fire-and-forget task, so navigation is not
    /// blocked while the loading view shows.
    /// </summary>
    protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
    {
        // Set before the background task starts, so the loading view shows right away.
        IsLoading = true;

        LogOnResume("");

        // Refreshes the URL in case the settings changed while suspended, since the settings event
        // was unsubscribed then.
        UpdateServerUrlProperty();

        // Subscribes before loading, so a configuration change during the load still triggers a
        // reload.
        SubscribeToEvents(true);

        // NOTE:
        // _valueMappingItemsLock and _availableComponentsAndValuesLock are taken inside for easier management.
        TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
        {
            try
            {
                // Restored before the reload so that CreateAndRestoreComponentViewModelsAsync
                // applies the saved search term to the new tree.
                SearchTerm = savedInstance.GetString(SAVED_INSTANCE_SEARCH_TERM_KEY, string.Empty);

                // The slots are filled first, because the descriptor matching and the flag refresh
                // below depend on their assigned ids.
                await LoadCurrentConfigurationAsync().ConfigureAwait(false);

                // False: the tree was emptied on suspend, so there is no current view state to
                // save; the state saved at suspend is restored instead.
                await ReloadAvailableComponentsAsync(false).ConfigureAwait(false);

                // Runs after the reload, so slots are matched against the fresh descriptor
                // dictionary, and the tree's added flags are then refreshed from the slots.
                UpdateMappedItemViewModelValueDescriptors();
                RefreshSelectedItems();
            }
            finally
            {
                // ReloadAvailableComponentsAsync clears IsLoading as well. This finally covers the
                // steps after it and the case where an earlier step throws.
                IsLoading = false;
            }
        }), this);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribes, saves the search term, optionally applies the edits, and then tears down the
    /// tree and saves its view state.
    /// </summary>
    protected override async Task OnSuspendAsync(Bundle saveInstance)
    {
        LogOnSuspend("");

        // Unsubscribes first, so that no event-driven reload repopulates the tree while it is
        // being torn down.
        SubscribeToEvents(false);

        // Stored under SAVED_INSTANCE_SEARCH_TERM_KEY and read back in OnResumeAsync.
        saveInstance.PutString(SAVED_INSTANCE_SEARCH_TERM_KEY, SearchTerm);

        // Save current config if it has not been applied.
        if (IsConfigurationDirty)
        {
            // The prompt only appears while IsConfigurationDirty is true.
            ViewLocalizationManager localization = ViewLocalizationManager.Instance;
            var unsavedChangesDialog =
                GenericDialogViewModel.FromWarning(
                        localization.DIAG_UNSAVED_CHANGES_TITLE,
                        localization.DIAG_UNSAVED_CHANGES_TEXT)
                    .SetDisplayButtons(MessageBoxButton.YesNo)
                    .Build();

            // Answering Yes applies and saves the edits. Answering No keeps them only in memory:
            // the next resume reloads the slots from the saved file and clears the dirty flag,
            // which drops those edits.
            if (await DialogController.ShowDialogAsync(unsavedChangesDialog).ConfigureAwait(true) ==
                DialogResult.Yes)
            {
                await ApplyConfigurationAsync().ConfigureAwait(true);
            }
        }

        // Suspend screen.
        List<ComponentRootItemViewModel> oldComponents;
        // The tree is swapped out under its lock. The descriptor dictionary is set to null, so
        // descriptor updates clear every slot until the next reload.
        lock (_availableComponentsAndValuesLock)
        {
            oldComponents = AvailableComponents.ToList();
            AvailableComponents.Clear();

            _validValueDescriptors = null;
        }

        // The old components are suspended outside the lock, one after another.
        await SuspendComponentViewModelsAsync(oldComponents).ConfigureAwait(false);

        // View states are saved after suspension, keyed by this class's name, into _savedInstance,
        // which CreateAndRestoreComponentViewModelsAsync restores from.
        ComponentViewStateUtil.SaveViewStates(oldComponents, _savedInstance, nameof(OpcSettingsSubContentViewModel));
    }

    /// <summary>
    /// This tab reports the Configuration navigation state.
    /// </summary>
    public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

    /// <summary>
    /// Must run before the first resume, because the CollectionViewSource and the collection
    /// synchronization are created here on the UI thread.
    /// </summary>
    public async Task OnCreateAsync()
    {
        // Setup UI collections.
        await ExecuteOnUiThreadAsync(SetupUiCollections).ConfigureAwait(false);

        UpdateServerUrlProperty();
    }

    /// <summary>
    /// Detaches the filter delegate on the UI thread, where SetupUiCollections attached it.
    /// </summary>
    public async Task OnDestroyAsync()
    {
        await ExecuteOnUiThreadAsync(() =>
        {
            // Null when OnCreateAsync never ran, in which case there is nothing to detach.
            if (_visibleComponentsCvs != null)
                _visibleComponentsCvs.Filter -= ComponentRootItemViewModel.FilterVisibleComponentsViewSource;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Must run on the UI thread: WPF requires EnableCollectionSynchronization and the
    /// CollectionViewSource to be set up on the dispatcher thread that owns the view.
    /// </summary>
    private void SetupUiCollections()
    {
        // After this call, background threads holding _availableComponentsAndValuesLock may change
        // AvailableComponents, and the binding engine uses the same lock.
        BindingOperations.EnableCollectionSynchronization(AvailableComponents, _availableComponentsAndValuesLock);

        // Live filtering on IsVisible re-runs the filter whenever a component's IsVisible changes,
        // so visibility updates show without a manual view refresh.
        _visibleComponentsCvs = new CollectionViewSource
        {
            Source = AvailableComponents,
            IsLiveFilteringRequested = true,
            LiveFilteringProperties = {nameof(ComponentRootItemViewModel.IsVisible)}
        };
        // The filter delegate decides which roots appear in VisibleAvailableComponents.
        _visibleComponentsCvs.Filter += ComponentRootItemViewModel.FilterVisibleComponentsViewSource;
    }

    /// <summary>
    /// Creates the fixed slot table for this connection.
    /// </summary>
    private IEnumerable<OpcSettingsMappingItemViewModel> PrepareMappingItemViewModels(string sourceId,
        Communication.Common.Caching.CacheKey cacheKey)
    {
        // Positions 1 through 30, in ascending order. That order is also the order of GetSettings
        // and GetAvailablePositions.
        return Enumerable.Range(1, 30)
            .Select(x => new OpcSettingsMappingItemViewModel(x, sourceId, cacheKey, this));
    }

    /// <summary>
    /// Builds the URL for this tab's connection and publishes it through OpcUaServerUrl.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UpdateServerUrlProperty()
    {
        // Assigning through the setter raises change notification for the bound URL text.
        OpcUaServerUrl = _pluginManager.GetServerUrl(_connection, false);
    }

    /// <summary>
    /// Attaches the handlers when doSubscribe is true and detaches them when it is false.
    /// </summary>
    private void SubscribeToEvents(bool doSubscribe)
    {
        var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
        // Every handler is removed first, so repeated calls never subscribe twice; with
        // doSubscribe false the method only removes them.
        settingsModel.AppSettings.OnOpcUaSettingsChanged -= OnOpcUaAppSettingsChanged;
        _connection.OnUserChanged -= OnUserChanged;
        _connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;

        if (doSubscribe)
        {
            settingsModel.AppSettings.OnOpcUaSettingsChanged += OnOpcUaAppSettingsChanged;
            _connection.OnUserChanged += OnUserChanged;
            _connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
        }
    }

    /// <summary>
    /// Runs when the connection's user changes.
    /// </summary>
    private void OnUserChanged(string connectionId)
    {
        Logger.Debug("[OpcSettingsSubContentViewModel.OnUserChanged]");

        // Runs on the thread pool, so the event raiser is not blocked.
        TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
        {
            // Each root re-evaluates its visibility under the tree lock. The slot descriptors and
            // added flags are then refreshed outside that lock.
            var evaluator = ValueVisibilityEvaluators.GetForConnection(_connection);
            lock (_availableComponentsAndValuesLock)
            {
                foreach (var component in AvailableComponents)
                    component.UpdateVisibility(evaluator!);
            }

            UpdateMappedItemViewModelValueDescriptors();
            RefreshSelectedItems();
        }), this);
    }

    /// <summary>
    /// Rebuilds the tree and then re-syncs the slots with it.
    /// </summary>
    private async Task ReloadAvailableValuesAndMappingAsync()
    {
        // True: the current expansion state is saved before rebuilding and restored onto the new
        // tree.
        await ReloadAvailableComponentsAsync(true).ConfigureAwait(false);

        // Descriptors come before flags, the same order as on resume.
        UpdateMappedItemViewModelValueDescriptors();

        RefreshSelectedItems();
    }

    /// <summary>
    /// Only component or configuration-code changes rebuild the tree. Software version changes and
    /// the "changing" or "aborted" notices are ignored.
    /// </summary>
    private void OnComponentsConfigurationChanged(object? sender, Communication.Common.Client.ConfigurationChangedEventArgs e)
    {
        // IMPORTANT: Attention for future: The event may be fired ValueDescriptor lists are updated - this
        // may clash with _valueMappingItemsLock and _availableComponentsAndValuesLock taken here!

        if (e.Reason is Communication.Common.Client.EventReason.ComponentsChanged
                     or Communication.Common.Client.EventReason.ConfigurationCodesChanged)
            TaskUtilities.FireAndForgetSafeAsync(ReloadAvailableValuesAndMappingAsync(), this);
        else if (e.Reason is Communication.Common.Client.EventReason.SoftwareVersionChanged
                          or Communication.Common.Client.EventReason.ComponentsChanging
                          or Communication.Common.Client.EventReason.ComponentsChangingAborted)
        {
            // Nothing to do.
        }
        else
        {
            // Any other reason is logged as fatal.
            Logger.Fatal(
                $"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(OnComponentsConfigurationChanged)}] " +
                $"Config change type '{e.Reason}' not implemented!");

            // The exception is thrown synchronously inside the event handler, so it reaches the
            // code that raised the event.
            throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
        }
    }

    /// <summary>
    /// Refreshes <see cref="OpcSettingsSelectionItemViewModel.IsAddedToMapping"/> according to the current
    /// mapping.
    /// </summary>
    private void RefreshSelectedItems()
    {
        // Builds the assigned-id set from a slot snapshot and then walks the whole tree under its
        // lock. For example, slots assigned "A" and "B" flag every selection item whose ValueId is
        // A or B and clear all others. Slots with blank ids are skipped.
        var settings = GetSettings();
        var linkedValueIds = settings.StaticNodeConfigurations
            .Where(x => !string.IsNullOrWhiteSpace(x.AssignedId))
            .Select(x => x.AssignedId!)
            .ToHashSet();

        lock (_availableComponentsAndValuesLock)
        {
            // Only OpcSettingsSelectionItemViewModel items are touched; other value types in the
            // tree keep their state.
            for (int i = 0; i < AvailableComponents.Count; i++)
            {
                AvailableComponents[i].GetValuesRecursive(x =>
                {
                    if (x is OpcSettingsSelectionItemViewModel opcSelection)
                        opcSelection.IsAddedToMapping = linkedValueIds.Contains(opcSelection
                            .ValueId);
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Triggers a new value descriptor validity and update check for all mapping item view models.
    ///
    /// Requirement: <see cref="_availableComponentsAndValuesLock"/> must not be taken for the thread calling this function
    /// (! - Acts as the leaf synchronition mechanism).
    /// </summary>
    private void UpdateMappedItemViewModelValueDescriptors()
    {
        // The slots are copied under their lock, so that lock is released before the tree lock is
        // taken.
        List<OpcSettingsMappingItemViewModel> mappingItemsCopy;
        lock (_valueMappingItemsLock)
            mappingItemsCopy = ValueMappingItems.ToList();

        lock (_availableComponentsAndValuesLock)
        {
            var valueDescriptorsValid = true;
            // A null dictionary (after suspend) or an empty one (no components) counts as invalid,
            // and every slot gets a null descriptor.
            if (_validValueDescriptors == null || _validValueDescriptors.Count == 0)
            {
                valueDescriptorsValid = false;

                Logger.Warn(
                    $"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(UpdateMappedItemViewModelValueDescriptors)}] " +
                    $"No valid value descriptors set at the time!");
            }

            foreach (var mappingItem in mappingItemsCopy)
            {
                // Slots without an assigned id always get a null descriptor.
                if (!valueDescriptorsValid ||
                    string.IsNullOrEmpty(mappingItem.AssignedId))
                {
                    mappingItem.SetValueDescriptor(null);
                    continue;
                }

                // An id no longer in the current tree, for example after the components changed,
                // also gets a null descriptor.
                if (_validValueDescriptors!.TryGetValue(mappingItem.AssignedId, out var valueDescriptor))
                {
                    // Value found.
                    mappingItem.SetValueDescriptor(valueDescriptor);
                }
                else
                {
                    // Value not found.
                    mappingItem.SetValueDescriptor(null);
                }
            }
        }
    }

    /// <summary>
    /// Runs when the OPC UA app settings change.
    /// </summary>
    private void OnOpcUaAppSettingsChanged()
    {
        // Only the URL depends on those settings; the slots and the tree are left alone.
        UpdateServerUrlProperty();
    }

    #endregion

    /// <summary>
    /// Loads the current configuration from file and writes it to the mapping items.
    /// </summary>
    private async Task LoadCurrentConfigurationAsync()
    {
        // A null settings result gives null items, and the update below then leaves all 30 slots
        // empty.
        var configItems = (await _pluginManager.LoadSavedServerSettingsAsync(_connection).ConfigureAwait(false))
            ?.StaticNodeConfigurations;

        UpdateMappedItemViewModelConfigurations(configItems);

        // The slots now match the file, so the dirty flag is cleared even when nothing was loaded.
        IsConfigurationDirty = false;
    }

    /// <summary>
    /// Replaces the current configuration of the mapped item viewmodels with the given one.
    ///
    /// Rationale:
    ///   We need two separate ways to resolve mapping items: By position (loop over limited
    ///   number of items), and by AssignedId (loop over all mapping items for each value).
    ///
    ///   Position check is faster, but only utilized when applying the configuration, import/export
    ///   or loading the configuration file - as it is switched rarely.
    ///
    ///   The AssignedId check is utilized more often, when removing a value, when finding the
    ///   descriptor, etc.
    /// </summary>
    private void UpdateMappedItemViewModelConfigurations(IReadOnlyList<StaticNodeConfiguration>? staticNodeConfigs)
    {
        // Runs entirely under the slot lock.
        lock (_valueMappingItemsLock)
        {
            // Clear everything.
            for (int i = 0; i < ValueMappingItems.Count; i++)
                ValueMappingItems[i].RemoveAssignedValueConfiguration();

            // Null input therefore yields 30 empty slots.
            if (staticNodeConfigs == null) return;

            // Update config.
            for (int i = 0; i < staticNodeConfigs.Count; i++)
            {
                var config = staticNodeConfigs[i];

                // Copied to a local for the lambda. Each config is matched to its slot by
                // Position, not by its index in the list.
                int pos = config.Position;
                var mappingItem = ValueMappingItems.FirstOrDefault(x => x.Position == pos);
                // A position outside 1 to 30 is logged and that entry is skipped; the other
                // entries are still applied.
                if (mappingItem == null)
                {
                    Logger.Error(
                        $"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(UpdateMappedItemViewModelConfigurations)}] " +
                        $"No view model for position {pos} found.");
                    continue; // Should never happen.
                }

                // Duplicate positions are applied to the same slot in list order. Imports reject
                // them earlier, in TryApplyImportedConfigurationAsync.
                mappingItem.SetConfiguration(config);
            }
        }
    }

    /// <summary>
    /// Rebuilds the tree and the descriptor dictionary, then swaps both in together.
    /// </summary>
    private async Task ReloadAvailableComponentsAsync(bool shouldSaveCurrentViewState)
    {
        IsLoading = true;
        IsLoadingAvailableComponents = true;

        // When true, saves the current expansion state so the rebuilt tree can restore it.
        if (shouldSaveCurrentViewState)
        {
            lock (_availableComponentsAndValuesLock)
                ComponentViewStateUtil.SaveViewStates(AvailableComponents, _savedInstance,
                    nameof(OpcSettingsSubContentViewModel));
        }

        try
        {
            // The new tree is built outside the lock, so bound views keep the old tree while it is
            // being built.
            var components = await CreateAndRestoreComponentViewModelsAsync()
                .ConfigureAwait(false);

            var validValueDescriptors = new Dictionary<string, IValueDescriptor>();
            foreach (var component in components)
            {
                // TryAdd keeps the first descriptor for an Id that occurs several times in the
                // tree.
                component.GetValuesRecursive(
                    x => validValueDescriptors.TryAdd(x.ValueDescriptor.Id, x.ValueDescriptor), CancellationToken.None);
            }

            // Trims the dictionary's spare capacity, since it is not added to after this point.
            validValueDescriptors.TrimExcess();

            List<ComponentRootItemViewModel> oldComponents;
            // The tree and its dictionary are swapped together under one lock, so readers never
            // see a new tree with an old dictionary.
            lock (_availableComponentsAndValuesLock)
            {
                oldComponents = AvailableComponents.ToList();

                _validValueDescriptors = validValueDescriptors;

                AvailableComponents.ReplaceRange(components);
            }

            // Old components are suspended after the swap and outside the lock.
            await SuspendComponentViewModelsAsync(oldComponents).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when creation throws; the old tree then stays in place.
            IsLoading = false;
            IsLoadingAvailableComponents = false;
        }
    }

    /// <summary>
    /// Creates the component view models, applies visibility and the search term, resumes them, and
    /// restores their saved view state.
    /// </summary>
    private async Task<IReadOnlyList<ComponentRootItemViewModel>> CreateAndRestoreComponentViewModelsAsync()
    {
        // Create.
        var factory = new OpcSettingsComponentViewModelFactory(_connection, Logger);

        var componentViewModels = await factory.CreateComponentViewModelsAsync(ComponentsUseCase.OpcStaticNodesEditor)
            .ConfigureAwait(false);
        // A null result becomes an empty list. The tree then shows nothing and the empty
        // dictionary clears all slot descriptors.
        if (componentViewModels == null)
        {
            Logger.Error("[OpcSettingsSubContentViewModel.ReloadAvailableComponentsAsync] Components were null.");
            return new List<ComponentRootItemViewModel>(0);
        }

        // Update visibility.
        var visibilityEvaluator = ValueVisibilityEvaluators.GetForConnection(_connection);
        // When the cleaned term is null, no search matching is applied to the new components.
        string? searchTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(SearchTerm);
        for (int i = 0; i < componentViewModels.Count; i++)
        {
            var component = componentViewModels[i];
            // Visibility is evaluated for every component before it is shown.
            component.UpdateVisibility(visibilityEvaluator);

            if (searchTerm != null)
                component.UpdateDoesMatchSearchTerm(searchTerm);
        }

        // Initialize.
        await ResumeComponentViewModelsAsync(componentViewModels).ConfigureAwait(false);

        // Restore view state (after creation - to be able to expand ancestors).
        ComponentViewStateUtil.RestoreViewStates(componentViewModels, _savedInstance,
            nameof(OpcSettingsSubContentViewModel), out _);

        // The returned components are already resumed and restored; the caller only swaps them in.
        return componentViewModels;
    }

    /// <summary>
    /// Resumes components sequentially in list order. A null list does nothing.
    /// </summary>
    private static async Task ResumeComponentViewModelsAsync(IReadOnlyList<ComponentRootItemViewModel>? components)
    {
        if (components == null)
            return;

        foreach (var component in components)
            await component.OnResumeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Suspends components sequentially in list order. A null list does nothing.
    /// </summary>
    private static async Task SuspendComponentViewModelsAsync(IReadOnlyList<ComponentRootItemViewModel>? components)
    {
        if (components == null)
            return;

        foreach (var component in components)
            await component.OnSuspendAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Saves the current state of the mapping items.
    /// Then creates a new <see cref="ExtendedOpcServerSettings"/> instance
    /// with the data from the configuration view model and serializes it to
    /// the associated file.
    /// </summary>
    private Task ApplyConfigurationAsync()
    {
        // Runs on the thread pool and takes a slot snapshot at its start.
        return Task.Run(async () =>
        {
            Logger.Info("[OpcSettingsSubContentViewModel.ApplyConfigurationAsync]");

            var settings = GetSettings();
            // Cleared by either failing step below; it decides whether the dirty flag may be
            // reset.
            bool wasEverythingSuccessful = true;

            // Apply to running server.
            if (_pluginManager.IsRunning)
            {
                // The live server is only updated while it is running. Otherwise only the file is
                // saved.
                bool wasApplied = await _pluginManager
                    .ApplyServerSettingsAsync(_connection, settings).ConfigureAwait(false);

                // A failed live apply shows an error dialog but does not stop the file save below.
                if (!wasApplied)
                {
                    ViewLocalizationManager localization = ViewLocalizationManager.Instance;
                    var noteDialog = GenericDialogViewModel.FromError(
                        localization.DIAG_APPLY_OPC_CONFIG_ERROR_TITLE,
                        localization.DIAG_APPLY_OPC_CONFIG_ERROR_MSG).Build();

                    await DialogController.ShowDialogAsync(noteDialog).ConfigureAwait(false);

                    wasEverythingSuccessful = false;
                }
            }

            // Save to file.
            var saveResult = await _pluginManager.SaveServerSettingsAsync(_connection, settings).ConfigureAwait(false);
            // Each failure shows its own dialog, so a failed apply followed by a failed save shows
            // two in a row.
            if (!saveResult.WasSuccessful)
            {
                ViewLocalizationManager localization = ViewLocalizationManager.Instance;
                // Uses the export error title. The message is the localized text for the result
                // code when it is not OK, and the generic export text otherwise.
                GenericDialogViewModelBuilder noteDialogBuilder = GenericDialogViewModel.FromError(
                        localization.DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE,
                        saveResult is {ResultCode: not ExportResultCode.OK }
                            ? localization
                                .GetLocalizedErrorMessage(saveResult.ResultCode)
                            : localization.DIAG_EXPORT_OPC_CONFIG_ERROR_MSG);
                if (saveResult.Exception != null)
                    noteDialogBuilder.SetException(saveResult.Exception);
                var noteDialog = noteDialogBuilder.Build();

                await DialogController.ShowDialogAsync(noteDialog).ConfigureAwait(false);

                wasEverythingSuccessful = false;
            }

            // The dirty flag is cleared only when every attempted step succeeded; after any
            // failure the edits stay marked for another apply.
            if (wasEverythingSuccessful)
            {
                IsConfigurationDirty = false;
            }
        });
    }

    /// <summary>
    /// Creates a new <see cref="ExtendedOpcServerSettings"/> instance.
    /// </summary>
    private ExtendedOpcServerSettings GetSettings()
    {
        // Create settings instance based on currently visible configuration in the mapping view.
        IReadOnlyList<StaticNodeConfiguration> staticNodeConfigurations;
        // The snapshot is taken under the slot lock.
        lock (_valueMappingItemsLock)
        {
            // Empty slots are skipped and null configurations dropped, so the result is in
            // ascending position order. For example, filled slots 3 and 7 give two entries, 3 then
            // 7.
            staticNodeConfigurations = ValueMappingItems
                .Where(x => !x.IsEmpty)
                .Select(x => x.GetConfiguration())
                .SkipNull()
                .ToList();
        }

        // ControllerType is null when the connection info is missing.
        return new ExtendedOpcServerSettings(staticNodeConfigurations)
        {
            ControllerType = _connection?.ConnectionInfo?.ControllerType
        };
    }

    /// <summary>
    /// Applies the search term to every root of the tree.
    /// </summary>
    private void FilterAvailableItemsBySearchTerm(string? filterTerm)
    {
        // The raw term is normalized by the shared value view model helper before matching.
        filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(filterTerm);

        lock (_availableComponentsAndValuesLock)
        {
            // Runs under the tree lock, so a reload cannot swap the collection during the walk.
            for (int i = 0; i < AvailableComponents.Count; i++)
                AvailableComponents[i].UpdateDoesMatchSearchTerm(in filterTerm);
        }
    }

    /// <summary>
    /// Validates imported settings, applies them to the slots, and then marks the configuration
    /// dirty.
    /// </summary>
    private async Task<bool> TryApplyImportedConfigurationAsync(ExtendedOpcServerSettings importedSettings)
    {
        if (importedSettings == null) throw new ArgumentNullException(nameof(importedSettings));

        // The duplicate check below only counts entries with a non-blank AssignedId. For example,
        // two assigned entries at position 5 show the dialog with 5 in its details, and nothing is
        // applied.
        var configItems = importedSettings.StaticNodeConfigurations;

        // Check for duplicate entries.
        int? duplicateEntryPosition = configItems.Where(x => !string.IsNullOrWhiteSpace(x.AssignedId))
            .GroupBy(x => x.Position)
            .FirstOrDefault(x => x.Count() > 1)
            ?.Key;
        // Only the first duplicate position found is reported.
        if (duplicateEntryPosition != null)
        {
            var localization = ViewLocalizationManager.Instance;
            var dialog = GenericDialogViewModel.FromError(
                    localization.DIAG_OPC_IMPORT_DUPLICATE_POS_TITLE,
                    localization.DIAG_OPC_IMPORT_DUPLICATE_POS_MSG)
                .SetDetails(string.Format(CultureInfo.InvariantCulture,
                    localization.DIAG_OPC_IMPORT_DUPLICATE_POS_DETAILS,
                    duplicateEntryPosition.Value))
                .Build();

            await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);

            // The slots are left unchanged when the import is rejected.
            return false;
        }

        // Configuration seems legit.
        // Apply to mapping items.
        await Task.Run(() =>
        {
            // Order matters: configurations first, then descriptors from the new ids, then tree
            // flags from the new slot set.
            UpdateMappedItemViewModelConfigurations(configItems);
            UpdateMappedItemViewModelValueDescriptors();
            RefreshSelectedItems();
        }).ConfigureAwait(false);

        // The import is marked dirty even if it matches the saved file, so it takes effect only
        // after an apply.
        IsConfigurationDirty = true;

        return true;
    }

    /// <summary>
    /// Signals that the configuration was changed.
    /// </summary>
    public void NotifyIsDirty()
    {
        // Called by the slot view models after a user edit; enables the apply command and the
        // unsaved-changes prompt.
        IsConfigurationDirty = true;
    }

    /// <summary>
    /// Gets called by <see cref="OpcSettingsSelectionItemViewModel.IsAddedToMapping"/> and
    /// notifies about changed assigned values.
    /// </summary>
    public void NotifyAssignedValuesChanged()
    {
        // Runs on the thread pool. It refreshes the tree flags and then the slot descriptors; the
        // two steps are independent, so their order here differs from other call sites.
        TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
        {
            RefreshSelectedItems();
            UpdateMappedItemViewModelValueDescriptors();
        }), this);
    }

    /// <summary>
    /// Returns the positions of empty slots in ascending order, such as [2, 4, 5, …] when slots 1
    /// and 3 are filled.
    /// </summary>
    public IList<int> GetAvailablePositions()
    {
        lock (_valueMappingItemsLock)
        {
            return ValueMappingItems.Where(x => x.IsEmpty).Select(x => x.Position).ToList();
        }
    }
}
