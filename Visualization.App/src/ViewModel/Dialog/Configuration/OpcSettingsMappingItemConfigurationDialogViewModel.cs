/*
 * Backs a dialog that edits the position and instrument range of one OPC node configuration while
 * its caption, id and unit stay fixed. The constructor loads the editable properties from the
 * given configuration, the view validates each field through IDataErrorInfo, and ApplyCommand
 * closes the dialog with OK only when CheckAllFieldsValid passes. After OK the caller reads
 * GetConfiguration, which merges the edited values with the fixed ones from the configuration kept
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using JetBrains.Annotations;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Model.Plugins.OpcServer.ViewModel;
using Visualization.App.View.Dialog;

// ReSharper disable ExplicitCallerInfoArgument

namespace Visualization.App.ViewModel.Dialog.Configuration
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    class OpcSettingsMappingItemConfigurationDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        private readonly HashSet<int> _allowedPositions;
        private readonly StaticNodeConfiguration _origConfiguration;

        /// <summary>
        /// C'TOR
        /// </summary>
        public OpcSettingsMappingItemConfigurationDialogViewModel([NotNull] StaticNodeConfiguration configuration,
            [NotNull] IList<int> availablePositions)
             : base(null)
        {
            if(configuration == null) { throw new ArgumentNullException(nameof(configuration)); }

            // Caption, AssignedId and Unit for GetConfiguration are read from this clone, not from
            // the caller's object.
            _origConfiguration = configuration.Clone();

            // Duplicate positions collapse in the set; a null list throws ArgumentNullException on
            // the next line.
            var tmp = availablePositions?.ToHashSet();
            _allowedPositions = tmp ?? throw new ArgumentNullException(nameof(availablePositions));
            // The node's current position is added so leaving it unchanged stays valid, e.g. free
            // positions {3, 7} with current 5 allow 3, 5 and 7.
            _allowedPositions.Add(configuration.Position);

            Position = configuration.Position;
            Unit = configuration.Unit;
            InstrumentRangeMin = configuration.InstrumentRangeMin;
            InstrumentRangeMax = configuration.InstrumentRangeMax;

            var fmt = ViewLocalizationManager.Instance.DIAG_OPC_CONFIG_WINDOW_TITLE;
            // The localized title is a format string whose placeholder receives the caption.
            WindowTitle = string.Format(CultureInfo.InvariantCulture, fmt, configuration.Caption);
        }

        /// <summary>
        /// See base.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        /// <summary>
        /// See base.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The title.
        /// </summary>
        public override string WindowTitle { get; }

        private int _backingFieldPosition;
        /// <summary>
        /// Override the register position.
        /// </summary>
        public int Position
        {
            get
            {
                return _backingFieldPosition;
            }
            set
            {
                if (_backingFieldPosition == value) { return; }
                _backingFieldPosition = value;
                RaisePropertyChanged();
                // AreAllFieldsValid is computed, so it is announced here for bindings to re-read
                // it.
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }
        /// <summary>
        /// The only unit is read-only.
        /// </summary>
        public string Unit { get; }

        private double _backingFieldInstrumentRangeMin;
        /// <summary>
        /// The minimum value of the <see cref="Unit"/>.
        /// </summary>
        public double InstrumentRangeMin
        {
            get
            {
                return _backingFieldInstrumentRangeMin;
            }
            set
            {
                if (_backingFieldInstrumentRangeMin.Equals(value)) { return; }
                _backingFieldInstrumentRangeMin = value;
                RaisePropertyChanged();
                // Each bound is validated against the other, so announcing InstrumentRangeMax
                // makes the view re-query its error too; e.g. with Min 0 and Max 100, setting Min
                // to 150 flags both fields, and then raising Max to 200 clears both.
                RaisePropertyChanged(nameof(InstrumentRangeMax));
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }

        private double _backingFieldInstrumentRangeMax;
        /// <summary>
        /// The maximum value of the <see cref="Unit"/>.
        /// </summary>
        public double InstrumentRangeMax
        {
            get
            {
                return _backingFieldInstrumentRangeMax;
            }
            set
            {
                if (_backingFieldInstrumentRangeMax.Equals(value)) { return; }
                _backingFieldInstrumentRangeMax = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(InstrumentRangeMin));
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }

        /// <summary>
        /// Check if the user entered valid values.
        /// </summary>
        public bool AreAllFieldsValid => CheckAllFieldsValid();

        /// <summary>
        /// Get the overridding configuration after the dialog with <see cref="DialogResult.OK"/> has closed.
        /// </summary>
        public StaticNodeConfiguration GetConfiguration()
        {
            return new StaticNodeConfiguration
            {
                Position = this.Position,
                AssignedId = _origConfiguration.AssignedId,
                Caption = _origConfiguration.Caption,
                InstrumentRangeMin = this.InstrumentRangeMin,
                InstrumentRangeMax = this.InstrumentRangeMax,
                Unit = _origConfiguration.Unit
            };
        }

        private IAsyncCommand _applyCommand;
        /// <summary>
        /// Try to overwrite the configuration.
        /// </summary>
        public IAsyncCommand ApplyCommand
        {
            get
            {
                return _applyCommand ?? (_applyCommand = new AsyncCommand(() =>
                    {
                        // With invalid fields the command does nothing and the dialog stays open.
                        if(AreAllFieldsValid) { Completion?.TrySetResult(DialogResult.OK); }
                    }, this));
            }
        }

        private IAsyncCommand _cancelCommand;
        /// <summary>
        /// Cancel changing the configuration.
        /// </summary>
        public IAsyncCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new AsyncCommand(() => Completion?.TrySetResult(DialogResult.Cancel), this));
            }
        }

        /// <summary>
        /// Validation.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Validation.
        /// </summary>
        public string this[string columnName] => Validate(columnName);

        private string Validate(string propertyName)
        {
            // An empty string tells the binding the field is valid.
            var errorMessage = string.Empty;
            switch (propertyName)
            {
                case nameof(InstrumentRangeMax):
                    {
                        // Equal bounds are accepted; only Max strictly below Min is an error.
                        if (InstrumentRangeMax < InstrumentRangeMin)
                        {
                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_OPC_INSTRUMENT_RANGE_INVALID;
                        }
                    }
                    break;
                case nameof(InstrumentRangeMin):
                    {
                        if (InstrumentRangeMin > InstrumentRangeMax)
                        {
                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_OPC_INSTRUMENT_RANGE_INVALID;
                        }
                    }
                    break;
                case nameof(Position):
                    {
                        if (!_allowedPositions.Contains(Position))
                        {
                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_OPC_POS_ALREADY_IN_USE;
                        }
                    }
                    break;
                // Any property without a rule is logged and reported as invalid with a general
                // message.
                default:
                    Logger.Warn("Validation not implemented for property: " + propertyName);
                    errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                    break;
            }
            return errorMessage;
        }

        private bool CheckAllFieldsValid()
        {
            // Repeats the per-field rules of Validate in one flag, so ApplyCommand and bindings
            // need not query the indexer per field; equal bounds such as 5 and 5 pass.
            return _allowedPositions.Contains(Position) && InstrumentRangeMax >= InstrumentRangeMin;
        }
    }
}
