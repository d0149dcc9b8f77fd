/*
 * Backs the dialog that edits the time phases of one weekday of a time-schedule parameter and can
 * copy them to further weekdays. The constructor builds day checkboxes and phase entries from the
 * descriptor and the current value. It handles two layouts: a legacy layout of per-day windows
 * whose values are referenced by id, and a newer layout of one value holding TimeFrame objects.
 * Phase entries and day checkboxes report changes through events that rerun Validate, which sets
 * IsInputValid. GetNewValues turns the edited phases into the values to write: one per checked day
 * for legacy descriptors, otherwise a single merged value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.Model.Common.Localization;
using ZENROVEX.MVVM.Command;
using Common;
using Common.Util;
using Communication.Common;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule;

namespace Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule
{
    internal class TimeScheduleEditDialogViewModel : AbstractParameterEditDialogViewModel
    {
        /// <summary>
        /// Phase limits: the first applies when the connection's controller type is one of the two
        /// types listed in the constructor, the second applies otherwise; the constructor stores
        /// the chosen one in _maximumAmountOfPhases.
        /// </summary>
        private const int MAX_PHASES_LEGACY = 4;
        private const int MAX_PHASES_DEFAULT = 20;

        public override string WindowTitle
        {
            get
            {
                // The day name follows the UI culture, so the title reads in the same language as
                // the rest of the view.
                string dayName = DateTimeFormatInfo.GetInstance(ViewLocalizationManager.Instance.UiCulture).GetDayName(DayToEdit);
                return ViewLocalizationManager.Instance.TXT_DIAG_EDIT_TIMESCHEDULE_TITLE(ValueName, dayName);
            }
        }

        public DayOfWeek DayToEdit { get; }

        public ObservableCollection<TimeSchedulePhaseEntryViewModel> TimeSchedulePhases { get; }

        /// <summary>
        /// Controls whether a new phase may be added. It is recomputed from the phase count after
        /// each add and delete; with a limit of 4 and 4 phases it turns false.
        /// </summary>
        private bool _canAddFurtherTimingPhase = true;
        public bool CanAddFurtherTimingPhase
        {
            get { return _canAddFurtherTimingPhase; }
            set
            {
                if (_canAddFurtherTimingPhase == value) { return; }
                _canAddFurtherTimingPhase = value;
                RaisePropertyChanged(() => CanAddFurtherTimingPhase);
            }
        }

        /// <summary>
        /// One checkbox per day that can receive the edited phases. The day under edit starts
        /// checked, and every checked day gets the same phases on save.
        /// </summary>
        public IList<TimeScheduleWeekDaySelectionViewModel> AdditionalDays { get; }

        /// <summary>
        /// Upper bound on TimeSchedulePhases.Count, fixed at construction.
        /// </summary>
        private readonly int _maximumAmountOfPhases;

        public TimeScheduleEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest, DayOfWeek dayToEdit)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            IsMultiValueParameter = true;
            DayToEdit = dayToEdit;

            // Must be assigned before CanAddFurtherTimingPhase is computed at the end of the
            // constructor.
            _maximumAmountOfPhases = connection.ConnectionInfo.ControllerType == BoilerControllerType.vitocal
                                     || connection.ConnectionInfo.ControllerType == BoilerControllerType.vitodens
                ? MAX_PHASES_LEGACY
                : MAX_PHASES_DEFAULT;

            // Throws ArgumentException when the descriptor is not a TimeScheduleValueDescriptor,
            // so construction fails for other parameter kinds.
            AdditionalDays = InitializeWeekdayCheckboxes(dayToEdit, valueAndDescriptor.ValueDescriptor);
            IList<TimeSchedulePhaseEntryViewModel> initialTimingPhases = InitializeTimingPhases(valueAndDescriptor,
                dayToEdit);
            TimeSchedulePhases = new ObservableCollection<TimeSchedulePhaseEntryViewModel>(initialTimingPhases);
            // A stored count already over the limit, such as 5 phases with a limit of 4, keeps all
            // five entries shown but disables adding.
            CanAddFurtherTimingPhase = initialTimingPhases.Count < _maximumAmountOfPhases;
        }

        /// <summary>
        /// Attaches the entry validation handlers and runs a first validation, so IsInputValid
        /// reflects the loaded phases before any edit.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume($"Day to edit: {DayToEdit}");
            foreach (TimeSchedulePhaseEntryViewModel vm in TimeSchedulePhases)
            {
                vm.OnValidationResultChanged += TimingEntryOnValidationResultChanged;
            }

            IsInputValid = Validate();
            return Task.CompletedTask;
        }

        public override async Task OnSuspendAsync()
        {
            await base.OnSuspendAsync();
            LogOnSuspend("");
            foreach (TimeSchedulePhaseEntryViewModel vm in TimeSchedulePhases)
            {
                vm.OnValidationResultChanged -= TimingEntryOnValidationResultChanged;
            }

            // Day handlers are attached when the checkboxes are created in the constructor, and
            // they are detached here.
            foreach (TimeScheduleWeekDaySelectionViewModel dayVm in AdditionalDays)
            {
                dayVm.OnIsCheckedChanged -= OnDayIsCheckedChanged;
            }
        }

        /// <summary>
        /// No default schedule exists; the call is only logged.
        /// </summary>
        protected override void SetDefaultValue()
        {
            Logger.Warn("[TimeScheduleEditDialogViewModel] Tried to set default value.");
        }

        /// <summary>
        /// This dialog produces its values through GetNewValues; the single-value path only logs
        /// and returns null.
        /// </summary>
        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            Logger.Error("Used wrong set parameter mode. The incorrect callback was used.");
            return null;
        }

        /// <summary>
        /// Builds the values to write. Legacy descriptors yield one value per checked day,
        /// addressed by that day's window id. Otherwise one TimeScheduleValue carries every frame
        /// of the week, and the frames on checked days are replaced by the edited phases.
        /// </summary>
        protected override IReadOnlyList<IValue> GetNewValues(Type originalValueType)
        {
            IReadOnlyList<TimeSchedulePhaseEntryViewModel> timingEntries = null;
            IReadOnlyList<TimeScheduleWeekDaySelectionViewModel> daySelectionViewModels = null;
            List<IValue> newValues = new List<IValue>();

            // The bound collections are read on the UI thread and copied; the rest of the method
            // works only on the copies.
            ExecuteOnUiThread(() =>
            {
                timingEntries = TimeSchedulePhases.ToList();
                daySelectionViewModels = AdditionalDays.ToList();
            });

            List<DayOfWeek> selectedDays = daySelectionViewModels.Where(x => x.IsChecked)
                .Select(x => x.DayOfWeek)
                .ToList();

            if (ValueAndDescriptor.ValueDescriptor is TimeScheduleValueDescriptorLegacy descriptorLegacy)
            {
                List<TimeScheduleWindow> timeWindows = descriptorLegacy.TimeWindows.ToList();
                foreach (DayOfWeek dayToApply in selectedDays)
                {
                    // A checked day with no window in the descriptor is logged and skipped, so it
                    // receives no value.
                    TimeScheduleWindow windowForDay = timeWindows.FirstOrDefault(x => x.Day == dayToApply);
                    if (windowForDay == null)
                    {
                        Logger.Error("Could not find the ID of the day where to update the scheduling times.");
                        continue;
                    }

                    string valueId = windowForDay.WindowId;
                    newValues.Add(CreateTimeScheduleValueLegacy(valueId, timingEntries));
                }
            }
            else
            {
                // The casts throw InvalidCastException if the current value is not a
                // TimeScheduleValue or holds frames that are not TimeFrame.
                IEnumerable<TimeFrame> oldFrames =
                    ((TimeScheduleValue) ValueAndDescriptor.Value).Value.Select(x => (TimeFrame) x);
                List<TimeFrame> newFrameList = new List<TimeFrame>();
                foreach (TimeFrame oldTimeFrame in oldFrames)
                {
                    bool affectsMultipleDays = oldTimeFrame.StartDay != oldTimeFrame.EndDay;
                    // Frames that touch no checked day are cloned unchanged. A single-day frame on
                    // a checked day is dropped. A multi-day frame is split by AsSingleDayFrames,
                    // keeping only the pieces that affect no checked day; if it yields Friday,
                    // Saturday and Sunday pieces and Saturday is checked, the Friday and Sunday
                    // pieces stay.
                    if (!selectedDays.Any(oldTimeFrame.DoesAffectDay))
                    {
                        // Can be applied directly.
                        newFrameList.Add((TimeFrame) oldTimeFrame.Clone());
                    }
                    else if (affectsMultipleDays)
                    {
                        // Needs cut-up.
                        foreach (TimeFrame asSingleDayFrame in oldTimeFrame.AsSingleDayFrames())
                        {
                            if (!selectedDays.Any(asSingleDayFrame.DoesAffectDay))
                            {
                                newFrameList.Add(asSingleDayFrame);
                            }
                        }
                    }
                }

                // Add new entries.
                foreach (DayOfWeek newDay in selectedDays)
                {
                    foreach (TimeSchedulePhaseEntryViewModel entry in timingEntries)
                    {
                        TimeFrame newFrame =
                            new TimeFrame(newDay, entry.StartTotalMinutes, newDay, entry.EndTotalMinutes);
                        newFrameList.Add(newFrame);
                    }
                }

                newValues.Add(new TimeScheduleValue(ValueAndDescriptor.ValueDescriptor.Id, DateTime.Now, newFrameList));
            }

            return newValues;
        }

        protected override bool VerifyIsInputValid()
        {
            return Validate();
        }

        /// <summary>
        /// Lists the legacy window days in descriptor order; otherwise it lists the days the helper
        /// yields starting from Monday. Only the primary edit day starts checked, and each
        /// checkbox's change handler is attached here.
        /// </summary>
        private IList<TimeScheduleWeekDaySelectionViewModel> InitializeWeekdayCheckboxes(DayOfWeek primaryEditDay,
            in IValueDescriptor valueDescriptor)
        {
            List<TimeScheduleWeekDaySelectionViewModel> result =
                new List<TimeScheduleWeekDaySelectionViewModel>(7);

            if (!(valueDescriptor is TimeScheduleValueDescriptor newDescriptor))
            {
                throw new
                    ArgumentException($"Unexpected value descriptor of type {valueDescriptor?.GetType().Name}");
            }

            IEnumerable<DayOfWeek> windowDays = newDescriptor is TimeScheduleValueDescriptorLegacy legacyDescriptor
                ? legacyDescriptor.TimeWindows.Select(x => x.Day)
                : EnumExtensions.GetEnumValuesStartingWith(DayOfWeek.Monday);

            foreach (DayOfWeek windowDay in windowDays)
            {
                bool isChecked = windowDay == primaryEditDay;
                TimeScheduleWeekDaySelectionViewModel dayViewModel =
                    new TimeScheduleWeekDaySelectionViewModel(windowDay, isChecked);
                dayViewModel.OnIsCheckedChanged += OnDayIsCheckedChanged;
                result.Add(dayViewModel);
            }

            // Seven slots are reserved up front; TrimExcess releases the unused ones when a legacy
            // descriptor has fewer windows.
            result.TrimExcess();

            return result;
        }

        /// <summary>
        /// Collects the frames stored for editDay and turns them into phase entries sorted by start
        /// minute.
        /// </summary>
        private IList<TimeSchedulePhaseEntryViewModel> InitializeTimingPhases(ValueAndDescriptor valueAndDescriptor,
            DayOfWeek editDay)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            if (valueDescriptor is not TimeScheduleValueDescriptor descriptor)
            {
                throw new ArgumentException($"Unexpected value descriptor of type {valueDescriptor?.GetType().Name}");
            }

            List<TimeSchedulePhaseEntryViewModel> result = new List<TimeSchedulePhaseEntryViewModel>();

            List<AbstractTimeFrame> referencedTimingPhases = new List<AbstractTimeFrame>();
            if (descriptor is TimeScheduleValueDescriptorLegacy legacyDescriptor)
            {
                foreach (TimeScheduleWindow window in legacyDescriptor.TimeWindows)
                {
                    if (window.Day != editDay) { continue; }

                    string id = window.WindowId;
                    // A missing referenced value ends the loop, so any later windows of the same
                    // day are not read.
                    if (!valueAndDescriptor.TryGetReferencedValue(id, out IValue timingValue))
                    {
                        break;
                    }

                    // Null values are skipped silently; values of another type are logged and
                    // skipped.
                    if (timingValue is not TimeScheduleValue timeScheduleValue)
                    {
                        if (timingValue != null)
                        {
                            Logger.Error($"Unexpected value of type {timingValue.GetType().Name}");
                        }

                        continue;
                    }

                    referencedTimingPhases.AddRange(timeScheduleValue.Value);
                }
            }
            else
            {
                if (valueAndDescriptor.Value is TimeScheduleValue phases)
                {
                    referencedTimingPhases.AddRange(phases.Value);
                }
                else
                {
                    Logger.Error($"Unexpected value of type {valueAndDescriptor.Value?.GetType().Name}");
                }
            }

            // Disabled legacy frames, such as the 0-0 padding written by
            // CreateTimeScheduleValueLegacy, are filtered out. TimeFrames are kept only if they
            // affect the edited day; DayToEdit is set before this runs, so it equals editDay. Any
            // other frame type passes the filter and then reaches the NotSupportedException below.
            IEnumerable<TimeSchedulePhaseEntryViewModel>
                oldTimingEntries =
                    referencedTimingPhases
                        .Where(x => x switch
                        {
                            TimeFrameLegacy legacyFrame => legacyFrame.IsEnabled,
                            TimeFrame timeFrame => timeFrame.DoesAffectDay(DayToEdit),
                            _ => true
                        })
                        .Select(x =>
                        {
                            int startTime;
                            int endTime;
                            switch (x)
                            {
                                case TimeFrameLegacy frame:
                                    startTime = frame.StartTotalMinutes;
                                    endTime = frame.EndTotalMinutes;
                                    break;
                                case TimeFrame timeFrame:
                                {
                                    (int start, int end) = timeFrame.GetFrameForDay(DayToEdit);
                                    startTime = start;
                                    endTime = end;
                                }
                                    break;
                                default:
                                    throw new NotSupportedException(
                                        $"TimeFrame implementation of type '{x?.GetType().Name}' not supported!");
                            }

                            return new TimeSchedulePhaseEntryViewModel(startTime, endTime);
                        });
            result.AddRange(oldTimingEntries);

            // Puts phases in time order; entries starting at 1080 and 360 become 360, then 1080.
            result.Sort((first, second) => first.StartTotalMinutes.CompareTo(second.StartTotalMinutes));

            return result;
        }

        /// <summary>
        /// Reruns full validation whenever an entry flips between valid and invalid.
        /// </summary>
        private void TimingEntryOnValidationResultChanged()
        {
            IsInputValid = Validate();
        }

        private void OnDayIsCheckedChanged()
        {
            // Unchecking the last day has to invalidate the input, so day changes also trigger
            // revalidation.
            IsInputValid = Validate();
        }

        /// <summary>
        /// Checks every phase and the day selection. Invalid phases get their properties re-raised,
        /// so any binding that validates through IDataErrorInfo queries their errors again.
        /// </summary>
        private bool Validate()
        {
            bool isAllValid = true;

            // Runs on the UI thread because it reads the bound collections.
            ExecuteOnUiThread(() =>
            {
                foreach (TimeSchedulePhaseEntryViewModel viewModel in TimeSchedulePhases)
                {
                    // A phase passes only if 0 <= start < end <= 1440. An overnight phase such as
                    // 1320 to 360 fails, and so does 1380 to 1500.
                    if (viewModel.StartTotalMinutes >= viewModel.EndTotalMinutes ||
                        !(viewModel.StartTotalMinutes >= 0 && viewModel.StartTotalMinutes <= 1440) ||
                        !(viewModel.EndTotalMinutes >= 0 && viewModel.EndTotalMinutes <= 1440))
                    {
                        isAllValid = false;
                        viewModel.ForceRaisePropertyChangedForValidation();
                    }
                }

                // At least one day must be checked, since the checked days decide where the phases
                // are written.
                if (AdditionalDays.All(x => !x.IsChecked))
                {
                    isAllValid = false;
                }
            });

            return isAllValid;
        }

        /// <summary>
        /// Pads the list to four frames with disabled 0-0 frames, so two phases become two enabled
        /// frames plus two disabled ones. More than four phases are passed on as they are.
        /// </summary>
        private static IValue CreateTimeScheduleValueLegacy(string id, IReadOnlyList<TimeSchedulePhaseEntryViewModel> phases)
        {
            List<TimeFrameLegacy> frames = phases.Select(x => new TimeFrameLegacy(x.StartTotalMinutes, x.EndTotalMinutes))
                .ToList();
            while (frames.Count < 4)
            {
                frames.Add(new TimeFrameLegacy(0, 0, false));
            }
            return new TimeScheduleValue(id, DateTime.Now, frames);
        }

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        private IAsyncCommand _backingFieldAddTimingPhaseCommand;

        public IAsyncCommand AddTimingPhaseCommand
        {
            get
            {
                return _backingFieldAddTimingPhaseCommand ??= new AsyncCommand(() =>
                {
                    // Repeats the limit check, so a command run while the limit is reached only
                    // logs.
                    if (!CanAddFurtherTimingPhase)
                    {
                        Logger.Warn("Tried to add further timing phase, but the limit was reached.");
                        return;
                    }

                    // New phases start at 06:00 to 22:00, which is 360 to 1320 minutes.
                    TimeSchedulePhaseEntryViewModel model = new TimeSchedulePhaseEntryViewModel(6 * 60, 22 * 60);
                    // Subscribed here because OnResumeAsync only covers the entries present at
                    // that time.
                    model.OnValidationResultChanged += TimingEntryOnValidationResultChanged;
                    TimeSchedulePhases.Add(model);
                    CanAddFurtherTimingPhase = TimeSchedulePhases.Count < _maximumAmountOfPhases;
                    IsInputValid = Validate();
                }, this);
            }
        }

        private IAsyncCommand<TimeSchedulePhaseEntryViewModel> _deleteEntryCommand;

        public IAsyncCommand<TimeSchedulePhaseEntryViewModel> DeleteEntryCommand
        {
            get
            {
                return _deleteEntryCommand ??= new AsyncCommand<TimeSchedulePhaseEntryViewModel>
                (entry =>
                    {
                        TimeSchedulePhases.Remove(entry);
                        // Unsubscribing keeps the removed entry's later validation flips from
                        // reaching this dialog. Removing it also frees a slot, so adding may
                        // become possible again.
                        entry.OnValidationResultChanged -= TimingEntryOnValidationResultChanged;
                        CanAddFurtherTimingPhase = TimeSchedulePhases.Count < _maximumAmountOfPhases;
                        IsInputValid = Validate();
                    },
                    this);
            }
        }
    }
}
