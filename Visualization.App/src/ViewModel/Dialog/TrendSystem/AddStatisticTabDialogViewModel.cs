/*
 * Dialog view model that asks for a name for a new statistic tab. The view edits Name, reads field
 * errors through the IDataErrorInfo indexer, and can follow AllFieldsValid, which is recomputed on
 * every read. Apply and Cancel only complete the dialog's Completion with OK or Cancel, so the
 * caller reads Name after the dialog returns.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem;

internal class AddStatisticTabDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
{
    private string _name = string.Empty;

    private IAsyncCommand _applyCommand;
    private IAsyncCommand _cancelCommand;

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

    /// <summary>
    /// This tab's name
    /// </summary>
    public string Name
    {
        get { return _name; }
        set
        {
            if (_name == value)
            {
                return;
            }

            _name = value;
            RaisePropertyChanged();
            // AllFieldsValid has no backing field, so a binding only learns of a new value through
            // this explicit notification.
            RaisePropertyChanged(nameof(AllFieldsValid));
        }
    }

    public bool AllFieldsValid => CheckAllFieldsValid();

    /// <summary>
    /// Built once on first access and then reused for the lifetime of the view model.
    /// </summary>
    public IAsyncCommand ApplyCommand => _applyCommand ??= new AsyncCommand(() => Completion?.TrySetResult(DialogResult.OK), this); // Validation is done in CheckAllFieldsValid

    public IAsyncCommand CancelCommand => _cancelCommand ??= new AsyncCommand(() =>
    {
        Completion?.TrySetResult(DialogResult.Cancel);
    },
    this);

    public override string WindowTitle => ViewLocalizationManager.Instance.TXT_STATISTICTAB_ADD;

    #region IDataErrorInfo

    public string Error => null;

    public string this[string columnName] => Validate(columnName);

    #endregion

    #region Private Methods

    /// <summary>
    /// Only Name has a rule: null, empty or whitespace-only text such as "   " yields the
    /// empty-input message. Any other property name is logged and answered with the general error
    /// text.
    /// </summary>
    private string Validate(string propertyName)
    {
        var message = string.Empty;

        if (propertyName == nameof(Name))
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                message = ViewLocalizationManager.Instance.VALIDATION_EMPTY_INPUT;
            }
        }
        else
        {
            Logger.Warn($"Validation not implemented for property: {propertyName}");
            message = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
        }

        return message;
    }

    private bool CheckAllFieldsValid()
    {
        // Uses the same rule as Validate applies to Name, so the field error and the overall flag
        // always agree.
        return !string.IsNullOrWhiteSpace(_name);
    }

    #endregion
}
