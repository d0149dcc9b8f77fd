/*
 * Backs the dialog for renaming a statistic tab. The name must contain something other than
 * whitespace. The single check CheckIsTabNameValid drives both the IDataErrorInfo message and
 * AreAllFieldsValid, and AreAllFieldsValid is announced again on every name change. Apply and
 * Cancel complete the dialog with OK or Cancel.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    internal class StatisticTabRenameDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        private ZENROVEX.MVVM.Command.IAsyncCommand _applyCommand;
        private ZENROVEX.MVVM.Command.IAsyncCommand _cancelCommand;
        private string _backingFieldTabName = string.Empty;

        public StatisticTabRenameDialogViewModel(string currentTabName) : base()
        {
            // Assigning through the property stores a null starting name as null, since null
            // differs from the empty field; CheckIsTabNameValid treats that null as invalid too.
            TabName = currentTabName;
        }

        public string TabName
        {
            get => _backingFieldTabName;
            set
            {
                if (_backingFieldTabName == value)
                { return; }

                _backingFieldTabName = value;
                RaisePropertyChanged();
                // AreAllFieldsValid is computed on each read, so its change must be raised here
                // for bindings that depend on it to refresh.
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }

        public bool AreAllFieldsValid => CheckIsTabNameValid(TabName);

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

        public override string WindowTitle => ViewLocalizationManager.Instance.BTN_STATISTIC_TAB_RENAME;

        public ZENROVEX.MVVM.Command.IAsyncCommand ApplyCommand
        {
            get
            {
                // The command is created on first read and cached, so bindings always receive the
                // same instance.
                return _applyCommand ??
                        (_applyCommand =
                            new ZENROVEX.MVVM.Command.AsyncCommand(
                                    () =>
                                    {
                                        Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.OK);
                                    },
                                    this));
            }
        }

        public ZENROVEX.MVVM.Command.IAsyncCommand CancelCommand
        {
            get
            {
                return _cancelCommand ??
                        (_cancelCommand =
                            new ZENROVEX.MVVM.Command.AsyncCommand(
                                    () =>
                                    {
                                        Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Cancel);
                                    },
                                    this));
            }
        }

        public string? Error => null;

        public string? this[string? columnName] => Validate(columnName);

        private string? Validate(string? propertyName)
        {
            string msg = string.Empty;

            // Any property other than TabName is logged as a warning and answered with the general
            // error text; string.Empty means valid.
            if (propertyName == nameof(TabName))
            {
                if (!CheckIsTabNameValid(TabName))
                { msg = ViewLocalizationManager.Instance.VALIDATION_EMPTY_INPUT; }
            }
            else
            {
                Logger.Warn($"Validation not implemented for property: {propertyName}");
                msg = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
            }

            return msg;
        }

        private static bool CheckIsTabNameValid(string? name)
        {
            // Null, empty and whitespace-only names all fail; for example "  " is rejected while "
            // a " passes as it is.
            return !string.IsNullOrWhiteSpace(name);
        }
    }
}
