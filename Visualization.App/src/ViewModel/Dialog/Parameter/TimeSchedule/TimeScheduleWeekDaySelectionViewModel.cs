/*
 * Represents one weekday checkbox, with the day's shortest and full names in the UI culture.
 * Setting IsChecked to a new value raises the property change first and then OnIsCheckedChanged,
 * which the edit dialog uses to revalidate.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule
{
    public class TimeScheduleWeekDaySelectionViewModel : BaseViewModel
    {
        public string Abbreviation { get; }

        public string FullName { get; }

        public DayOfWeek DayOfWeek { get; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) { return; }
                _isChecked = value;
                RaisePropertyChanged(() => IsChecked);
                OnIsCheckedChanged?.Invoke();
            }
        }

        public event Action OnIsCheckedChanged;

        public TimeScheduleWeekDaySelectionViewModel(DayOfWeek dayOfWeek, bool isChecked)
        {
            DayOfWeek = dayOfWeek;
            // Assigned before any handler can subscribe, so the initial state notifies no
            // listener.
            IsChecked = isChecked;
            DateTimeFormatInfo info = DateTimeFormatInfo.GetInstance(ViewLocalizationManager.Instance.UiCulture);
            // Abbreviation is the culture's shortest day name and FullName is its full name, both
            // taken from the same DateTimeFormatInfo.
            Abbreviation = info.GetShortestDayName(dayOfWeek);
            FullName = info.GetDayName(dayOfWeek);
        }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"{nameof(TimeScheduleWeekDaySelectionViewModel)}: {DayOfWeek}, IsChecked={IsChecked}";
        }
    }
}
