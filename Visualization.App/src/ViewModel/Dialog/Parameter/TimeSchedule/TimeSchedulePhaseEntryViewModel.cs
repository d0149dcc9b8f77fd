/*
 * Holds one editable time phase as start and end minutes after midnight and reports its errors
 * through IDataErrorInfo. Each setter raises change notifications for both times, so a binding
 * queries the indexer again for both fields after either one changes. The indexer runs Validate,
 * which fires OnValidationResultChanged whenever the phase turns valid or invalid, letting the
 * owning dialog revalidate.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule
{
    internal class TimeSchedulePhaseEntryViewModel : BaseViewModel, IDataErrorInfo
    {
        private int _startTotalMinutes;
        private int _endTotalMinutes;

        /// <summary>
        /// The last overall validity computed by Validate; the event fires only when this flag
        /// changes.
        /// </summary>
        private bool _isValid = true;

        public event Action OnValidationResultChanged;

        public TimeSchedulePhaseEntryViewModel(int totalMinutesStart, int totalMinutesEnd)
        {
            StartTotalMinutes = totalMinutesStart;
            EndTotalMinutes = totalMinutesEnd;
        }

        public int StartTotalMinutes
        {
            get { return _startTotalMinutes; }
            set
            {
                // Raising EndTotalMinutes as well refreshes the ordering error on the end field.
                // With end at 540, moving start from 600 to 480 clears that error.
                if (_startTotalMinutes == value) { return; }
                _startTotalMinutes = value;
                RaisePropertyChanged(() => StartTotalMinutes);
                RaisePropertyChanged(() => EndTotalMinutes);
            }
        }

        public int EndTotalMinutes
        {
            get { return _endTotalMinutes; }
            set
            {
                if (_endTotalMinutes == value) { return; }
                _endTotalMinutes = value;
                RaisePropertyChanged(() => EndTotalMinutes);
                RaisePropertyChanged(() => StartTotalMinutes);
            }
        }

        public override Task OnResumeAsync()
        {
            LogOnResume("");
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend("");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Re-raises both property names without changing their values, so errors are queried
        /// again.
        /// </summary>
        public void ForceRaisePropertyChangedForValidation()
        {
            RaisePropertyChanged(() => StartTotalMinutes);
            RaisePropertyChanged(() => EndTotalMinutes);
        }

        /// <summary>
        /// Formats the minutes as TimeSpan values, so 360 prints as 06:00:00.
        /// </summary>
        public override string ToString()
        {
            TimeSpan start = TimeSpan.FromMinutes(StartTotalMinutes);
            TimeSpan end = TimeSpan.FromMinutes(EndTotalMinutes);

            return $"{nameof(TimeSchedulePhaseEntryViewModel)}: {start} - {end}";
        }

        #region IDataErrorInfo

        /// <summary>
        /// No object-level error exists; only per-property errors are reported.
        /// </summary>
        public string Error => null;

        public string this[string columnName] => Validate(columnName);

        /// <summary>
        /// Returns the message for propertyName, or empty if there is none, while isValid covers
        /// the whole phase. With start 600 and end 540, a query for StartTotalMinutes returns the
        /// invalid-time text and sets isValid to false.
        /// </summary>
        private string Validate(string propertyName)
        {
            string error = string.Empty;
            bool isValid = true;

            if (propertyName == nameof(StartTotalMinutes) || propertyName == nameof(EndTotalMinutes))
            {
                if (StartTotalMinutes >= EndTotalMinutes)
                {
                    isValid = false;
                    error = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME;
                }
            }

            // An out-of-range value marks the phase invalid for any queried name, but yields a
            // message only when the faulty property itself is queried.
            if (StartTotalMinutes < 0 || StartTotalMinutes > 1440)
            {
                isValid = false;
                if (propertyName == nameof(StartTotalMinutes))
                {
                    error = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME;
                }
            }

            if (EndTotalMinutes < 0 || EndTotalMinutes > 1440)
            {
                isValid = false;
                if (propertyName == nameof(EndTotalMinutes))
                {
                    error = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME;
                }
            }

            if (isValid != _isValid)
            {
                _isValid = isValid;
                OnValidationResultChanged?.Invoke();
            }

            return error;
        }

        #endregion
    }
}
