/*
 * Backs a dialog for picking a moment to go to, entered as a separate date and a separate time.
 * Both start at the current local time. The available range falls back to the last hour when the
 * caller passes none. Each picker change raises notifications for itself and for AllFieldsValid,
 * which applies the same DateTime.MinValue rule as the IDataErrorInfo indexer. Apply and Cancel
 * complete the dialog with OK or Cancel.
 */
using Common.Data;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    internal class JumpToTimestampDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        private ZENROVEX.MVVM.Command.IAsyncCommand? _backingFieldApplyCommand;
        private ZENROVEX.MVVM.Command.IAsyncCommand? _backingFieldCancelCommand;
        private DateTime _selectedDate = DateTime.Now;
        private DateTime _selectedTime = DateTime.Now;

        public JumpToTimestampDialogViewModel(TimeStampRange availableRange) : base()
        {
            AvailableRange = availableRange;
            // A NULL_RANGE is replaced by the hour ending now; a dialog created at 14:30 gets a
            // range from 13:30 to 14:30.
            if (AvailableRange == TimeStampRange.NULL_RANGE)
            {
                AvailableRange = new TimeStampRange(DateTime.Now.Subtract(TimeSpan.FromHours(1)), DateTime.Now);
            }
        }

        public override Task OnResumeAsync()
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        public TimeStampRange AvailableRange { get; }

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (_selectedDate == value)
                { return; }
                _selectedDate = value;
                RaisePropertyChanged();
                // AllFieldsValid is computed on each read, so its change has to be announced by
                // hand whenever one of its inputs changes; SelectedTime does the same.
                RaisePropertyChanged(nameof(AllFieldsValid));
            }
        }

        public DateTime SelectedTime
        {
            get => _selectedTime;
            set
            {
                if (_selectedTime == value)
                { return; }
                _selectedTime = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(AllFieldsValid));
            }
        }

        public bool AllFieldsValid => CheckAllFieldsValid();

        public ZENROVEX.MVVM.Command.IAsyncCommand ApplyCommand => _backingFieldApplyCommand
                                ??=
                                new ZENROVEX.MVVM.Command.AsyncCommand(() =>
                                    { Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.OK); },
                                this);

        public ZENROVEX.MVVM.Command.IAsyncCommand CancelCommand => _backingFieldCancelCommand
                                ??=
                                new ZENROVEX.MVVM.Command.AsyncCommand(() =>
                                    { Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Cancel); },
                                this);

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_TREND_GOTO_DATETIME;

        public string? Error => null;

        public string? this[string? columnName] => Validate(columnName);

        /// <summary>
        /// Only the DateTime.MinValue sentinel counts as invalid, and string.Empty means no error.
        /// </summary>
        private string? Validate(string? propertyName)
        {
            string msg = string.Empty;

            switch (propertyName)
            {
                case nameof(SelectedDate):
                    if (_selectedDate == DateTime.MinValue)
                    { msg = ViewLocalizationManager.Instance.VALIDATION_INVALID_DATE; }

                    break;

                case nameof(SelectedTime):
                    if (_selectedTime == DateTime.MinValue)
                    { msg = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME; }

                    break;

                default:
                    // Any property name other than the two pickers is logged as a warning and
                    // answered with the general error text.
                    Logger.Warn($"Validation not implemented for property: {propertyName}");
                    msg = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                    break;
            }

            return msg;
        }

        private bool CheckAllFieldsValid()
        {
            // This reads the properties rather than the fields, but both return the same stored
            // values, so the result agrees with Validate for each picker.
            return SelectedDate != DateTime.MinValue &&
                   SelectedTime != DateTime.MinValue;
        }
    }
}
