using System;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Plugin;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.ViewModel.Dialog.Configuration;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// Viewmodel for a single row in the OPC settings mapping tab.
    /// The OPC settings mapping view contains this type of viewmodel multiple times (one for each row).
    /// </summary>
    internal class OpcSettingsMappingItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Fallback instrument range used by Drop when the dragged value has no default trendline
        /// config, e.g. a value without one gets 0 to 100.
        /// </summary>
        private const int DEFAULT_INSTRUMENT_RANGE_MIN = 0;
        private const int DEFAULT_INSTRUMENT_RANGE_MAX = 100;

        private readonly CacheKey _cacheKey;
        private readonly string _sourceIdentifier;
        private readonly IMappingItemListContainer _container;

        /// <summary>
        /// The config and the descriptor are set independently; whichever is set second must carry
        /// the same ID as the first, otherwise the setters throw.
        /// </summary>
        private StaticNodeConfiguration? _assignedConfig;
        private IValueDescriptor? _actualValueDescriptor;
        private bool _backingFieldIsEmpty = true;
        private string _backingFieldCaption = string.Empty;
        private string _backingFieldUnit = string.Empty;
        private double _backingFieldInstrumentRangeMin = 0;
        private double _backingFieldInstrumentRangeMax = 100;
        private bool _backingFieldIsValid = true;
        private string? _backingFieldAssignedId;
        private IAsyncCommand? _backingFieldOpenValueEditDialogCommand;
        private IAsyncCommand? _backingFieldDeleteStaticValueMappingCommand;

        /// <summary>
        /// Value if this item is empty. Empty means it doesn't have an assigned value in the configuration.
        /// </summary>
        public bool IsEmpty
        {
            get => _backingFieldIsEmpty;
            private set
            {
                if (_backingFieldIsEmpty == value)
                {
                    return;
                }
                _backingFieldIsEmpty = value;
                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// Fixed position of this item in the list. Assigned when creating the viewmodel, can't be changed later.
        /// </summary>
        public int Position { get; }

        /// <summary>
        /// Caption of the assigned value.
        /// </summary>
        public string Caption
        {
            get => _backingFieldCaption;
            private set
            {
                if (_backingFieldCaption == value)
                {
                    return;
                }
                _backingFieldCaption = value;
                RaisePropertyChanged(nameof(Caption));
            }
        }

        /// <summary>
        /// Unit of the assigned value.
        /// </summary>
        public string Unit
        {
            get => _backingFieldUnit;
            private set
            {
                if (_backingFieldUnit == value)
                {
                    return;
                }
                _backingFieldUnit = value;
                RaisePropertyChanged(nameof(Unit));
            }
        }

        /// <summary>
        /// Minimum value of the instrument range (typically in instrument units).
        /// </summary>
        public double InstrumentRangeMin
        {
            get => _backingFieldInstrumentRangeMin;
            private set
            {
                // Unlike the other setters there is no equality check, so every UpdateProperties
                // call raises change notifications for both range values.
                _backingFieldInstrumentRangeMin = value;
                RaisePropertyChanged(nameof(InstrumentRangeMin));
            }
        }

        /// <summary>
        /// Maximum value of the instrument range (typically in instrument units).
        /// </summary>
        public double InstrumentRangeMax
        {
            get => _backingFieldInstrumentRangeMax;
            private set
            {
                _backingFieldInstrumentRangeMax = value;
                RaisePropertyChanged(nameof(InstrumentRangeMax));
            }
        }

        /// <summary>
        /// This value indicates if the assigned ID in the configuration matches an actually available value descriptor at runtime.
        /// This can be used to show some indicator if the value configuration is missing at runtime. Keep in mind that the NOT being available
        /// right now does not always mean that everything is invalid. Some values many only become available when a client or a tracking job
        /// is active. Therefore interpret this with some caution!
        /// </summary>
        public bool IsValid
        {
            get => _backingFieldIsValid;
            private set
            {
                if (_backingFieldIsValid == value)
                {
                    return;
                }
                _backingFieldIsValid = value;
                RaisePropertyChanged(nameof(IsValid));
            }
        }

        /// <summary>
        /// ID of the assigned value in the configuration.
        /// </summary>
        public string? AssignedId
        {
            get => _backingFieldAssignedId;
            private set
            {
                if (_backingFieldAssignedId == value)
                {
                    return;
                }
                _backingFieldAssignedId = value;
                RaisePropertyChanged(nameof(AssignedId));
            }
        }

        /// <summary>
        /// Creates a new viewmodel for the position in the list.
        /// </summary>
        public OpcSettingsMappingItemViewModel(int position, string sourceIdentifier, CacheKey cacheKey, IMappingItemListContainer container) : base((ILog)null)
        {
            Position = position;
            _cacheKey = cacheKey;
            _sourceIdentifier = sourceIdentifier ?? throw new ArgumentNullException(nameof(sourceIdentifier));
            _container = container ?? throw new ArgumentNullException(nameof(container));

            // Runs with nothing assigned yet, so a fresh item starts in the empty state with a 0
            // to 0 range rather than the field defaults of 0 to 100.
            UpdateProperties();
        }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Assigns a new configuration to this item.
        /// </summary>
        /// <param name="configuration">The new config.</param>
        /// <exception cref="InvalidOperationException">If ID doesn't match the ID of the already assigned value descriptor.</exception>
        public void SetConfiguration(StaticNodeConfiguration? configuration)
        {
            // A null on either side skips the check, which lets RemoveAssignedValueConfiguration
            // clear both in any order and lets a config load before its descriptor resolves.
            if (_actualValueDescriptor != null && configuration != null && _actualValueDescriptor.Id != configuration.AssignedId)
            {
                throw new InvalidOperationException("Cannot assign a configuration with a different ID than the assigned value descriptor!");
            }

            _assignedConfig = configuration;

            UpdateProperties();
        }

        /// <summary>
        /// Assigns a new value descriptor to this item.
        /// </summary>
        /// <param name="descriptor">The new descriptor.</param>
        /// <exception cref="InvalidOperationException">If ID doesn't match the ID of the already assigned configuration.</exception>
        public void SetValueDescriptor(IValueDescriptor? descriptor)
        {
            if (descriptor != null && _assignedConfig != null && descriptor.Id != _assignedConfig.AssignedId)
            {
                throw new InvalidOperationException("Cannot assign a value descriptor with a different ID than the configuration!");
            }

            _actualValueDescriptor = descriptor;
            UpdateProperties();
        }

        /// <summary>
        /// Clears the assigned value configuration of this item.
        /// </summary>
        public void RemoveAssignedValueConfiguration()
        {
            // The descriptor is cleared first so that the following SetConfiguration(null) can
            // never trip the ID mismatch check.
            SetValueDescriptor(null);
            SetConfiguration(null);
        }

        /// <summary>
        /// Returns the assigned configuration of this item. Returns null if this item is currently empty.
        /// </summary>
        public StaticNodeConfiguration? GetConfiguration()
        {
            if (IsEmpty)
            {
                return null;
            }

            // Built from the displayed properties, so when a descriptor is present the caption and
            // unit are the localized ones, not the stored config values.
            return new StaticNodeConfiguration
            {
                Position = Position,
                Caption = Caption,
                InstrumentRangeMin = InstrumentRangeMin,
                InstrumentRangeMax = InstrumentRangeMax,
                Unit = Unit,
                AssignedId = _assignedConfig?.AssignedId // NOT copied because it has been assigned by an external call (search for "SetValueDescriptor"/"SetConfiguration")
            };
        }

        public bool CanDrop(object dragData)
        {
            // Only empty slots accept a drop; a filled slot has to be cleared or its value moved
            // away first.
            if (!IsEmpty)
            {
                return false;
            }

            if (dragData is OpcSettingsSelectionItemViewModel.DragDropData t)
            {
                // The drop should only be allowed if this mapping item belongs to the same plugin the drag data came from.
                return t.SourceIdentifier == _sourceIdentifier;
            }

            return false;
        }

        public void Drop(object dragData)
        {
            if (!CanDrop(dragData))
            {
                // Reached when Drop is called without a matching CanDrop check, e.g. onto a filled
                // slot or with data from another source.
                Logger.Error("[OpcSettingsMappingItemViewModel.Drop] CanDrop() returned false!");
                return;
            }

            var data = (OpcSettingsSelectionItemViewModel.DragDropData) dragData;
            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            var caption = languageManager.GetString(data.ValueDescriptor.FullQualifiedCaptionTextId, data.CacheKey);
            double filterLower = data.ValueDescriptor.DefaultTrendlineConfig?.ValueAt0Percent ?? DEFAULT_INSTRUMENT_RANGE_MIN;
            double filterUpper = data.ValueDescriptor.DefaultTrendlineConfig?.ValueAt100Percent ?? DEFAULT_INSTRUMENT_RANGE_MAX;

            var unit = string.Empty;
            ITextId? unitTextId = data.ValueDescriptor.UnitTextId;
            if (unitTextId != null)
            {
                unit = languageManager.GetString(unitTextId, data.CacheKey);
            }

            var config = new StaticNodeConfiguration
            {
                AssignedId = data.ValueDescriptor.Id,
                Caption = caption,
                InstrumentRangeMin = filterLower,
                InstrumentRangeMax = filterUpper,
                Unit = unit,
                Position = Position
            };

            // The config must be set before the descriptor: the cleared descriptor check passes,
            // then the descriptor is checked against the new config's ID.
            SetConfiguration(config);
            SetValueDescriptor(data.ValueDescriptor);

            // Both notifications are raised because the set of assigned values changed, not just
            // this slot's settings.
            _container.NotifyIsDirty();
            _container.NotifyAssignedValuesChanged();
        }

        public void MoveConfigurationTo(OpcSettingsMappingItemViewModel target)
        {
            if (target == null) { throw new ArgumentNullException(nameof(target)); }

            if (IsEmpty)
            {
                throw new InvalidOperationException("Cannot move an empty item!");
            }

            var config = GetConfiguration();
            // Captured before clearing, since RemoveAssignedValueConfiguration below nulls the
            // field.
            var valueDescriptor = _actualValueDescriptor;
            if (config == null)
            {
                throw new InvalidOperationException("Cannot move a null configuration!");
            }

            config.Position = target.Position;

            // Clears the target first so its previous descriptor cannot conflict with the incoming
            // config's ID.
            target.RemoveAssignedValueConfiguration();

            target.SetConfiguration(config);
            target.SetValueDescriptor(valueDescriptor);

            // Only this item's container is told about changed assigned values elsewhere; a move
            // keeps the same set of values, so only dirty flags are raised.
            target._container.NotifyIsDirty();

            // Runs after the target is filled; if the target is this item, the config just moved
            // would be cleared again.
            RemoveAssignedValueConfiguration();
            _container.NotifyIsDirty();
        }

        public IAsyncCommand EditValueConfigurationDialogCommand => _backingFieldOpenValueEditDialogCommand ??= new AsyncCommand(async () =>
        {
            if (IsEmpty) { return; }
            await OpenEditValueConfigurationDialogAsync().ConfigureAwait(true);
        }, this);

        public IAsyncCommand DeleteStaticValueMappingCommand => _backingFieldDeleteStaticValueMappingCommand ??= new AsyncCommand(async () =>
        {
            if (IsEmpty) { return; }

            bool deletionConfirmed = await ConfirmDeletionAsync().ConfigureAwait(true);
            if (deletionConfirmed)
            {
                RemoveAssignedValueConfiguration();

                _container.NotifyIsDirty();
                _container.NotifyAssignedValuesChanged();
            }
        }, this);

        private async Task OpenEditValueConfigurationDialogAsync()
        {
            if (IsEmpty) { return; }

            var currentConfig = GetConfiguration();
            // Compared after the dialog to detect whether anything changed, since the dialog works
            // on currentConfig.
            var copy = currentConfig?.Clone();

            var dialogViewModel = new OpcSettingsMappingItemConfigurationDialogViewModel(currentConfig, _container.GetAvailablePositions());
            DialogResult dialogResult = await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);

            if (dialogResult != DialogResult.Primary)
            {
                return;
            }

            var newConfig = dialogViewModel.GetConfiguration();
            // Despite its name this holds the position chosen in the dialog, i.e. the requested
            // new position.
            var oldPosition = newConfig.Position;

            // Nothing changed.
            if (newConfig.Equals(copy))
            {
                return;
            }

            // This indicates that we are creating/updating a configuration for a mapping item that is currently empty. This should NOT
            // be possible. To assign/change a value, the user should be forced to use the drag & drop method.
            if (string.IsNullOrEmpty(newConfig.AssignedId))
            {
                throw new Exception("No value ID assigned in the new configuration!");
            }

            // The value descriptor can't be edited. Therefore we now have the same value descriptor combined with a new configuration.
            // --> Moving the position is IMPOSSIBLE. This just updates the assigned configuration. If the new configuration has a different position, we must move
            // the whole mapping item.

            var localCopy = newConfig.Clone();
            // The config is first stored at the current position; the container's MoveValueMapping
            // then moves it to the chosen one.
            localCopy.Position = Position;
            SetConfiguration(localCopy);

            _container.NotifyIsDirty();

            bool hasPositionChanged = oldPosition != Position;
            if (hasPositionChanged)
            {
                _container.MoveValueMapping(Position, oldPosition);
            }
        }

        private async Task<bool> ConfirmDeletionAsync()
        {
            if (IsEmpty) { return false; }

            var caption = ViewLocalizationManager.Instance.TXT_OPC_REMOVE_VALUE_TOOLTIP;
            var message = ViewLocalizationManager.Instance.DIAG_OPC_REMOVE_VALUE_CONFIRM_MSG;

            var confirmationDialog = GenericDialogViewModel.FromWarning(caption, message)
                                                           .SetDisplayButtons(System.Windows.MessageBoxButton.YesNo)
                                                           .Build();

            // ConfigureAwait(false) means the caller may resume off the UI thread; the delete
            // command then raises change notifications from there.
            DialogResult result = await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(confirmationDialog).ConfigureAwait(false);
            return result == DialogResult.Primary;
        }

        private void UpdateProperties()
        {
            var descriptor = _actualValueDescriptor;
            var config = _assignedConfig;

            // Empty case - nothing assigned.
            if (config == null || string.IsNullOrWhiteSpace(config.AssignedId))
            {
                // Caption and Unit become null here even though they are declared non-nullable,
                // and the range becomes 0 to 0.
                IsEmpty = true;
                IsValid = true;
                Caption = null;
                Unit = null;
                InstrumentRangeMin = 0;
                InstrumentRangeMax = 0;
                AssignedId = null;
                return;
            }

            // From here on: Use the assigned configuration, update the remaining properties based on the value descriptor if present.
            if (descriptor == null)
            {
                // Config assigned, but ID/right value could not be resolved yet. This is mostly the case at startup due to the delayed initialization of the system inside
                // the backend plugin. Therefore we can use the config to prefill the data since this should mostly work, even when the backend is not yet ready.
                IsEmpty = false;
                // Marks the slot as unresolved only; per the IsValid summary the value may still
                // appear later, so this is no proof of a bad config.
                IsValid = false;
                Caption = config.Caption ?? string.Empty;
                Unit = config.Unit ?? string.Empty;
                InstrumentRangeMin = config.InstrumentRangeMin;
                InstrumentRangeMax = config.InstrumentRangeMax;
                AssignedId = config.AssignedId;
                return;
            }

            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            IsEmpty = false;
            IsValid = true;
            // With a descriptor, caption and unit come from the language manager, so
            // config.Caption and config.Unit are ignored for display.
            Caption = languageManager.GetString(descriptor.FullQualifiedCaptionTextId, _cacheKey) ?? string.Empty; ;

            ITextId? unitTextId = descriptor.UnitTextId;
            if (unitTextId == null)
            {
                Unit = string.Empty;
            }
            else
            {
                Unit = languageManager.GetString(unitTextId, _cacheKey) ?? string.Empty;
            }

            // The range always comes from the config, never from the descriptor, so user edits to
            // the range survive.
            InstrumentRangeMin = config.InstrumentRangeMin;
            InstrumentRangeMax = config.InstrumentRangeMax;
            AssignedId = config.AssignedId;
        }
    }
}
