/*
 * Presents one schema value item on a page: it mirrors the model's position, caption, font size,
 * icon and page link into bindable properties and chooses font color and flashing from the item's
 * format settings for the current value. Between OnResumeAsync and OnSuspendAsync it listens to
 * the model's events and accepts value and connection updates; outside that window updates are
 * ignored, and suspending resets the values. Incoming updates are used only when their connection
 * maps to the item's identifier. Two lazily built commands open the settings dialog and navigate
 * to the linked page.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;

using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;

using GalaSoft.MvvmLight.Ioc;

using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Schema;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Values;
using FontSize = Visualization.App.Model.SystemSchema.PageData.FontSize;

namespace Visualization.App.ViewModel.SubContent.Home.Schema;

/// <summary>
///   Defines an item of the system schema page.
/// </summary>
internal class SchemaValueItemViewModel : BaseViewModel, IValueObserver
{
    /// <summary>
    /// A value matches an Equals setting when it lies within 0.001 of its threshold, e.g. 4.9995
    /// matches 5 but 4.998 does not.
    /// </summary>
    private const double DOUBLE_EQUALS_TOLERANCE = 0.001;


    #region Pointer to Model

    private readonly ISchemaValueItem _itemModel;

    private readonly IHomeTabPageHost _pageHost;

    private readonly ISystemSchemaModel _schemaModel;

    /// <summary>
    /// Used to keep the owning page out of the link targets offered in the configuration dialog.
    /// </summary>
    private readonly string _ownerPageId;

    /// <summary>
    /// Set on resume and cleared on suspend; it keeps repeated calls from subscribing twice and
    /// gates the observer callbacks.
    /// </summary>
    private bool _isResumed;

    #endregion


    #region Properties

    /// <summary>
    /// Null when no descriptor was passed to the constructor; value updates then change nothing and
    /// HasInvalidValueId can become true.
    /// </summary>
    public ValueAndDescriptor ValueAndDescriptor { get; }


    private Point _backingFieldPosition;

    public Point Position
    {
        get => _backingFieldPosition;
        private set => this.SetBackingField(ref _backingFieldPosition, value);
    }


    private string _backingFieldCaption = string.Empty;

    public string Caption
    {
        get => _backingFieldCaption;
        private set
        {
            // InfoText is also notified because it is rebuilt from the model's captions.
            if (SetBackingField(ref _backingFieldCaption, value ?? string.Empty))
                RaisePropertyChanged(nameof(InfoText));
        }
    }


    public string InfoText
    {
        get
        {
            // The first line is the current caption; a second line shows the original fully
            // qualified caption, or, when that is blank, the original caption, if it differs from
            // the current one. Example: caption "Pump" with full caption "Plant/Pump" gives
            // "Pump", a line break, then "Plant/Pump".
            string currentCaptionUserOrDefined = _itemModel.Caption ?? string.Empty;
            string captionOriginal = _itemModel.OriginalCaption ?? string.Empty;
            string captionOriginalFullQualified = _itemModel.OriginalFullQualifiedCaption ?? string.Empty;

            var infoTextBuilder = new System.Text.StringBuilder();
            infoTextBuilder.Append(currentCaptionUserOrDefined);

            // The fallback compares ordinally, so a case-only difference still adds a line, while
            // the fully qualified caption is compared ignoring case.
            if (string.IsNullOrWhiteSpace(captionOriginalFullQualified))
            {
                // legacy handling for items without a fully qualified caption
                if (!captionOriginal.Equals(currentCaptionUserOrDefined, StringComparison.Ordinal))
                    infoTextBuilder.AppendLine().Append(captionOriginal);
            }
            else if (!captionOriginalFullQualified.Equals(currentCaptionUserOrDefined, StringComparison.OrdinalIgnoreCase))
            {
                infoTextBuilder.AppendLine().Append(captionOriginalFullQualified);
            }

            return infoTextBuilder.ToString();
        }
    }


    private bool _backingFieldHasPageLink;

    public bool HasPageLink
    {
        get => _backingFieldHasPageLink;
        private set => SetBackingField(ref _backingFieldHasPageLink, value);
    }


    /// <summary>
    /// The default is stored upper-cased, the same form the setter stores.
    /// </summary>
    private string _backingFieldFontColor = "#222222".ToUpperInvariant();

    public string FontColor
    {
        get => _backingFieldFontColor;
        private set
        {
            // Compares the raw input; the trimmed, upper-cased form is only stored after
            // validation.
            if (_backingFieldFontColor == value)
                return;

            // An invalid color string is logged and dropped, and the previous color stays in
            // effect.
            if (!GraphColorUtil.IsHexColorString(value))
            {
                Logger.Warn("Tried to set an invalid value (" + value + ") for a schema value item.");
                return;
            }

            _backingFieldFontColor = value.Trim().ToUpperInvariant();
            RaisePropertyChanged(nameof(FontColor));
        }
    }


    private FontSize _backingFieldFontSize;

    public FontSize FontSize
    {
        get => _backingFieldFontSize;
        private set => this.SetBackingField(ref _backingFieldFontSize, value);
    }


    private bool _backingFieldIsFlashing;

    public bool IsFlashing
    {
        get => _backingFieldIsFlashing;
        private set => SetBackingField(ref _backingFieldIsFlashing, value);
    }


    private bool _backingFieldDoRenderOnlyValue;

    public bool DoRenderOnlyValue
    {
        get => _backingFieldDoRenderOnlyValue;
        private set => SetBackingField(ref _backingFieldDoRenderOnlyValue, value);
    }


    /// <summary>
    /// Derived from IconResource, whose setter raises the change notification for this property.
    /// </summary>
    public bool HasIcon => !string.IsNullOrWhiteSpace(this.IconResource);


    private string _backingFieldIconResource = string.Empty;

    public string IconResource
    {
        get => _backingFieldIconResource;
        private set
        {
            if (SetBackingField(ref _backingFieldIconResource, value ?? string.Empty))
                RaisePropertyChanged(nameof(HasIcon));
        }
    }


    private bool _backingFieldIsSourceConnected;

    public bool IsSourceConnected
    {
        get => _backingFieldIsSourceConnected;
        set
        {
            // HasInvalidValueId depends on the connection state, so it is notified whenever the
            // state changes.
            if (SetBackingField(ref _backingFieldIsSourceConnected, value))
            {
                RaisePropertyChanged(nameof(HasInvalidValueId));
            }
        }
    }


    /// <summary>
    /// True when the source is connected but no descriptor was resolved for this item.
    /// </summary>
    public bool HasInvalidValueId => IsSourceConnected && this.ValueAndDescriptor is null;


    public string ValueId => _itemModel.ValueId;

    #endregion


    /// <summary>
    ///   Creates a new instance of <see cref="SchemaValueItemViewModel"/>.
    /// </summary>
    /// <param name="navigationController"> The navigation controller of the root viewmodel. </param>
    /// <param name="busyController"> The busy controller of the root viewmodel. </param>
    /// <param name="itemModel"> The model class wrapped by this view model. </param>
    /// <param name="pageHost"> The hosting instance which provides certain functionality. </param>
    /// <param name="pageId"> The identifier of the schema page this value is bound to. </param>
    /// <param name="valueDescriptor">
    ///   The value descriptor used in this view model.
    ///   If not set, it will be out-of-date with the viewmodel of the value table site.
    /// </param>
    public SchemaValueItemViewModel (INavigationController navigationController,
        IBusyController busyController,
        ISchemaValueItem itemModel,
        IHomeTabPageHost pageHost,
        string pageId,
        IValueDescriptor? valueDescriptor = null) :
           base(SimpleIoc.Default.GetInstance<IDialogController>(), navigationController, busyController)
    {
        // The model, host and page id are required; a null for any of them throws
        // ArgumentNullException.
        _itemModel = itemModel ?? throw new ArgumentNullException(nameof(itemModel));
        _pageHost = pageHost ?? throw new ArgumentNullException(nameof(pageHost));
        _ownerPageId = pageId ?? throw new ArgumentNullException(nameof(pageId));

        // update to actual source connection state
        _schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();
        // Written to the backing field directly, so no notification is raised during construction;
        // true when the schema model has a source for the item's identifier.
        _backingFieldIsSourceConnected = _schemaModel.GetSchemaSource(itemModel.Identifier) is not null;

        // The value wrapper is keyed by the item's identifier, the same key the observer callbacks
        // match against.
        if (valueDescriptor is not null)
            this.ValueAndDescriptor = new ValueAndDescriptor(valueDescriptor, _itemModel.Identifier);
    }


    /// <inheritdoc />
    public override Task OnResumeAsync ()
    {
        // A second resume without a suspend returns here, which prevents the model event handlers
        // from being added twice.
        if (_isResumed)
            return Task.CompletedTask;

        _isResumed = true;

        // After subscribing, the properties are pulled from the model so the view also reflects
        // changes made while suspended.
        SubscribeToItemEvents(true);

        // update properties
        UpdatePropertiesFromModel(_itemModel);

        return Task.CompletedTask;
    }


    /// <inheritdoc />
    public override Task OnSuspendAsync ()
    {
        // Mirrors the resume guard so handlers are removed only once.
        if (!_isResumed)
            return Task.CompletedTask;

        _isResumed = false;

        SubscribeToItemEvents(false);

        // clear values
        ValueAndDescriptor?.ResetValues();

        return Task.CompletedTask;
    }


    #region IValueObserver

    /// <summary>
    /// Runs only while resumed; the connection id is mapped to a cache key through the schema
    /// model, and updates for other connections are ignored.
    /// </summary>
    public void OnValuesReceived (object? sender, ValueChangedEventArgs args)
    {
        if (!_isResumed)
            return;

        // Unknown connection ids are logged and the update is dropped.
        if (!_schemaModel.TryGetCacheKeyForConnectionId(args.ConnectionId, out var connectionKey))
        {
            Logger.Warn("Connection key not found while trying to update value.");
            return;
        }

        // don't update if it is from another connection
        if (connectionKey != this._itemModel.Identifier)
            return;

        // A null wrapper counts as no change; notification and reformatting happen only when
        // UpdateValue returns true.
        if (ValueAndDescriptor?.UpdateValue(args.ValueUpdates) ?? false)
        {
            RaisePropertyChanged(nameof(ValueAndDescriptor));

            // update formatting
            UpdateFormatSettingsForCurrentValue();
        };
    }


    /// <summary>
    /// Only a Disconnected status on this item's connection has an effect; IsSourceConnected is not
    /// changed here.
    /// </summary>
    public void OnConnectionStatusChanged (object? sender, ConnectionStatusChangedEventArgs args)
    {
        if (!_isResumed)
            return;

        if (!_schemaModel.TryGetCacheKeyForConnectionId(args.ConnectionId, out var connectionKey))
        {
            Logger.Warn("Connection key not found while trying to update connection status.");
            return;
        }

        // don't update if it is from another connection
        if (connectionKey != this._itemModel.Identifier)
            return;


        // reset value to default
        if (args.Status == ConnectionStatus.Disconnected)
        {
            // After the reset the formatting is recomputed, so the item shows the setting chosen
            // for the reset value.
            ValueAndDescriptor?.ResetValues();
            RaisePropertyChanged(nameof(ValueAndDescriptor));

            // update formatting
            UpdateFormatSettingsForCurrentValue();
        }
    }

    #endregion


    /// <summary>
    ///   Checks whether this value item holds the passed schema value item.
    /// </summary>
    /// <param name="item"> The schema item to check with. </param>
    /// <returns>
    ///   <see langword="true"/> if the viewmodel points to the exact same database item; otherwise <see langword="false"/>.
    /// </returns>
    public bool EqualsItem (ISchemaValueItem item)
    {
        // A null item never matches; otherwise items are compared by Guid, not by reference.
        if (item is null)
            return false;

        return _itemModel.Guid.Equals(item.Guid);
    }


    public void UpdatePosition (double newPosX, double newPosY)
    {
        // Only the model is updated; Position follows through OnItemPositionChanged while resumed.
        _itemModel.UpdatePosition(newPosX, newPosY);
    }


    public ISchemaValueItem GetWrappedItem () => this._itemModel;

    #region Commands

    private IAsyncCommand? _backingFieldOpenItemConfigurationDialogCommand;

    public IAsyncCommand OpenItemConfigurationDialogCommand
    {
        get {
            // The command is created on first access and reused afterwards.
            _backingFieldOpenItemConfigurationDialogCommand ??= new AsyncCommand(
                execute: async () => {
                    // create copy of settings to restore in negative case
                    ISchemaValueItem restoreCopy = (ISchemaValueItem) _itemModel.Clone();

                    // The owning page is excluded, so an item cannot be linked to its own page.
                    var availablePages = _pageHost.GetSchemaPages()
                                                  .Where(x => x.PageId != _ownerPageId)
                                                  .ToList();

                    // The dialog receives the live model, so its edits apply directly; the clone
                    // taken before it allows them to be undone.
                    var viewModel = new SchemaItemValueSettingsDialogViewModel(_itemModel, availablePages);
                    var result = await DialogController.ShowDialogAsync(viewModel)
                                                        .ConfigureAwait(false);

                    // Only a Negative result restores the clone; any other result keeps the
                    // dialog's edits.
                    if (result is DialogResult.Negative)
                        _itemModel.Apply(restoreCopy);
                },
                errorHandler: this);

            return _backingFieldOpenItemConfigurationDialogCommand;
        }
    }

    private IAsyncCommand? _backingFieldNavigateToLinkedPageCommand;
    
    public IAsyncCommand NavigateToLinkedPageCommand
    {
        get {
            _backingFieldNavigateToLinkedPageCommand ??= new AsyncCommand(
                execute: async () => {
                    // A blank link is only logged; navigation is still attempted with it, and a
                    // false result leads to the error dialog below.
                    var pageLinkId = _itemModel.PageLinkIdentifier;

                    if (string.IsNullOrWhiteSpace(pageLinkId))
                    {
                        Logger.Warn("Tried to navigate to the linked target page although no link is configured.");
                    }

                    // A false result from the host is logged with the page id and reported to the
                    // user in an error dialog.
                    if (!await _pageHost.NavigateToSchemaPageAsync(pageLinkId)
                                        .ConfigureAwait(false))
                    {
                        Logger.Error("Navigate to the linked target page failed. PageID=" + pageLinkId);
                        var title = ViewLocalizationManager.Instance.DIAG_SCHEMA_NAVIGATE_INVALID_TITLE;
                        var message = ViewLocalizationManager.Instance.DIAG_SCHEMA_NAVIGATE_INVALID_MSG;

                        var viewModel = GenericDialogViewModel.FromError(title, message).Build();

                        await DialogController.ShowDialogAsync(viewModel)
                                              .ConfigureAwait(true);
                    }
                },
                errorHandler: this
            );

            return _backingFieldNavigateToLinkedPageCommand;
        }
    }

    #endregion


    #region Helper methods

    /// <summary>
    /// Copies each mirrored property from the model, then chooses the formatting for the current
    /// value.
    /// </summary>
    private void UpdatePropertiesFromModel (ISchemaValueItem model)
    {
        this.Position = new Point(model.PositionX, model.PositionY);
        this.Caption = model.Caption;
        this.HasPageLink = !string.IsNullOrWhiteSpace(model.PageLinkIdentifier);

        this.FontSize = model.FontSize;
        this.DoRenderOnlyValue = model.DoRenderValueOnly;
        this.IconResource = model.IconResource;

        UpdateFormatSettingsForCurrentValue();
    }


    /// <summary>
    /// Adds or removes the same pair of handlers, keeping subscription and unsubscription
    /// symmetric.
    /// </summary>
    private void SubscribeToItemEvents (bool doSubscribe)
    {
        if (doSubscribe)
        {
            _itemModel.OnPositionChanged += this.OnItemPositionChanged;
            _itemModel.OnItemPropertyChanged += this.OnItemPropertyChanged;
        }
        else
        {
            _itemModel.OnPositionChanged -= this.OnItemPositionChanged;
            _itemModel.OnItemPropertyChanged -= this.OnItemPropertyChanged;
        }
    }


    /// <summary>
    /// Null or non-numeric values use the Default setting. Otherwise the settings are scanned in
    /// list order and the first enabled Equals, AboveThreshold or BelowThreshold match wins; the
    /// Default setting is used only if nothing matches.
    /// </summary>
    private void UpdateFormatSettingsForCurrentValue()
    {
        var value = ValueAndDescriptor?.Value;

        if (value is null)
        {
            SetDefaultFormatSettings();
            return;
        }

        if (!ValueConversionUtil.TryConvertToNumericValue(in value, out double numericValue))
        {
            SetDefaultFormatSettings();
            return;
        }

        SchemaItemFormatSettings? defaultFormat = null;

        // Example with [Default, Above 50, Below 10]: 60 applies Above, 5 applies Below, 30 and
        // exactly 50 match nothing and fall back to Default, since both comparisons are strict.
        foreach (var settings in _itemModel.FormatSettings)
        {
            switch (settings.FormatSettingsKind)
            {
                case FormatSettingsKind.Default:
                    defaultFormat = settings;
                    break;

                case FormatSettingsKind.Equals:
                    if (!settings.IsEnabled || Math.Abs(numericValue - settings.Threshold) >= DOUBLE_EQUALS_TOLERANCE)
                        break;

                    ApplyFormatSetting(in settings);
                    return;

                case FormatSettingsKind.AboveThreshold:
                    if (!settings.IsEnabled || numericValue <= settings.Threshold)
                        break;

                    ApplyFormatSetting(in settings);
                    return;

                case FormatSettingsKind.BelowThreshold:
                    if (!settings.IsEnabled || numericValue >= settings.Threshold)
                        break;

                    ApplyFormatSetting(in settings);
                    return;
            }
        }

        // Without a Default entry the previous color and flashing state remain.
        if (defaultFormat is null)
        {
            Logger.Warn("Did not find the default format settings for schema item!");
            return;
        }

        ApplyFormatSetting(in defaultFormat);
    }


    private void SetDefaultFormatSettings()
    {
        // Uses the first Default entry if the list holds more than one.
        var formatSettings = _itemModel.FormatSettings.FirstOrDefault(x => x.FormatSettingsKind == FormatSettingsKind.Default);

        if (formatSettings is null)
        {
            Logger.Error("Did not find the default setting for the schema item!");
            return;
        }

        ApplyFormatSetting(in formatSettings);
    }


    /// <summary>
    /// The color passes through the FontColor setter, so an invalid hex string keeps the previous
    /// color while the flashing state still changes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ApplyFormatSetting (in SchemaItemFormatSettings settings)
    {
        FontColor = settings.ColorHex;
        IsFlashing = settings.IsFlashingEnabled;
    }

    #endregion


    #region Eventhandler

    private void OnItemPositionChanged (object? sender, PositionChangedEventArgs e)
    {
        // The position is taken from the event arguments rather than read back from the model.
        Position = new Point(e.PositionX, e.PositionY);
    }


    /// <summary>
    /// Only the properties flagged in the event are refreshed; a format change recomputes color and
    /// flashing for the current value.
    /// </summary>
    private void OnItemPropertyChanged (object? sender, SchemaItemPropertyChangedEventArgs e)
    {
        if (e.HasCaptionChanged)
            Caption = _itemModel.Caption;

        if (e.HasDoRenderValueOnlyChanged)
            DoRenderOnlyValue = _itemModel.DoRenderValueOnly;

        if (e.HasFontSizeChanged)
            FontSize = _itemModel.FontSize;

        if (e.HasIconChanged)
            IconResource = _itemModel.IconResource;

        if (e.HasPageLinkChanged)
            HasPageLink = !string.IsNullOrWhiteSpace(_itemModel.PageLinkIdentifier);

        if (e.HasFormatSettingsChanged)
            UpdateFormatSettingsForCurrentValue();
    }

    #endregion
}
