using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ZENROVEX.MVVM.Command;
using Common.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Helper;
using Visualization.App.ViewModel.Helper.OxyPlot;

// ReSharper disable ArgumentsStyleLiteral
#pragma warning disable VSTHRD100

namespace Visualization.App.ViewModel.Dialog.Parameter.PointArray
{
    /// <summary>
    ///     A view model to allow editing of point arrays that either represent a curve or a heating curve.
    /// </summary>
    internal class PointArrayParameterEditDialogViewModel : AbstractParameterEditDialogViewModel
    {
        /// <summary>
        ///     Gets the value descriptor of the point array to edit.
        /// </summary>
        private readonly Communication.Common.Values.Descriptor.PointArrayValueDescriptor _pointArrayValueDescriptor;

        #region UI states

        /// <summary>
        ///     Gets the plot model to display.
        /// </summary>
        private PointArrayPlotModel _backingFieldPlotModel;

        /// <summary>
        ///     Gets the selected point.
        /// </summary>
        private AnnotatedDataPoint _backingFieldSelectedPoint;

        /// <summary>
        ///     Determines whether the point can be moved to the left.
        /// </summary>
        private bool _backingFieldCanMoveSelectedPointLeft = true;

        /// <summary>
        ///     Determines whether the point can be moved upwards.
        /// </summary>
        private bool _backingFieldCanMoveSelectedPointUp = true;

        /// <summary>
        ///     Determines whether the point can be moved to the right.
        /// </summary>
        private bool _backingFieldCanMoveSelectedPointRight = true;

        /// <summary>
        ///     Determines whether the point can be moved downwards.
        /// </summary>
        private bool _backingFieldCanMoveSelectedPointDown = true;

        /// <summary>
        ///     Gets the command to move the selected point.
        /// </summary>
        private IAsyncCommand<Direction> _backingFieldMoveSelectedPointCommand;

        #endregion

        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="PointArrayParameterEditDialogViewModel" /> class.
        /// </summary>
        /// <param name="connection">The boiler connection.</param>
        /// <param name="valueAndDescriptor">The value and the descriptor to edit.</param>
        /// <param name="doUseForcingRequest">A value indicating whether to use a request with forcing or an ordinary request.</param>
        public PointArrayParameterEditDialogViewModel(Communication.Connection.IBoilerConnection connection,
            Communication.Common.Values.ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // The constructor rejects any other descriptor type, so the rest of the class can rely
            // on _pointArrayValueDescriptor being set.
            if (!(valueAndDescriptor.ValueDescriptor is Communication.Common.Values.Descriptor.PointArrayValueDescriptor
                    pointArrayDescriptor))
            {
                // This should never happen! Views must ensure that!
                throw new ArgumentException("Value descriptor is not a point array value descriptor.");
            }

            _pointArrayValueDescriptor = pointArrayDescriptor;
            // This is set because a heating curve edit can send several values, the editable
            // limits plus the point array.
            IsMultiValueParameter = true;
        }

        #endregion

        #region UI state bindings

        /// <summary>
        ///     Gets the plot model to display.
        /// </summary>
        public PointArrayPlotModel PlotModel
        {
            get => _backingFieldPlotModel;
            private set
            {
                // Units and input validity depend on the plot model, so they are refreshed only
                // when the model instance actually changes.
                if (SetBackingField(ref _backingFieldPlotModel, value))
                {
                    RaisePropertyChanged(nameof(HorizontalAxisUnit));
                    RaisePropertyChanged(nameof(VerticalAxisUnit));

                    IsInputValid = VerifyIsInputValid();
                }
            }
        }

        /// <summary>
        ///    Gets the x-axis unit.
        /// </summary>
        public string HorizontalAxisUnit => PlotModel?.HorizontalAxisUnit;

        /// <summary>
        ///   Gets the y-axis unit.
        /// </summary>
        public string VerticalAxisUnit => PlotModel?.VerticalAxisUnit;

        /// <summary>
        ///   Gets the x-axis step width.
        /// </summary>
        public double HorizontalAxisStepWidth => PlotModel?.HorizontalStepWidth ?? 0.0;

        /// <summary>
        ///  Gets the y-axis step width.
        /// </summary>
        public double VerticalAxisStepWidth => PlotModel?.VerticalStepWidth ?? 0.0;

        /// <summary>
        ///     Gets the selected point.
        /// </summary>
        public AnnotatedDataPoint SelectedPoint
        {
            get => _backingFieldSelectedPoint;
            private set
            {
                if (SetBackingField(ref _backingFieldSelectedPoint, value))
                {
                    RaisePropertyChanged(nameof(SelectedPointValue));
                }
            }
        }

        /// <summary>
        ///     Gets the value of the selected point.
        /// </summary>
        public string SelectedPointValue
        {
            get
            {
                AnnotatedDataPoint point = SelectedPoint;
                if (point == null)
                {
                    // An empty string, not null, keeps the bound text blank when nothing is
                    // selected.
                    return string.Empty;
                }

                // The UI culture sets the decimal separator. For example, X = -10 with unit °C and
                // Y = 45 with unit °C gives "-10°C / 45°C".
                return string.Format(Visualization.App.Model.Common.Localization.ViewLocalizationManager.Instance.UiCulture, "{0}{1} / {2}{3}", point.X, HorizontalAxisUnit, point.Y, VerticalAxisUnit);
            }
        }

        /// <summary>
        ///     Determines whether the point can be moved to the left.
        /// </summary>
        public bool CanMoveSelectedPointLeft
        {
            get => _backingFieldCanMoveSelectedPointLeft;
            set => SetBackingField(ref _backingFieldCanMoveSelectedPointLeft, value);
        }

        /// <summary>
        ///     Determines whether the point can be moved upwards.
        /// </summary>
        public bool CanMoveSelectedPointUp
        {
            get => _backingFieldCanMoveSelectedPointUp;
            set => SetBackingField(ref _backingFieldCanMoveSelectedPointUp, value);
        }

        /// <summary>
        ///     Determines whether the point can be moved to the right.
        /// </summary>
        public bool CanMoveSelectedPointRight
        {
            get => _backingFieldCanMoveSelectedPointRight;
            set => SetBackingField(ref _backingFieldCanMoveSelectedPointRight, value);
        }

        /// <summary>
        ///     Determines whether the point can be moved downwards.
        /// </summary>
        public bool CanMoveSelectedPointDown
        {
            get => _backingFieldCanMoveSelectedPointDown;
            set => SetBackingField(ref _backingFieldCanMoveSelectedPointDown, value);
        }

        #endregion

        #region Life cycle hooks

        /// <summary>
        ///     The life cycle method is called when the view model gets focus.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public override async Task OnResumeAsync()
        {
            await base.OnResumeAsync();
            PlotModel = await SetupPlotModelAsync(ValueAndDescriptor);

            // Without a point series there is nothing to select or move, so the events are not
            // registered.
            if (PlotModel?.PointSeries == null)
            {
                Logger.Error("[PointArrayParameterEditDialogViewModel.OnResumeAsync] Point series was null.");
                return;
            }

            // Register events to update selected point.
            PlotModel.DataPointSelected += OnSeriesDataPointSelected;
            // Both handlers are attached before the first point is selected below, so that
            // selection already updates SelectedPoint and the move flags.
            PlotModel.DataPointMoved += OnSeriesDataPointMoved;

            // Update plot data and select first data point.
            if (ValueAndDescriptor.Value is Communication.Common.Values.Concrete.PointArrayValue pointArrayValue)
            {
                PlotModel.Update(pointArrayValue);

                // An empty array leaves the selection empty; validity then evaluates to false and
                // nothing can be sent.
                if (pointArrayValue.Value.Length > 0)
                {
                    PlotModel.PointSeries.SelectAt(0);
                }

                IsInputValid = VerifyIsInputValid();
            }
        }

        /// <summary>
        ///     The life cycle method is called when the view model loses focus.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public override Task OnSuspendAsync()
        {

            if (PlotModel != null)
            {
                // Handlers are detached before the model is disposed, so a disposed model no
                // longer reaches this view model.
                PlotModel.DataPointMoved -= OnSeriesDataPointMoved;
                PlotModel.DataPointSelected -= OnSeriesDataPointSelected;
                PlotModel.SafeDispose();
            }

            return base.OnSuspendAsync();
        }

        #endregion

        #region Implementation

        #region Base class implementation

        /// <summary>
        ///     Resets the value to its default.
        /// </summary>
        protected override void SetDefaultValue()
        {
            // Point arrays can only be reset using fetched values.
            // And the point array itself cannot be embedded into some component descriptor that has a default.
            // So we do not need to do anything here.
            _ = HasDefaultValue;
        }

        /// <summary>
        ///     Gets the new value to send if a single value is sent.
        /// </summary>
        /// <param name="originalValueType">The original value type.</param>
        /// <param name="valueId">The value ID.</param>
        /// <returns>The new value to send.</returns>
        protected override Communication.Common.Values.IValue GetNewValue(Type originalValueType, string valueId)
        {
            // This is a point array value descriptor. It should always be a single value.
            IReadOnlyList<Communication.Common.Values.IValue> newValues = GetNewValues(originalValueType);
            // A heating curve can produce limit values as well as the array; this path then
            // returns only the first one, which is a limit value when any limit was added.
            if (newValues.Count > 1)
            {
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(GetNewValue)}] Called {nameof(GetNewValue)}() instead of {nameof(GetNewValues)}() with actually {newValues.Count} values.");
            }

            return newValues.FirstOrDefault();
        }

        /// <summary>
        ///     Creates the collection of new values to send.
        /// </summary>
        /// <param name="originalValueType">The type of the original value that has been fetched before.</param>
        /// <returns>A read-only list of <see cref="Communication.Common.Values.IValue" />.</returns>
        protected override IReadOnlyList<Communication.Common.Values.IValue> GetNewValues(Type originalValueType)
        {
            // Build value(s) to be sent from view model state.
            IReadOnlyList<Communication.Common.Values.IValue> values = CreateNewValues(PlotModel);
            // A null or empty result is passed on as null, so callers must handle null and not an
            // empty list.
            if (values == null || values.Count == 0)
            {
                Logger.Warn("[PointArrayParameterEditDialogViewModel.GetNewValues] No values to update.");
                return null;
            }

            return values;
        }

        /// <summary>
        ///     Performs the input validation. Updates the <see cref="AbstractValueEditEditDialogViewModel.IsInputValid" /> property.
        /// </summary>
        /// <returns>Returns <see langword="true" /> if the input is valid; otherwise, <see langword="false" />.</returns>
        protected override bool VerifyIsInputValid()
        {
            // Input counts as valid only with a list of at least one point; a non-list items
            // source is invalid too.
            return PlotModel?.PointSeries?.ItemsSource is IList {Count: > 0};
        }

        #endregion

        #region OnPreviewKeyDown

        /// <summary>
        ///     The preview key down event handler to determine whether the key events are passed to the actual editor control or
        ///     directly handled by this view model.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="args">The key event arguments.</param>
        public override void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs args)
        {
            base.OnPreviewKeyDown(sender, args);
            // Keys the base class already handled are left alone; only the four arrow keys are
            // taken over here.
            if (args.Handled)
            {
                return;
            }

            if (args.Key == Key.Left)
            {
                // We want to move the data point to the left.
                MoveSelectedPointCommand.Execute(Direction.Left);
                // The key is marked handled even when the move is blocked by a limit, so arrow
                // keys never reach the plot control while this dialog handles them.
                args.Handled = true;
                return;
            }
            else if (args.Key == Key.Up)
            {
                // We want to move the data point upwards.
                MoveSelectedPointCommand.Execute(Direction.Up);
                args.Handled = true;
                return;
            }
            else if (args.Key == Key.Right)
            {
                // We want to move the data point to the right.
                MoveSelectedPointCommand.Execute(Direction.Right);
                args.Handled = true;
                return;
            }
            else if (args.Key == Key.Down)
            {
                // We want to move the data point downwards.
                MoveSelectedPointCommand.Execute(Direction.Down);
                args.Handled = true;
                return;
            }
        }

        /// <summary>
        ///     Gets the command to move the selected point.
        /// </summary>
        public IAsyncCommand<Direction> MoveSelectedPointCommand => _backingFieldMoveSelectedPointCommand ??= new AsyncCommand<Direction>(
            direction =>
            {
                switch (direction)
                {
                    // A direction whose flag is false is ignored silently; the flags come from the
                    // limits of the selected point.
                    case Direction.Left when CanMoveSelectedPointLeft:
                        MoveSelectedPoint(HorizontalAxisStepWidth, 0, 0, 0);
                        break;
                    case Direction.Up when CanMoveSelectedPointUp:
                        MoveSelectedPoint(0, VerticalAxisStepWidth, 0, 0);
                        break;
                    case Direction.Right when CanMoveSelectedPointRight:
                        MoveSelectedPoint(0, 0, HorizontalAxisStepWidth, 0);
                        break;
                    case Direction.Down when CanMoveSelectedPointDown:
                        MoveSelectedPoint(0, 0, 0, VerticalAxisStepWidth);
                        break;
                }
            }, this);

        #endregion

        #region Setting up the plot model

        /// <summary>
        ///     Sets up the plot model.
        /// </summary>
        /// <param name="valueAndDescriptor">The edited value and descriptor.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        private async Task<PointArrayPlotModel> SetupPlotModelAsync(Communication.Common.Values.ValueAndDescriptor valueAndDescriptor)
        {
            // A null result here is assigned to PlotModel by the caller.
            if (!(valueAndDescriptor.ValueDescriptor is Communication.Common.Values.Descriptor.PointArrayValueDescriptor valueDescriptor))
            {
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(SetupPlotModelAsync)}] Invalid descriptor type: {valueAndDescriptor.ValueDescriptor?.GetType().Name}");
                return null;
            }

            if (!(valueAndDescriptor.Value is Communication.Common.Values.Concrete.PointArrayValue value))
            {
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(SetupPlotModelAsync)}] Invalid value type: {valueAndDescriptor.Value?.GetType().Name}");
                return null;
            }

            // The plot model can be finished off the UI thread because of ConfigureAwait(false);
            // OnResumeAsync awaits without it, so the assignment there resumes on the caller's
            // context.
            return await SetupPlotModelAsync(valueDescriptor, value).ConfigureAwait(false);
        }

        /// <summary>
        ///     Sets up the plot model.
        /// </summary>
        /// <param name="valueDescriptor">The value descriptor to setup from.</param>
        /// <param name="value">The value instance to setup from.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        private Task<PointArrayPlotModel> SetupPlotModelAsync(
            Communication.Common.Values.Descriptor.PointArrayValueDescriptor valueDescriptor,
            Communication.Common.Values.Concrete.PointArrayValue value)
        {
            switch (valueDescriptor.VisualizationType)
            {
                case Communication.Common.Values.Descriptor.PointArrayValueType.Curve:
                    return Task.FromResult(SetupCurvePlotModel(valueDescriptor, value));
                case Communication.Common.Values.Descriptor.PointArrayValueType.HeatingCurve:
                    return SetupHeatingCurvePlotModelAsync(valueDescriptor, value);
                default:
                    // Only curve and heating curve are handled; any other visualization type
                    // throws, so adding a type means adding a case here.
                    throw new ArgumentOutOfRangeException(nameof(valueDescriptor), $"Visualization type '{valueDescriptor.VisualizationType}' not supported!");
            }
        }

        /// <summary>
        ///     Sets up the heating curve plot model.
        /// </summary>
        /// <param name="valueDescriptor">The value descriptor to setup from.</param>
        /// <param name="value">The value instance.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        private async Task<PointArrayPlotModel> SetupHeatingCurvePlotModelAsync(
            Communication.Common.Values.Descriptor.PointArrayValueDescriptor valueDescriptor,
            Communication.Common.Values.Concrete.PointArrayValue value)
        {
            // Load value descriptors for dependent values.
            var referencedDescriptors = await GetReferencedValueDescriptorsAsync().ConfigureAwait(false);

            // Determine limit points.
            ViewLocalizationManager localize = ViewLocalizationManager.Instance;
            LimitedAnnotatedDataPoint vtMin = await GetLimitDataPointAsync(AxisLimit.VerticalMin, valueDescriptor, value, referencedDescriptors, localize.TXT_HEATING_CURVE_FLOW_TEMP_MIN).ConfigureAwait(false);
            LimitedAnnotatedDataPoint vtMax = await GetLimitDataPointAsync(AxisLimit.VerticalMax, valueDescriptor, value, referencedDescriptors, localize.TXT_HEATING_CURVE_FLOW_TEMP_MAX).ConfigureAwait(false);
            LimitedAnnotatedDataPoint atMin = await GetLimitDataPointAsync(AxisLimit.HorizontalMin, valueDescriptor, value, referencedDescriptors, localize.TXT_HEATING_CURVE_OUTSIDE_TEMP_MIN).ConfigureAwait(false);
            LimitedAnnotatedDataPoint atMax = await GetLimitDataPointAsync(AxisLimit.HorizontalMax, valueDescriptor, value, referencedDescriptors, localize.TXT_HEATING_CURVE_OUTSIDE_TEMP_MAX).ConfigureAwait(false);

            // Create model with valid limit points.
            var plotModel = new HeatingCurvePlotModel(vtMin, vtMax, atMin, atMax);
            // The model is set up from the point array before the edit range is widened, so the
            // range covers both the points and the limits.
            plotModel.Setup(valueDescriptor, value, ValueAndDescriptor.CacheKey);

            // Update allowed edit range in plot model.
            plotModel.UpdateAllowedEditRange(expand: true,
                horizontalAxisMin: atMin.X,
                verticalAxisMin: vtMin.Y,
                horizontalAxisMax: atMax.X,
                verticalAxisMax: vtMax.Y);

            return plotModel;
        }

        /// <summary>
        ///     Gets a limit data point from the referenced limit value and value descriptor.
        ///     Creates the data point including the x- and y-values.
        /// </summary>
        /// <param name="axisLimitType">The type of the axis limit.</param>
        /// <param name="valueDescriptor">The actual point array value descriptor.</param>
        /// <param name="value">The actual point array value.</param>
        /// <param name="referenceDescriptors">The dictionary of referenced value descriptors.</param>
        /// <param name="name">The name of the data point.</param>
        /// <returns>The instance of the created data point.</returns>
        private async Task<LimitedAnnotatedDataPoint> GetLimitDataPointAsync(
            AxisLimit axisLimitType,
            Communication.Common.Values.Descriptor.PointArrayValueDescriptor valueDescriptor,
            Communication.Common.Values.Concrete.PointArrayValue value,
            IReadOnlyDictionary<string, Communication.Common.Values.IValueDescriptor> referenceDescriptors,
            string name)
        {
            // Determine the actually referenced value (which represents the limit).
            string referencedValueId;
            double fallbackLimitValue;
            switch (axisLimitType)
            {
                case AxisLimit.HorizontalMin:
                    referencedValueId = valueDescriptor.XAxisMinRefId;
                    fallbackLimitValue = valueDescriptor.GetXAxisMin(value);
                    break;
                case AxisLimit.HorizontalMax:
                    referencedValueId = valueDescriptor.XAxisMaxRefId;
                    fallbackLimitValue = valueDescriptor.GetXAxisMax(value);
                    break;
                case AxisLimit.VerticalMin:
                    referencedValueId = valueDescriptor.YAxisMinRefId;
                    fallbackLimitValue = valueDescriptor.GetYAxisMin(value);
                    break;
                case AxisLimit.VerticalMax:
                    referencedValueId = valueDescriptor.YMaxRefId;
                    fallbackLimitValue = valueDescriptor.GetYAxisMax(value);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(axisLimitType), axisLimitType, null);
            }

            // Get the static(!) fallback value for further processing.
            if (!TryGetReferencedValue(referencedValueId, fallbackLimitValue, out var referencedValue))
            {
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(GetLimitDataPointAsync)}] Failed to get referenced axis limit ({axisLimitType}) for '{name}'.");
            }

            // Finally get the value descriptor and determine min/max values.
            double limitMin;
            double limitMax;
            Communication.Common.Values.IValueDescriptor limitValueDescriptor;
            if (referencedValueId == null || !referenceDescriptors.TryGetValue(referencedValueId, out limitValueDescriptor))
            {
                // Here, we are in the case that there is no referenced value.
                limitMin = referencedValue;
                limitMax = referencedValue;
                limitValueDescriptor = null;
            }
            else
            {
                // Here, we are in the case that there is a referenced value which is a static value that can be edited by the user using a suitable dialog.
                (limitMin, limitMax) = await GetLimitMinAndMaxValuesAsync(limitValueDescriptor, referencedValue).ConfigureAwait(false);
            }

            // Return the created plot model.
            switch (axisLimitType)
            {
                case AxisLimit.HorizontalMin:
                case AxisLimit.HorizontalMax:
                {
                    // Horizontal limit points (outside temperature) sit on the lowest y-value of
                    // the array and are pinned there with MinY = MaxY, so they can only move left
                    // or right, within limitMin..limitMax.
                    double limitX = valueDescriptor.GetYAxisMin(value);
                    return new LimitedAnnotatedDataPoint(referencedValue, limitX, name)
                    {
                        MinX = limitMin,
                        MaxX = limitMax,
                        MinY = limitX,
                        MaxY = limitX,
                        Tag = limitValueDescriptor
                    };
                }

                default:
                {
                    // Vertical limit points (flow temperature) sit on the lowest x-value of the
                    // array and are pinned there with MinX = MaxX, so they can only move up or
                    // down, within limitMin..limitMax.
                    double limitY = valueDescriptor.GetXAxisMin(value);
                    return new LimitedAnnotatedDataPoint(limitY, referencedValue, name)
                    {
                        MinX = limitY,
                        MaxX = limitY,
                        MinY = limitMin,
                        MaxY = limitMax,
                        Tag = limitValueDescriptor
                    };
                }
            }
        }

        /// <summary>
        ///     Sets up the curve plot model.
        /// </summary>
        /// <param name="valueDescriptor">The value descriptor to setup from.</param>
        /// <param name="value">The actual value instance.</param>
        /// <returns>The plot model instance.</returns>
        private PointArrayPlotModel SetupCurvePlotModel(
            Communication.Common.Values.Descriptor.PointArrayValueDescriptor valueDescriptor,
            Communication.Common.Values.Concrete.PointArrayValue value)
        {
            // Get reference x-axis min value.
            if (!TryGetReferencedValue(valueDescriptor.XAxisMinRefId, valueDescriptor.GetXAxisMin(value), out double pointArrayMinX))
            {
                Logger.Error("[PointArrayParameterEditDialogViewModel.SetupCurvePlotModel] Failed to get referenced x-axis min value.");
            }

            // Get reference y-axis min value.
            if (!TryGetReferencedValue(valueDescriptor.YAxisMinRefId, valueDescriptor.GetYAxisMin(value), out double pointArrayMinY))
            {
                Logger.Error("[PointArrayParameterEditDialogViewModel.SetupCurvePlotModel] Failed to get referenced y-axis min value.");
            }

            // Get reference x-axis max value.
            if (!TryGetReferencedValue(valueDescriptor.XAxisMaxRefId, valueDescriptor.GetXAxisMax(value), out double pointArrayMaxX))
            {
                Logger.Error("[PointArrayParameterEditDialogViewModel.SetupCurvePlotModel] Failed to get referenced x-axis max value.");
            }

            // Get reference y-axis max value.
            if (!TryGetReferencedValue(valueDescriptor.YMaxRefId, valueDescriptor.GetYAxisMax(value), out double pointArrayMaxY))
            {
                Logger.Error("[PointArrayParameterEditDialogViewModel.SetupCurvePlotModel] Failed to get referenced y-axis max value.");
            }

            var plotModel = new PointArrayPlotModel();
            plotModel.Setup(valueDescriptor, value, ValueAndDescriptor.CacheKey);

            // Update allowed edit range in plot model.
            plotModel.UpdateAllowedEditRange(expand: true,
                horizontalAxisMin: pointArrayMinX,
                verticalAxisMin: pointArrayMinY,
                horizontalAxisMax: pointArrayMaxX,
                verticalAxisMax: pointArrayMaxY);

            return plotModel;
        }

        /// <summary>
        ///     Asynchronously gets the referenced value descriptors.
        /// </summary>
        /// <returns>The task result contains a dictionary of value descriptors indexed by their ID.</returns>
        private async Task<IReadOnlyDictionary<string, Communication.Common.Values.IValueDescriptor>> GetReferencedValueDescriptorsAsync()
        {
            // Load available value descriptors.
            IReadOnlyList<string> valueIds = ValueAndDescriptor.ValueDescriptor.ReferencedValueIds;

            if (valueIds == null || valueIds.Count == 0)
            {
                // Without referenced IDs there is nothing to look up, so no request is sent to the
                // boiler.
                return new Dictionary<string, Communication.Common.Values.IValueDescriptor>(0);
            }

            var resp = await Connection.GetComponentsAsync(new Communication.Common.Api.Requests.Components.GetComponentsRequest()).ConfigureAwait(false);
            if (!resp.WasSuccessful)
            {
                Logger.Error($"[{nameof(GetReferencedValueDescriptorsAsync)}] Response: {resp.StatusCode}");
                // On a failed request an empty dictionary is returned. Every limit then falls back
                // to its fixed current value.
                return new Dictionary<string, Communication.Common.Values.IValueDescriptor>(0);
            }

            var valueDescriptors = new Dictionary<string, Communication.Common.Values.IValueDescriptor>(valueIds.Count);

            // Get descriptors and fill dictionary.
            foreach (var valueDescriptor in resp.GetComponents().SelectMany(x => x.GetAllValueDescriptors()))
            {
                if (valueIds.Contains(valueDescriptor.Id))
                {
                    valueDescriptors[valueDescriptor.Id] = valueDescriptor;
                    // The search stops as soon as every requested ID has been found, so a later
                    // descriptor with the same ID is never looked at.
                    if (valueDescriptors.Count == valueIds.Count)
                    {
                        break;
                    }
                }
            }

            return valueDescriptors;
        }

        /// <summary>
        ///     Gets a referenced value as double if it exists. If the value does not exist, the specified <paramref name="fallbackValue"/> is returned.
        /// </summary>
        /// <param name="referencedValueId">The referenced value ID.</param>
        /// <param name="fallbackValue">The fallback value.</param>
        /// <param name="value">When the method returns, contains the referenced value
        ///     if it could be retrieved and converted to double. Contains <paramref name="fallbackValue" /> otherwise.</param>
        /// <returns><see langword="true"/> if the referenced value could be retrieved; <see langword="false"/> otherwise.</returns>
        private bool TryGetReferencedValue(string referencedValueId, double fallbackValue, out double value)
        {
            // A null reference ID means the limit is fixed by the descriptor itself, which counts
            // as success with the fallback value. Only a missing or non-numeric referenced value
            // returns false.
            if (referencedValueId is null)
            {
                value = fallbackValue;
                return true;
            }

            if (ValueAndDescriptor.TryGetReferencedValue(referencedValueId, out var referencedValue))
            {
                if (ValueConversionUtil.TryConvertToNumericValue(in referencedValue, out var uncheckedValue))
                {
                    value = uncheckedValue;
                    return true;
                }
                
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(TryGetReferencedValue)}] Failed to convert value to double: {referencedValue}");
            }
            else
            {
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(TryGetReferencedValue)}] Could not get value with ID '{referencedValueId}'");
            }

            // Every failure path still sets the out value to the fallback, so callers can use it
            // even when they only log the false result.
            value = fallbackValue;
            return false;
        }

        #endregion

        #region Event handling

        /// <summary>
        ///     Is called when the selection changes.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void OnSeriesDataPointSelected(object sender, DataPointSelectionEventArgs e)
        {
            SelectedPoint = e.SelectedItem as AnnotatedDataPoint;

            // Limited points report per-direction flags taken from their own bounds.
            if (SelectedPoint is LimitedAnnotatedDataPoint limitedPoint)
            {
                CanMoveSelectedPointLeft = limitedPoint.CanMoveLeft;
                CanMoveSelectedPointUp = limitedPoint.CanMoveUp;
                CanMoveSelectedPointRight = limitedPoint.CanMoveRight;
                CanMoveSelectedPointDown = limitedPoint.CanMoveDown;
            }
            else
            {
                // Points without limits may move in every direction while selected; with no
                // selection, all four are off.
                CanMoveSelectedPointLeft = SelectedPoint != null;
                CanMoveSelectedPointUp = SelectedPoint != null;
                CanMoveSelectedPointRight = SelectedPoint != null;
                CanMoveSelectedPointDown = SelectedPoint != null;
            }
        }

        /// <summary>
        ///     Is called when the actually selected point is moved in the plot.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void OnSeriesDataPointMoved(object sender, DataPointMovedEventArgs e)
        {
            // The selected point did change, so let us update the corresponding properties.
            // Even if the view model instance stays the same as before, the underlying points changed.
            // An alternative would be to deselect the item before and select it afterwards. But this is ugly and may have even undesired side-effects.
            RaisePropertyChanged(nameof(SelectedPoint));
            RaisePropertyChanged(nameof(SelectedPointValue));
        }

        #endregion

        #region Moving selected point

        /// <summary>
        ///     Moves the selected point by the specified offsets.
        /// </summary>
        /// <param name="left">The left offset.</param>
        /// <param name="up">The up offset.</param>
        /// <param name="right">The right offset.</param>
        /// <param name="down">The down offset.</param>
        private void MoveSelectedPoint(double left, double up, double right, double down)
        {
            AnnotatedDataPoint selectedPoint = SelectedPoint;
            // Moving is a no-op without a selection, so arrow keys pressed before any point is
            // selected change nothing.
            if (selectedPoint == null)
            {
                return;
            }

            // The offsets are combined into one signed move, dx = right - left and dy = up - down.
            // With a horizontal step width of 0.5, Left gives dx = -0.5 and dy = 0; Down with a
            // vertical step width of 2 gives dx = 0 and dy = -2. Each key press passes exactly one
            // non-zero offset.
            PlotModel.MovePoint(selectedPoint, dx: -left + right, dy: -down + up);
            // The plot is redrawn right after the move so the shown point matches the model before
            // the next key press.
            PlotModel.InvalidatePlot(true);
        }

        #endregion

        #region Fetch min and max values from a value descriptor

        /// <summary>
        ///     Gets the min and max values of a value descriptor.
        /// </summary>
        /// <param name="descriptor">The value descriptor to fetch min and max values from.</param>
        /// <returns>The task result contains the tuple consisting the min and max values.</returns>
        private async Task<(double min, double max)> GetMinAndMaxValuesAsync(Communication.Common.Values.IValueDescriptor descriptor)
        {
            // Static bounds are used only when both min and max are static. If just one is static,
            // both are reset and loaded from referenced values instead.
            if (descriptor.TryGetStaticNumericMinValue(out var min) && descriptor.TryGetStaticNumericMaxValue(out var max))
            {
                return (min, max);
            }

            // Reset min and max values.
            min = Double.NaN;
            max = Double.NaN;

            // NaN here means "unknown". GetLimitMinAndMaxValuesAsync then keeps the fallback for
            // that bound.
            if (!descriptor.HasReferencedMinValue && !descriptor.HasReferencedMaxValue)
            {
                return (min, max);
            }

            descriptor.GetReferencedMinMaxValueIds(out var minId, out var maxId);

            // Load the values.
            var valueIds = new List<string>(2);
            valueIds.AddIfNotNull(minId);
            valueIds.AddIfNotNull(maxId);

            var resp = await Connection.GetValuesAsync(new Communication.Common.Api.Requests.Values.GetValuesRequest(valueIds)).ConfigureAwait(false);
            if (!resp.WasSuccessful)
            {
                Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(GetMinAndMaxValuesAsync)}] {resp.StatusCode}");
            }

            foreach (var value in resp.Values)
            {
                if (ValueConversionUtil.TryConvertToNumericValue(in value, out var uncheckedValue))
                {
                    // Values are matched to min or max by ID. Values that are not numeric are
                    // logged and leave their bound at NaN.
                    if (value.Id == minId)
                    {
                        min = uncheckedValue;
                    }
                    else if (value.Id == maxId)
                    {
                        max = uncheckedValue;
                    }
                }
                else
                {
                    Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(GetMinAndMaxValuesAsync)}] Cannot convert value to double: {value}");
                }
            }

            return (min, max);
        }

        /// <summary>
        ///     Gets the min and max values of a referenced limit. Falls back to the specified value if editing is not allowed
        ///     or a min or max value cannot be determined.
        /// </summary>
        /// <param name="limitDescriptor">The value descriptor of the referenced limit.</param>
        /// <param name="fallbackLimitValue">The fallback limit value.</param>
        /// <returns>The task result contains the tuple consisting the min and max values.</returns>
        private async Task<(double min, double max)> GetLimitMinAndMaxValuesAsync(Communication.Common.Values.IValueDescriptor limitDescriptor, double fallbackLimitValue)
        {
            double limitMin = fallbackLimitValue;
            double limitMax = fallbackLimitValue;

            // When the limit may not be edited, min and max both stay at the current value, which
            // pins the limit point in place.
            if (IsEditAllowed(limitDescriptor))
            {
                (double min, double max) = await GetMinAndMaxValuesAsync(limitDescriptor).ConfigureAwait(false);
                // Each bound is replaced on its own, so a known min with an unknown max gives a
                // range from min up to the current value.
                if (!double.IsNaN(min))
                {
                    limitMin = min;
                }

                if (!double.IsNaN(max))
                {
                    limitMax = max;
                }
            }

            return (limitMin, limitMax);
        }

        #endregion

        #region Build values from view model state

        /// <summary>
        ///     Creates the new values to send to the connection partner.
        /// </summary>
        /// <param name="plotModel">The plot model.</param>
        /// <returns>The list of values to update.</returns>
        private IReadOnlyList<Communication.Common.Values.IValue> CreateNewValues(PointArrayPlotModel plotModel)
        {
            if (plotModel == null)
            {
                return null;
            }

            var values = new List<Communication.Common.Values.IValue>();

            // Build value for heating curves.
            if (plotModel is HeatingCurvePlotModel heatingCurvePlotModel)
            {
                // Limit values are added before the point array; only limits whose tag carries a
                // descriptor the user may edit are included.
                if (heatingCurvePlotModel.VtMax?.Tag is Communication.Common.Values.IValueDescriptor vtMaxDescriptor && IsEditAllowed(vtMaxDescriptor))
                {
                    values.AddIfNotNull(BuildLimitValue(vtMaxDescriptor, heatingCurvePlotModel.VtMax.Y));
                }

                if (heatingCurvePlotModel.VtMin?.Tag is Communication.Common.Values.IValueDescriptor vtMinDescriptor && IsEditAllowed(vtMinDescriptor))
                {
                    values.AddIfNotNull(BuildLimitValue(vtMinDescriptor, heatingCurvePlotModel.VtMin.Y));
                }

                if (heatingCurvePlotModel.AtMax?.Tag is Communication.Common.Values.IValueDescriptor atMaxDescriptor && IsEditAllowed(atMaxDescriptor))
                {
                    values.AddIfNotNull(BuildLimitValue(atMaxDescriptor, heatingCurvePlotModel.AtMax.X));
                }

                if (heatingCurvePlotModel.AtMin?.Tag is Communication.Common.Values.IValueDescriptor atMinDescriptor && IsEditAllowed(atMinDescriptor))
                {
                    values.AddIfNotNull(BuildLimitValue(atMinDescriptor, heatingCurvePlotModel.AtMin.X));
                }
            }

            // Build point array value.
            values.AddIfNotNull(BuildPointArrayValue(_pointArrayValueDescriptor, plotModel.PointSeries));

            return values;
        }

        /// <summary>
        ///     Determines whether the edit of the specified referenced value descriptor is allowed based on the descriptor and user given credentials.
        /// </summary>
        /// <param name="valueDescriptor">The referenced value descriptor.</param>
        /// <returns><see langword="true"/> if the edit is allowed; otherwise, <see langword="false"/>.</returns>
        private bool IsEditAllowed(Communication.Common.Values.IValueDescriptor valueDescriptor)
        {
            // Ensure value representativeness.
            if (valueDescriptor.ValueCategory is Communication.Common.Values.ValueCategory.AnalogInput or Communication.Common.Values.ValueCategory.DigitalInput or Communication.Common.Values.ValueCategory.IoError or
                Communication.Common.Values.ValueCategory.DirectWrite or Communication.Common.Values.ValueCategory.Diagnostic or Communication.Common.Values.ValueCategory.Statistic)
            {
                return false;
            }

            Communication.Common.Api.Requests.Permission currentUserPermission = Connection.StatusInfo.CurrentPermission;
            // Permissions are compared by their order: editing needs a current permission at least
            // as high as the descriptor's write permission.
            return valueDescriptor.WritePermission <= currentUserPermission;
        }

        /// <summary>
        ///     Builds a value from the specified value descriptor limit and value.
        /// </summary>
        /// <param name="valueDescriptor">The value descriptor to use.</param>
        /// <param name="value">The value to use.</param>
        /// <returns>The value object created from the specified value descriptor limit and value.</returns>
        private Communication.Common.Values.IValue BuildLimitValue(Communication.Common.Values.IValueDescriptor valueDescriptor, double value)
        {
            if (valueDescriptor == null)
            {
                return null;
            }

            string valueId = valueDescriptor.Id;
            var dateTime = DateTime.Now;

            switch (valueDescriptor)
            {
                case Communication.Common.Values.Descriptor.BooleanValueDescriptor:
                {
                    // A double converts to true for any non-zero value, so 0.5 gives true and only
                    // 0 gives false.
                    return new Communication.Common.Values.Concrete.BooleanValue(valueId, dateTime, Convert.ToBoolean(value), isEditable: true);
                }
                case Communication.Common.Values.Descriptor.FloatValueDescriptor:
                {
                    return new Communication.Common.Values.Concrete.FloatValue(valueId, dateTime, value, isEditable: true);
                }
                case Communication.Common.Values.Descriptor.IntValueDescriptor:
                {
                    // Convert rounds to the nearest integer, with halves going to the even
                    // neighbour: 2.5 gives 2 and 3.5 gives 4. Values outside the target range
                    // throw an OverflowException, as a negative value does for the unsigned case
                    // below.
                    return new Communication.Common.Values.Concrete.IntValue(valueId, dateTime, Convert.ToInt64(value), isEditable: true);
                }
                case Communication.Common.Values.Descriptor.StringSelectionValueDescriptor:
                {
                    // The limit value is used as the selection index, rounded in the same way as
                    // above.
                    return new Communication.Common.Values.Concrete.StringSelectionValue(valueId, dateTime, Convert.ToInt32(value), isEditable: true);
                }
                case Communication.Common.Values.Descriptor.UnsignedIntValueDescriptor:
                {
                    return new Communication.Common.Values.Concrete.UnsignedIntValue(valueId, dateTime, Convert.ToUInt32(value));
                }
                case Communication.Common.Values.Descriptor.AnalogOutputValueDescriptor:
                // These descriptor types return null. AddIfNotNull then drops them, so the other
                // values are still sent.
                case Communication.Common.Values.Descriptor.DigitalValueDescriptor:
                {
                    Logger.Error(
                        $"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(BuildLimitValue)}] Value of type {valueDescriptor.GetType().Name} requires forcing which is not supported at the moment.");
                    return null;
                }
                default:
                {
                    Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(BuildLimitValue)}] Value of type {valueDescriptor.GetType().Name} is not supported at the moment.");
                    return null;
                }
            }
        }

        /// <summary>
        ///     Builds a point array value with updated point array values from the plot datapoints.
        /// </summary>
        /// <param name="descriptor">The value descriptor to use.</param>
        /// <param name="pointSeries">The plot datapoints to use.</param>
        /// <returns>The value object created from the specified value descriptor and plot datapoints.</returns>
        private Communication.Common.Values.Concrete.PointArrayValue BuildPointArrayValue(
            Communication.Common.Values.Descriptor.PointArrayValueDescriptor descriptor,
            OxyPlot.Series.XYAxisSeries pointSeries)
        {
            if (descriptor == null)
            {
                return null;
            }

            // An empty or missing items source yields no array value at all, rather than an empty
            // array.
            if (!(pointSeries.ItemsSource is IList {Count: > 0} itemsSource))
            {
                return null;
            }

            var points = new Communication.Common.Values.Concrete.Point[itemsSource.Count];
            for (int i = 0; i < itemsSource.Count; i++)
            {
                object obj = itemsSource[i];

                OxyPlot.DataPoint dataPoint;
                // Items may be data point providers or plain OxyPlot data points. Any other item
                // aborts the whole array, so a partly built array is never sent.
                if (obj is OxyPlot.IDataPointProvider dataPointProvider)
                {
                    dataPoint = dataPointProvider.GetDataPoint();
                }
                else if (obj is OxyPlot.DataPoint dataPointInternal)
                {
                    dataPoint = dataPointInternal;
                }
                else
                {
                    Logger.Error($"[{nameof(PointArrayParameterEditDialogViewModel)}.{nameof(BuildPointArrayValue)}] Unexpected type: {obj?.GetType().Name}");
                    return null;
                }

                // Points keep the order of the items source, so index i in the plot becomes index
                // i in the sent array.
                points[i] = new Communication.Common.Values.Concrete.Point(dataPoint.X, dataPoint.Y);
            }

            return new Communication.Common.Values.Concrete.PointArrayValue(descriptor.Id, DateTime.Now, points, isEditable: true);
        }

        #endregion

        #endregion
    }
}
