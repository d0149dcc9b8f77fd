/*
 * Keeps one schema page and, while it is being edited, a working copy held by the schema source,
 * and shows the items of whichever of the two is current. The lifecycle order matters:
 * OnCreateAsync takes over an edit left running by an earlier instance, OnResumeAsync hooks the
 * shown page and builds the item view models, and OnSuspendAsync tears both down again. Edit calls
 * go EnterEditMode, then AddValueItem or RemoveValueItem on the copy, then SaveChangesAsync or
 * CancelEditMode, both ending in LeaveEditMode. Page events, model events and value callbacks all
 * funnel into RebuildValueItemsAsync or into snapshots of ValueItems taken under _valueItemsLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using GalaSoft.MvvmLight.Ioc;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Model.SystemSchema.Source;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Schema;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Home.Schema;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Home;

/// <summary>
/// A user-drawn schema page of the home sub-content: a background image with value items placed on
/// it. Edits are made on a working copy of the page that the schema source keeps, so the edit
/// survives this view model being recreated; saving copies it back into the page and writes the
/// schema file, cancelling drops it.
/// </summary>
internal class SchemaPageViewModel : AbstractPageViewModel, IExtendedLifecycleViewModel, IValueObserver
{
    private readonly ISchemaPage _page;
    private readonly ISystemSchemaSource _schemaSource;
    private readonly IHomeTabPageHost _pageHost;
    /// <summary>
    /// Resolved from the IoC container rather than passed in; it supplies value descriptors,
    /// available sources and the change event that triggers rebuilds.
    /// </summary>
    private readonly ISystemSchemaModel _schemaModel;

    /// <summary>
    /// Marks this view model as the owner of the page's working copy.
    /// </summary>
    private readonly Guid _ownerId = Guid.NewGuid();

    /// <summary>
    /// Shared by WPF collection synchronization and by every read or write of ValueItems here, so
    /// any new code touching ValueItems must take it too.
    /// </summary>
    private readonly object _valueItemsLock = new();

    /// <summary>
    /// The copy being edited; null outside edit mode.
    /// </summary>
    private ISchemaPage? _workingCopy;

    /// <summary>
    /// The page whose items are shown: the working copy in edit mode, else the page itself.
    /// </summary>
    private ISchemaPage? _shownPage;

    /// <summary>
    /// Exists only between resume and suspend; while it is null the ?. calls in rebuild and clear
    /// subscribe to nothing.
    /// </summary>
    private SubscriptionHelper? _subscriptionHelper;
    /// <summary>
    /// Edit operations rebuild the shown items only while resumed; otherwise OnResumeAsync later
    /// shows _workingCopy ?? _page and builds them then.
    /// </summary>
    private bool _isResumed;
    private bool _isMultiSourceModeActive;
    /// <summary>
    /// Set the first time a warning is shown, so each instance warns at most once, however often it
    /// is resumed.
    /// </summary>
    private bool _hasReportedInvalidValueIds;
    private bool _backingFieldIsInEditMode;

    /// <summary>
    /// Throws ArgumentNullException for a null page, source or host; PageName is taken once here
    /// and later refreshed by save, rename and the page's rename event.
    /// </summary>
    public SchemaPageViewModel(INavigationController navigationController, IBusyController busyController,
        Bundle savedInstance, ISchemaPage page, ISystemSchemaSource schemaSource, IHomeTabPageHost pageHost)
        : base(navigationController, busyController, savedInstance)
    {
        _page = page ?? throw new ArgumentNullException(nameof(page));
        _schemaSource = schemaSource ?? throw new ArgumentNullException(nameof(schemaSource));
        _pageHost = pageHost ?? throw new ArgumentNullException(nameof(pageHost));
        _schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();
        PageName = page.PageName;
    }

    #region AbstractPageViewModel

    public override event Action? OnEditStateChanged;

    public override string PageId => _page.PageId;

    public override PageType PageType => PageType.SchemaPage;

    public override bool IsInEditMode
    {
        get => _backingFieldIsInEditMode;
        protected set
        {
            // SetBackingField returns false for an unchanged value, so navigation locking and
            // OnEditStateChanged only react to real transitions.
            if (!SetBackingField(ref _backingFieldIsInEditMode, value))
            {
                return;
            }

            // Page navigation is locked while the page is edited.
            DoSuppressPageNavigation = value;
            // Raised after DoSuppressPageNavigation is updated, so listeners already see the
            // navigation lock that matches the new state.
            OnEditStateChanged?.Invoke();
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// The value items placed on the shown page.
    /// </summary>
    public RangedObservableCollection<SchemaValueItemViewModel> ValueItems { get; } = new();

    public SchemaPageBackgroundViewModel Background { get; } = new();

    #endregion

    #region Lifecycle

    public Task OnCreateAsync()
    {
        // The synchronization has to be enabled on the UI thread; afterwards WPF reads ValueItems
        // under _valueItemsLock while rebuilds on other threads change it.
        ExecuteOnUiThread(() => BindingOperations.EnableCollectionSynchronization(ValueItems, _valueItemsLock),
            DispatcherPriority.Normal);

        // An edit still running from an earlier view model of this page is taken over.
        if (_page.IsInEditMode)
        {
            // The stored owner id is discarded; saving the copy again under _ownerId makes this
            // instance its owner. If the page flags edit mode but no copy exists, the page's flag
            // is reset instead.
            if (_schemaSource.TryGetWorkingCopy(PageId, out _, out ISchemaPage workingCopy) && workingCopy is not null)
            {
                _workingCopy = workingCopy;
                _schemaSource.SaveWorkingCopy(PageId, _ownerId, workingCopy);
                IsInEditMode = true;
            }
            else
            {
                _page.EnterEditMode(false);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unhooks the shown page's events so they no longer reach this instance; the working copy is
    /// left in the schema source.
    /// </summary>
    public Task OnDestroyAsync()
    {
        // The working copy stays with the schema source, so a later view model continues the edit.
        ShowPage(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Order matters: the subscription helper must exist before the rebuild adds subscriptions,
    /// ShowPage must run before the rebuild reads _shownPage, and the invalid-id check needs the
    /// built items.
    /// </summary>
    public override async Task OnResumeAsync()
    {
        LogOnResume(PageId);
        _isResumed = true;
        _subscriptionHelper = new SubscriptionHelper(this);
        _schemaModel.OnOverallAvailableValuesChanged += OnAvailableValuesChanged;
        ShowPage(_workingCopy ?? _page);
        await Background.OnResumeAsync().ConfigureAwait(false);
        await RebuildValueItemsAsync().ConfigureAwait(false);

        if (IsInEditMode)
        {
            // The host's list of placeable values is only filled while editing.
            await LoadAvailableValuesAsync().ConfigureAwait(false);
        }

        await ReportInvalidValueIdsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The model event is unhooked first so no new rebuild starts; clearing the items also clears
    /// subscriptions, and only then is the helper disposed and dropped.
    /// </summary>
    public override async Task OnSuspendAsync()
    {
        LogOnSuspend(PageId);
        _isResumed = false;
        _schemaModel.OnOverallAvailableValuesChanged -= OnAvailableValuesChanged;
        ShowPage(null);
        await Background.OnSuspendAsync().ConfigureAwait(false);
        await ClearValueItemsAsync().ConfigureAwait(false);

        _subscriptionHelper?.ClearSubscriptions();
        _subscriptionHelper?.Dispose();
        _subscriptionHelper = null;
    }

    #endregion

    #region Edit Mode

    /// <summary>
    /// Starts editing a copy of the page and fills the host's list of values that can be placed.
    /// </summary>
    public async Task EnterEditMode()
    {
        // A second call while editing does nothing, so the existing working copy is kept.
        if (IsInEditMode)
        {
            return;
        }

        // Later additions and removals go to this clone only; _page stays unchanged until
        // SaveChangesAsync.
        var workingCopy = (ISchemaPage)_page.Clone();
        _schemaSource.SaveWorkingCopy(PageId, _ownerId, workingCopy);
        _workingCopy = workingCopy;
        // Records edit mode on the page itself, which is what OnCreateAsync of a later instance
        // checks.
        _page.EnterEditMode(true);
        IsInEditMode = true;

        // When suspended, only the state is set; the next OnResumeAsync shows the copy and loads
        // the available values.
        if (_isResumed)
        {
            ShowPage(workingCopy);
            await RebuildValueItemsAsync().ConfigureAwait(false);
            await LoadAvailableValuesAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the working copy. A new page that was never saved is removed again.
    /// </summary>
    public async Task CancelEditMode()
    {
        if (!IsInEditMode)
        {
            return;
        }

        // Leaving edit mode first means the DeletePage call below finds IsInEditMode false and
        // does not leave it a second time.
        LeaveEditMode();
        if (_page.IsNewPage)
        {
            DeletePage();
            return;
        }

        if (_isResumed)
        {
            ShowPage(_page);
            await RebuildValueItemsAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes the working copy into the page and writes the schema file.
    /// </summary>
    public async Task SaveChangesAsync()
    {
        // Read once so the check and ReplacePage use the same copy even though LeaveEditMode
        // clears the field.
        ISchemaPage? workingCopy = _workingCopy;
        if (!IsInEditMode || workingCopy is null)
        {
            return;
        }

        // The copy's content goes into _page; the copy itself is discarded from the source by
        // LeaveEditMode right after.
        _page.ReplacePage(workingCopy, null);
        _page.IsNewPage = false;
        LeaveEditMode();
        // Refreshed because the copy may have been renamed during the edit.
        PageName = _page.PageName;

        if (_isResumed)
        {
            ShowPage(_page);
            await RebuildValueItemsAsync().ConfigureAwait(false);
        }

        // The file is written whether or not this instance is resumed.
        await _schemaSource.SaveSchemaToFileAsync().ConfigureAwait(false);
    }

    public void DeletePage()
    {
        if (IsInEditMode)
        {
            LeaveEditMode();
        }

        // When the source returns no schema, nothing is deleted.
        _schemaSource.GetSchema()?.DeleteSchemaPage(_page);
    }

    /// <summary>
    /// Places a value chosen from the host's list on the working copy.
    /// </summary>
    public void AddValueItem(SchemaSelectionItemViewModel selectionItem, double positionX, double positionY)
    {
        // Outside edit mode there is no copy and the call is ignored; the copy's item-added event
        // then rebuilds the shown items.
        ISchemaPage? workingCopy = _workingCopy;
        if (workingCopy is null || selectionItem is null)
        {
            return;
        }

        ISchemaValueItem item = selectionItem.CreateSchemaValueItem();
        // The position is set before the item is added, so the rebuild that the add triggers
        // already sees it.
        item.UpdatePosition(positionX, positionY);
        workingCopy.AddItem(item);
    }

    public void RemoveValueItem(SchemaValueItemViewModel valueItem)
    {
        ISchemaPage? workingCopy = _workingCopy;
        if (workingCopy is null || valueItem is null)
        {
            return;
        }

        // Removes the model item that the view model wraps, not the view model; the removal event
        // rebuilds ValueItems.
        workingCopy.RemoveItem(valueItem.GetWrappedItem());
    }

    /// <summary>
    /// IsInEditMode turns false only after the copy is gone, so OnEditStateChanged listeners see
    /// the final state; clearing the host's list comes last.
    /// </summary>
    private void LeaveEditMode()
    {
        _schemaSource.DiscardWorkingCopy(PageId);
        _workingCopy = null;
        _page.EnterEditMode(false);
        IsInEditMode = false;
        _pageHost.ReplaceAvailableValues(null, doSaveViewState: true);
    }

    #endregion

    #region Dialogs

    public async Task OpenRenamePageDialogAsync()
    {
        // In edit mode the rename goes to the copy and is only kept by SaveChangesAsync; otherwise
        // it goes straight to the page.
        ISchemaPage target = _workingCopy ?? _page;
        var dialogViewModel = new SchemaPageRenameDialogViewModel(target.PageName);
        DialogResult result = await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
        // A cancelled dialog or an unchanged name changes nothing and writes nothing.
        if (result != DialogResult.Positive || dialogViewModel.PageName == dialogViewModel.OriginalPageName)
        {
            return;
        }

        target.Rename(dialogViewModel.PageName);
        PageName = dialogViewModel.PageName;

        // Outside edit mode the page itself changed, so it is written at once.
        if (target == _page)
        {
            await _schemaSource.SaveSchemaToFileAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lets the user pick an image file and puts it as the background, at its own size, at the top
    /// left corner of the page being edited.
    /// </summary>
    public async Task OpenReplaceBackgroundImageDialogAsync()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = ViewLocalizationManager.Instance.TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER,
            CheckFileExists = true,
            CheckPathExists = true,
        };

        // Cancelling the file dialog leaves the background as it is.
        if (openFileDialog.ShowDialogCentered(null) != DialogResult.OK)
        {
            return;
        }

        ISchemaBackground background;
        try
        {
            // Reading and decoding run on the thread pool so a large image does not hold up the
            // caller's thread.
            background = await Task.Run(() => ReadBackground(openFileDialog.FileName)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException or System.Xml.XmlException)
        {
            Logger.Error($"[{nameof(OpenReplaceBackgroundImageDialogAsync)}] Could not read '{openFileDialog.FileName}'.", ex);
            var errorDialog = GenericDialogViewModel
                .FromError(ViewLocalizationManager.Instance.BTN_SCHEMA_REPLACE_IMAGE, ex.Message)
                .SetException(ex)
                .Build();
            await DialogController.ShowDialogAsync(errorDialog).ConfigureAwait(false);
            return;
        }

        // Same target rule as renaming: the copy while editing, otherwise the page, which is then
        // written at once.
        ISchemaPage target = _workingCopy ?? _page;
        target.ReplaceBackground(background);
        if (target == _page)
        {
            await _schemaSource.SaveSchemaToFileAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The full file bytes are kept in the background, placed at 0,0. The extension is compared
    /// upper-cased, so "plan.Jpg" gives ".JPG" and Jpeg; an unknown extension throws
    /// NotSupportedException, which the caller reports.
    /// </summary>
    private static ISchemaBackground ReadBackground(string filePath)
    {
        byte[] data = File.ReadAllBytes(filePath);
        ISchemaBackground.BackgroundImageType imageType = Path.GetExtension(filePath).ToUpperInvariant() switch
        {
            ".SVG" => ISchemaBackground.BackgroundImageType.Svg,
            ".JPG" or ".JPEG" => ISchemaBackground.BackgroundImageType.Jpeg,
            ".PNG" => ISchemaBackground.BackgroundImageType.Png,
            ".BMP" => ISchemaBackground.BackgroundImageType.Bitmap,
            ".GIF" => ISchemaBackground.BackgroundImageType.Gif,
            _ => throw new NotSupportedException($"Image type of '{Path.GetFileName(filePath)}' is not supported."),
        };

        double width;
        double height;
        using var stream = new MemoryStream(data);
        if (imageType == ISchemaBackground.BackgroundImageType.Svg)
        {
            // An SVG gives its size by width and height, or else by its view box.
            XElement root = XDocument.Load(stream).Root ?? throw new FormatException("SVG without root element.");
            // Splits on spaces and commas, so "0 0 800 600" and "0,0,800,600" both give four
            // parts; a view box with any other count is ignored.
            string[] viewBox = ((string?)root.Attribute("viewBox"))?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                               ?? Array.Empty<string>();
            // A width attribute wins over the view box; with only viewBox "0 0 800 600" the size
            // becomes 800 by 600.
            width = ParseSvgLength((string?)root.Attribute("width")) ?? (viewBox.Length == 4 ? ParseSvgLength(viewBox[2]) : null)
                    ?? throw new FormatException("SVG without width.");
            height = ParseSvgLength((string?)root.Attribute("height")) ?? (viewBox.Length == 4 ? ParseSvgLength(viewBox[3]) : null)
                     ?? throw new FormatException("SVG without height.");
        }
        else
        {
            // Only the first frame is measured, in pixels; OnLoad decodes it fully before the
            // stream is disposed.
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            width = frame.PixelWidth;
            height = frame.PixelHeight;
        }

        return new SchemaBackground(imageType, width, height, data, 0, 0);
    }

    /// <summary>
    /// Reads the number of an SVG length such as "120", "120.5px" or "120pt"; null if there is none.
    /// </summary>
    private static double? ParseSvgLength(string? length)
    {
        if (string.IsNullOrWhiteSpace(length))
        {
            return null;
        }

        // Keeps the leading run of digits, dots, signs and exponent letters, so "120.5px" gives
        // "120.5" and "50%" gives "50"; invariant culture always reads '.' as the decimal point.
        string number = new string(length.Trim().TakeWhile(c => char.IsDigit(c) || c is '.' or '-' or '+' or 'e' or 'E').ToArray());
        // Zero, negative or unparseable values give null, so "-5" falls back to the view box or
        // fails.
        return double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
               && value > 0
            ? value
            : null;
    }

    #endregion

    #region Multi Source Mode

    /// <summary>
    /// In multi-source mode the values of all sources can be placed, else only this source's.
    /// </summary>
    public void OnMultiSourceModeChanged(bool isActive)
    {
        // An unchanged mode does nothing.
        if (_isMultiSourceModeActive == isActive)
        {
            return;
        }

        _isMultiSourceModeActive = isActive;
        // The list is only rebuilt while editing and resumed; otherwise the next load reads the
        // new flag.
        if (IsInEditMode && _isResumed)
        {
            LoadAvailableValuesAsync().FireAndForgetSafeAsync(this);
        }
    }

    #endregion

    #region IValueObserver

    public void OnValuesReceived(object sender, ValueChangedEventArgs args)
    {
        // Iterates a copy so a rebuild replacing ValueItems meanwhile cannot break the loop.
        foreach (SchemaValueItemViewModel item in GetValueItemsSnapshot())
        {
            item.OnValuesReceived(sender, args);
        }
    }

    public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
    {
        foreach (SchemaValueItemViewModel item in GetValueItemsSnapshot())
        {
            item.OnConnectionStatusChanged(sender, args);
        }
    }

    #endregion

    #region Helpers

    private List<SchemaValueItemViewModel> GetValueItemsSnapshot()
    {
        lock (_valueItemsLock)
        {
            return ValueItems.ToList();
        }
    }

    /// <summary>
    /// Moves the page event subscriptions to <paramref name="page"/> (none for null).
    /// </summary>
    private void ShowPage(ISchemaPage? page)
    {
        // The old page is unhooked before the new one is hooked, so handlers never stay on two
        // pages; a null page leaves the background as it was.
        ISchemaPage? oldPage = _shownPage;
        if (oldPage is not null)
        {
            oldPage.OnSchemaItemAdded -= OnSchemaItemAdded;
            oldPage.OnSchemaItemRemoved -= OnSchemaItemRemoved;
            oldPage.OnBackgroundChanged -= OnBackgroundChanged;
            oldPage.OnPageRenamed -= OnPageRenamed;
            oldPage.OnPageReplaced -= OnPageReplaced;
        }

        _shownPage = page;
        if (page is null)
        {
            return;
        }

        page.OnSchemaItemAdded += OnSchemaItemAdded;
        page.OnSchemaItemRemoved += OnSchemaItemRemoved;
        page.OnBackgroundChanged += OnBackgroundChanged;
        page.OnPageRenamed += OnPageRenamed;
        page.OnPageReplaced += OnPageReplaced;
        Background.ExchangeBackground(page.Background);
    }

    /// <summary>
    /// Recreates the item view models of the shown page, with the value descriptors of all sources,
    /// and subscribes to their values.
    /// </summary>
    private async Task RebuildValueItemsAsync()
    {
        ISchemaPage? page = _shownPage;
        if (page is null)
        {
            return;
        }

        // Descriptors of all sources are used, so items pointing at another source's values are
        // resolved too.
        IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor> descriptors =
            await _schemaModel.GetAvailableValuesForAllSourcesAsync().ConfigureAwait(false);

        var itemViewModels = new List<SchemaValueItemViewModel>();
        foreach (ISchemaValueItem item in page.ValueItems)
        {
            // A missing descriptor stays null; the item view model is still created and is just
            // not subscribed below.
            descriptors.TryGetValue(new ConnectionAndValueKey(item.Identifier, item.ValueId), out IValueDescriptor? descriptor);
            itemViewModels.Add(new SchemaValueItemViewModel(NavigationController, BusyController, item, _pageHost, PageId, descriptor));
        }

        // The old items are cleared only after the new view models exist, so they stay shown
        // during the awaits above.
        await ClearValueItemsAsync().ConfigureAwait(false);
        lock (_valueItemsLock)
        {
            ValueItems.ReplaceRange(itemViewModels);
        }

        foreach (SchemaValueItemViewModel itemViewModel in itemViewModels)
        {
            await itemViewModel.OnResumeAsync().ConfigureAwait(false);
        }

        // Only items whose value and descriptor were resolved are subscribed.
        _subscriptionHelper?.AddSubscriptionRange(itemViewModels
            .Where(x => x.ValueAndDescriptor is not null)
            .Select(x => new ConnectionAndValueKey(x.GetWrappedItem().Identifier, x.ValueId)));
        UpdateAvailableValuesSelectionStates(itemViewModels, true);
    }

    /// <summary>
    /// Copy and clear happen under the lock; the awaits come after it, since await is not allowed
    /// inside a lock block.
    /// </summary>
    private async Task ClearValueItemsAsync()
    {
        List<SchemaValueItemViewModel> oldItems;
        lock (_valueItemsLock)
        {
            oldItems = ValueItems.ToList();
            ValueItems.Clear();
        }

        _subscriptionHelper?.ClearSubscriptions();
        UpdateAvailableValuesSelectionStates(oldItems, false);
        foreach (SchemaValueItemViewModel item in oldItems)
        {
            await item.OnSuspendAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks in the host's list which values are already on the page being edited.
    /// </summary>
    private void UpdateAvailableValuesSelectionStates(IEnumerable<SchemaValueItemViewModel> items, bool isOnPage)
    {
        // Outside edit mode the host's list is empty, so there is nothing to mark.
        if (!IsInEditMode)
        {
            return;
        }

        foreach (SchemaValueItemViewModel item in items)
        {
            _pageHost.UpdateAvailableValuesSelectionState(new ConnectionAndValueKey(item.GetWrappedItem().Identifier, item.ValueId), isOnPage);
        }
    }

    /// <summary>
    /// Builds the host's list of values that can be placed: this source's, or every source's in
    /// multi-source mode.
    /// </summary>
    private async Task LoadAvailableValuesAsync()
    {
        // Cleared in the finally block, so the host's loading flag is reset even if building a
        // collection throws.
        _pageHost.UpdateIsLoadingAvailableValuesFlag(true);
        try
        {
            string ownSourceId = _schemaSource.DataSourceInfo.SourceId;
            // Source ids without a schema source are skipped below, and a null collection is left
            // out.
            IEnumerable<string> sourceIds = _isMultiSourceModeActive
                ? _schemaModel.AvailableSources.Select(x => x.SourceId)
                : new[] { ownSourceId };

            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var collections = new List<ComponentsCollectionViewModel>();
            foreach (string sourceId in sourceIds)
            {
                ISystemSchemaSource? source = _schemaModel.GetSchemaSource(sourceId);
                if (source is null)
                {
                    continue;
                }

                var factory = new SchemaComponentViewModelFactory(sourceId, source.CacheKey, Logger)
                {
                    CreateArtificialMenuForTopLevelValues = true,
                };
                // The last argument marks only this page's own source as the primary one.
                ComponentsCollectionViewModel? collection = await factory.CreateComponentCollectionViewModelAsync(ComponentsUseCase.SchemaItemEditor,
                    sourceId, dataSourceManager.GetSourceName(sourceId), sourceId == ownSourceId).ConfigureAwait(false);
                if (collection is not null)
                {
                    collections.Add(collection);
                }
            }

            _pageHost.ReplaceAvailableValues(collections, doSaveViewState: true);
            // Re-marks the values already placed, using the current items, on the newly
            // handed-over list.
            UpdateAvailableValuesSelectionStates(GetValueItemsSnapshot(), true);
        }
        finally
        {
            _pageHost.UpdateIsLoadingAvailableValuesFlag(false);
        }
    }

    /// <summary>
    /// Tells the user once which items of the page point at values their connected source lacks.
    /// </summary>
    private async Task ReportInvalidValueIdsAsync()
    {
        // With no invalid items the flag stays false, so a later resume can still warn.
        List<SchemaValueItemViewModel> invalidItems = GetValueItemsSnapshot().Where(x => x.HasInvalidValueId).ToList();
        if (_hasReportedInvalidValueIds || invalidItems.Count == 0)
        {
            return;
        }

        _hasReportedInvalidValueIds = true;
        ViewLocalizationManager localization = ViewLocalizationManager.Instance;
        // The details list one line per item, as "Caption (ValueId)".
        string details = localization.DIAG_SCHEMA_PAGE_INVALID_VALUE_DETAIL + Environment.NewLine +
                         string.Join(Environment.NewLine, invalidItems.Select(x => $"{x.Caption} ({x.ValueId})"));
        var dialog = GenericDialogViewModel
            .FromWarning(localization.DIAG_SCHEMA_PAGE_INVALID_VALUE_IDS_TITLE, localization.DIAG_SCHEMA_PAGE_INVALID_VALUE_IDS_MSG)
            .SetDetails(details)
            .Build();
        await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);
    }

    #endregion

    #region Page Events

    private void OnSchemaItemAdded(object? sender, SchemaItemAddedEventArgs e)
    {
        // Every page change rebuilds the whole item list; handlers return void, so the rebuild is
        // started without being awaited.
        RebuildValueItemsAsync().FireAndForgetSafeAsync(this);
    }

    private void OnSchemaItemRemoved(object? sender, SchemaItemRemovedEventArgs e)
    {
        RebuildValueItemsAsync().FireAndForgetSafeAsync(this);
    }

    private void OnPageReplaced()
    {
        RebuildValueItemsAsync().FireAndForgetSafeAsync(this);
    }

    private void OnAvailableValuesChanged()
    {
        // Hooked on the model during resume, so items pick up descriptors that were missing
        // before.
        RebuildValueItemsAsync().FireAndForgetSafeAsync(this);
    }

    private void OnBackgroundChanged(object? sender, BackgroundChangedEventArgs e)
    {
        // Only the background is exchanged; the value items are not rebuilt.
        Background.ExchangeBackground(e.NewBackground);
    }

    private void OnPageRenamed(object? sender, PageRenamedEventArgs e)
    {
        PageName = e.Name;
    }

    #endregion
}
