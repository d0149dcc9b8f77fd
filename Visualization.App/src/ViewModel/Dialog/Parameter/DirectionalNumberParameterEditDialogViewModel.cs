/*
 * Edits a float parameter that also has a manual direction (opening, closing, stopped or manual
 * setpoint), while showing the live current and target value. The constructor requires a
 * directional value, takes its direction and initial numbers, and sets the saving mode. While
 * resumed, the dialog observes the data service for its value id. Each incoming update passes
 * through UpdateCurrentAndTargetValue, which drops foreign ids and older timestamps and syncs the
 * direction without echoing it back. Direction changes made by the user recompute the saving mode
 * and, in immediate mode, enqueue the change at once.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
    using System.Threading.Tasks;
    using Common.Util;
    using Communication.Common.Client;
    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Service;
    using Communication.Connection;
    using GalaSoft.MvvmLight;
    using Visualization.App.Utils;
    using Visualization.App.View.Dialog;

    internal class DirectionalNumberParameterEditDialogViewModel : FloatParameterEditDialogViewModel,
                                                                   IValueObserver
    {
        private readonly string _valueId;
        /// <summary>
        /// The last accepted value, whose timestamp guards against out-of-order updates; it starts
        /// as the constructor's value.
        /// </summary>
        private IValue _lastValue;

        private ManualValueDirectionMode _backingFieldManualDirectionMode;
        private bool _backingFieldDoShowMovingState;
        private bool _backingFieldIsMoving;
        private double _backingFieldCurrentValue;
        private double _backingFieldTargetValue;

        public DirectionalNumberParameterEditDialogViewModel(
            IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest
        ) : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // _lastValue must be set before UpdateCurrentAndTargetValue runs, since that method
            // compares timestamps against it. An equal timestamp passes, so the initial value is
            // accepted.
            this._lastValue = valueAndDescriptor.Value;
            // GetDirectionModeFromValue throws for null or non-directional values, so this dialog
            // can only be built for directional values. The backing field is written directly to
            // skip the immediate-save side effect of the setter.
            this._backingFieldManualDirectionMode = GetDirectionModeFromValue(valueAndDescriptor.Value);
            // Runs after the direction is known, because the saving mode depends on
            // ManualDirectionMode.
            this.UpdateSavingMode(this.ValueMode);

            // _valueId must be assigned first, because UpdateCurrentAndTargetValue ignores values
            // whose Id differs from it.
            this._valueId = valueAndDescriptor.ValueDescriptor.Id;
            this.UpdateCurrentAndTargetValue(valueAndDescriptor.Value, isInitial: true);
            this.DoShowMovingState = valueAndDescriptor.Value is TargetPositionManualFloatValue;
        }

        public ManualValueDirectionMode ManualDirectionMode
        {
            get => this._backingFieldManualDirectionMode;
            set
            {
                if (value == this._backingFieldManualDirectionMode)
                {
                    return;
                }

                // Both the enum and its nullable-bool view are notified.
                // OnManualDirectionModeChanged can then save immediately, so server-driven updates
                // go through UpdateManualDirectionModeWithoutValueUpdate instead.
                this._backingFieldManualDirectionMode = value;
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(this.ManualDirectionModeAsNullableBool));
                this.OnManualDirectionModeChanged();
            }
        }

        /// <summary>
        /// Tri-state view for a toggle: Opening maps to true, Closing to false, and every other
        /// direction, Manual included, reads as null. Writing null always selects Stopped, so
        /// reading null and writing it back turns Manual into Stopped.
        /// </summary>
        public bool? ManualDirectionModeAsNullableBool
        {
            get => this.ManualDirectionMode switch
            {
                ManualValueDirectionMode.Opening => true,
                ManualValueDirectionMode.Closing => false,
                _ => null
            };
            set => this.ManualDirectionMode = value switch
            {
                true => ManualValueDirectionMode.Opening,
                false => ManualValueDirectionMode.Closing,
                _ => ManualValueDirectionMode.Stopped
            };
        }

        public bool DoShowMovingState
        {
            get => this._backingFieldDoShowMovingState;
            private set
            {
                if (value == this._backingFieldDoShowMovingState)
                {
                    return;
                }

                this._backingFieldDoShowMovingState = value;
                this.RaisePropertyChanged();
            }
        }

        public bool IsMoving
        {
            get => this._backingFieldIsMoving;
            private set
            {
                if (this._backingFieldIsMoving == value)
                {
                    return;
                }

                this._backingFieldIsMoving = value;
                this.RaisePropertyChanged();
            }
        }

        public double CurrentValue
        {
            get => this._backingFieldCurrentValue;
            private set
            {
                // Changes smaller than the tolerance (0.00001) are treated as equal and raise no
                // notification. A NaN backing value never compares as close, so the first real
                // value is always taken.
                if (Math.Abs(this._backingFieldCurrentValue - value) < FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    return;
                }

                this._backingFieldCurrentValue = value;
                this.RaisePropertyChanged();
                // The formatted string is computed from CurrentValue, so it must be re-announced
                // with it.
                this.RaisePropertyChanged(nameof(this.FormattedCurrentValueString));
            }
        }

        public string FormattedCurrentValueString
        {
            get
            {
                string? formattedString;
                // Float and double extremes and infinities get symbolic text first. Otherwise the
                // value uses number format with Decimals places plus the unit; for example 12.345
                // with Decimals 2 gives "12.35" and the unit in an invariant-style culture.
                if (this.TryGetSpecialFormattedValueString(this.CurrentValue, out formattedString))
                {
                    return formattedString;
                }

                return this.CurrentValue.ToString($"N{this.Decimals}", this.ConverterCulture) + " " + this.UnitString;
            }
        }

        public double TargetValue
        {
            get => this._backingFieldTargetValue;
            private set
            {
                if (Math.Abs(this._backingFieldTargetValue - value) < FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    return;
                }

                this._backingFieldTargetValue = value;
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(this.FormattedTargetValueString));
            }
        }

        public string FormattedTargetValueString
        {
            get
            {
                string? formattedString;
                if (this.TryGetSpecialFormattedValueString(this.TargetValue, out formattedString))
                {
                    return formattedString;
                }

                // Same formatting as the current value, so both read alike side by side.
                return this.TargetValue.ToString($"N{this.Decimals}", this.ConverterCulture) + " " + this.UnitString;
            }
        }

        public override async Task OnResumeAsync()
        {
            await base.OnResumeAsync();

            // The observer is registered before its subscription is added, so updates for _valueId
            // have a receiver. OnSuspendAsync undoes the registration.
            this.Connection.DataService.Register(this, IValueDataService.NotifyMode.OnPostEmitterCycle);
            this.Connection.DataService.UpdateSubscriptionAdd(this, new[] { this._valueId });
        }

        public override async Task OnSuspendAsync()
        {
            // The observer is unregistered before the base suspend, so no update arrives while the
            // dialog is suspending.
            this.Connection.DataService.UnregisterObserver(this);
            await base.OnSuspendAsync();
        }

        protected override void OnValueModeChanged(ValueMode oldMode, ValueMode newMode)
        {
            // On a mode switch the dialog keeps its bottom edge and horizontal centre fixed while
            // its height changes.
            const IWindowDialog.SizeChangeBehavior heightChangeBehavior = IWindowDialog.SizeChangeBehavior.VerticalAnchorBottom;
            this.WindowSizeChangeBehavior = heightChangeBehavior | IWindowDialog.SizeChangeBehavior.HorizontalCenter;

            // Recomputed before the base handling, which sees the updated saving flags.
            this.UpdateSavingMode(newMode);
            base.OnValueModeChanged(oldMode, newMode);
        }

        protected override bool? GetIsAutomaticModeInternal(ValueMode mode)
        {
            // In the directional style the mode control is tri-state. Automatic reads as null, the
            // Manual direction reads as true, and any other direction in manual mode reads as
            // false.
            if (this.ModeSelectionStyle == ValueModeSelectionStyle.DirectionalAutomaticManual)
            {
                if (mode == ValueMode.Automatic)
                {
                    return null;
                }

                return this.ManualDirectionMode == ManualValueDirectionMode.Manual;
            }

            return base.GetIsAutomaticModeInternal(mode);
        }

        protected override void SetIsAutomaticModeInternal(bool? mode)
        {
            if (this.ModeSelectionStyle == ValueModeSelectionStyle.DirectionalAutomaticManual)
            {
                // This is the inverse of GetIsAutomaticModeInternal. The direction is set before
                // ValueMode, so OnManualDirectionModeChanged still runs against the old ValueMode.
                if (!mode.HasValue)
                {
                    this.ManualDirectionMode = ManualValueDirectionMode.Stopped;
                    this.ValueMode = ValueMode.Automatic;
                    return;
                }

                if (mode.Value)
                {
                    this.ManualDirectionMode = ManualValueDirectionMode.Manual;
                    this.ValueMode = ValueMode.Manual;
                    return;
                }

                // Any directional mode
                this.ManualDirectionMode = ManualValueDirectionMode.Stopped;
                this.ValueMode = ValueMode.Manual;
                return;
            }

            base.SetIsAutomaticModeInternal(mode);
        }

        private void UpdateSavingMode(ValueMode newMode)
        {
            switch (this.ModeSelectionStyle)
            {
                // In these styles, automatic mode and the pure direction commands (Stopped,
                // Opening, Closing) save immediately. Only the Manual direction, where a setpoint
                // is typed, waits for explicit confirmation.
                case ValueModeSelectionStyle.Automatic:
                case ValueModeSelectionStyle.DirectionalAutomaticManual:
                {
                    if (newMode == ValueMode.Automatic)
                    {
                        this.IsImmediateSavingMode = true;
                    }
                    else
                    {
                        this.IsImmediateSavingMode = this.ManualDirectionMode switch
                        {
                            ManualValueDirectionMode.Stopped or ManualValueDirectionMode.Opening or ManualValueDirectionMode.Closing => true,
                            _ => false
                        };
                    }
                    break;
                }

                default:
                {
                    // Every other selection style saves only on confirmation.
                    this.IsImmediateSavingMode = false;
                    break;
                }
            }

            if (this.ModeSelectionStyle == ValueModeSelectionStyle.DirectionalAutomaticManual)
            {
                // In the directional style, a Manual setpoint is confirmed with Apply rather than
                // Save; all other cases clear this flag.
                this.IsApplyInsteadOfSavingMode = this.ManualDirectionMode == ManualValueDirectionMode.Manual;
                return;
            }

            this.IsApplyInsteadOfSavingMode = false;
        }

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            // Target-position values in manual mode carry both the direction and the edited
            // setpoint, while automatic values carry neither.
            if (originalValueType == typeof(TargetPositionManualFloatValue))
            {
                return this.ValueMode switch
                {
                    ValueMode.Automatic => TargetPositionManualFloatValue.CreateAutomaticValue(valueId, DateTime.Now, isEditable: true),
                    _ => TargetPositionManualFloatValue.CreateManualValue(valueId, DateTime.Now, this.ManualDirectionMode, this.EditableValue, isEditable: true)
                };
            }

            if (originalValueType == typeof(DirectionalManualFloatValue))
            {
                // Plain directional values in manual mode carry only the direction, so
                // EditableValue is not sent.
                return this.ValueMode switch
                {
                    ValueMode.Automatic => DirectionalManualFloatValue.CreateAutomaticValue(valueId, DateTime.Now, isEditable: true),
                    _ => DirectionalManualFloatValue.CreateManualValue(valueId, DateTime.Now, this.ManualDirectionMode, isEditable: true)
                };
            }

            // Non-directional types fall back to the float handling.
            return base.GetNewValue(originalValueType, valueId);
        }

        private static ManualValueDirectionMode GetDirectionModeFromValue(IValue value)
            => value switch
            {
                TargetPositionManualFloatValue targetPosition => targetPosition.ManualDirection,
                DirectionalManualFloatValue directional => directional.ManualDirection,
                null => throw new ArgumentNullException(nameof(value)),
                _ => throw new ArgumentException("Passed a non-directional value or value is not implemented yet. " +
                                                 $"({value.GetType().Name})", nameof(value)),
            };

        private void OnManualDirectionModeChanged()
        {
            // The saving mode depends on the direction, so it is refreshed before deciding whether
            // to send immediately.
            this.UpdateSavingMode(this.ValueMode);

            if (this.IsImmediateSavingMode)
            {
                this.TryEnqueueImmediateValueChanges();
            }
        }

        private void UpdateCurrentAndTargetValue(IValue? value, bool isInitial = false)
        {
            // Updates for other ids, null values and non-directional values are ignored, which
            // lets OnValuesReceived pass every update of a batch here.
            if (value is null || value.Id != this._valueId || value is not DirectionalManualFloatValue directionalValue)
            {
                return;
            }

            // Strictly older updates are dropped with a warning; an update with the same timestamp
            // is accepted.
            if (value.Timestamp < this._lastValue.Timestamp)
            {
                Logger.Warn($"[{nameof(DirectionalNumberParameterEditDialogViewModel)}.{nameof(this.UpdateCurrentAndTargetValue)}]" +
                            " Received a value update with an older timestamp!\n" +
                            $"Last value timestamp:\t{this._lastValue.Timestamp.ToStringWithMs()}\n" +
                            $"New value timestamp:\t{value.Timestamp.ToStringWithMs()}");
                return;
            }

            this._lastValue = value;

            double numericValue;
            // When conversion fails, CurrentValue keeps its previous number, but _lastValue has
            // already advanced.
            if (ValueConversionUtil.TryConvertToNumericValue(in value, out numericValue))
            {
                this.CurrentValue = numericValue;
                // The initial call from the constructor is not logged; only live updates are.
                if (!isInitial)
                {
                    Logger.Info($"[{nameof(DirectionalNumberParameterEditDialogViewModel)}.{nameof(this.UpdateCurrentAndTargetValue)}]" +
                                $" New value update: {this.FormattedCurrentValueString}");
                }
            }

            if (value is DirectionalManualFloatValue manualFloatValue)
            {
                this.TargetValue = manualFloatValue.ManualValue;
            }

            if (value is TargetPositionManualFloatValue targetPosition)
            {
                // IsMoving is updated only for target-position values; it is true until the
                // reported target position is reached.
                this.IsMoving = !targetPosition.IsTargetPositionReached;
            }

            var manualDirectionMode = directionalValue.ManualDirection;

            // The server's direction is taken only while the user is not entering a Manual
            // setpoint, so a setpoint being typed is not switched away by an incoming update.
            if (this.ManualDirectionMode != ManualValueDirectionMode.Manual)
            {
                this.UpdateManualDirectionModeWithoutValueUpdate(manualDirectionMode);
            }
        }

        private void UpdateManualDirectionModeWithoutValueUpdate(ManualValueDirectionMode direction)
        {
            // Writes the backing field directly so OnManualDirectionModeChanged does not run,
            // which keeps a server-reported direction from being enqueued and sent back.
            this._backingFieldManualDirectionMode = direction;
            this.RaisePropertyChanged(nameof(this.ManualDirectionMode));
            this.RaisePropertyChanged(nameof(this.ManualDirectionModeAsNullableBool));
        }

        #region IValueObserver

        public void OnValuesReceived(object? sender, ValueChangedEventArgs args)
        {
            // Each update goes through the id and timestamp filter, so a batch for many values
            // only affects this dialog's own value.
            foreach (var value in args.ValueUpdates)
            {
                this.UpdateCurrentAndTargetValue(value);
            }
        }

        public void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs args)
        {
            // Not needed.
        }

        #endregion
    }
}
