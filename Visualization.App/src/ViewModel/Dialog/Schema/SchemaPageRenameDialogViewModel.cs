using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.ErrorHandling;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Schema
{
    /// <summary>
    /// ViewModel class for the "Rename schema page" dialog
    /// </summary>
    internal class SchemaPageRenameDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Both names start equal. OriginalPageName never changes afterwards, so the caller can
        /// compare it with PageName to detect a rename.
        /// </summary>
        public SchemaPageRenameDialogViewModel(string currentPageName) : base(null)
        {
            // Goes through the setter, which does nothing here because the field starts as an
            // empty string and the value is unchanged. A null name is stored as is.
            this.PageName = currentPageName;
            this.OriginalPageName = currentPageName;
        }


        #region Properties

        private string _backingFieldPageName = string.Empty;

        /// <summary>
        /// Gets and sets the current page name
        /// </summary>
        public string PageName
        {
            get => _backingFieldPageName;
            set
            {
                if (_backingFieldPageName == value)
                {
                    return;
                }

                _backingFieldPageName = value;
                RaisePropertyChanged(nameof(PageName));
            }
        }


        /// <summary>
        /// Gets the original (unmodified) page name that was passed in via the constructor.
        /// Can be used to identify the "current relevant" page
        /// </summary>
        public string OriginalPageName { get; }


        private bool _backingFieldIsInputValid;

        /// <summary>
        /// Gets a value indicating whether the page name input field is valid.
        /// Changes to this value result in a <see cref="GalaSoft.MvvmLight.ObservableObject.PropertyChangedEventArgs"/> being sent out.
        /// </summary>
        public bool IsInputValid
        {
            get => _backingFieldIsInputValid;
            private set
            {
                if (_backingFieldIsInputValid == value)
                {
                    return;
                }

                _backingFieldIsInputValid = value;
                RaisePropertyChanged(nameof(IsInputValid));
            }
        }
        #endregion


        #region IReversibleView implementation

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            LogOnResume("");
            return Task.CompletedTask;
        }


        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            LogOnSuspend("");
            return Task.CompletedTask;
        }

        #endregion


        #region ViewModel

        public override string WindowTitle
        {
            get => ViewLocalizationManager.Instance.BTN_SCHEMA_RENAME_PAGE;
        }

        #endregion


        #region IDataErrorInfo implementation

        /// <summary>
        /// Returning null means there is no object-level error; all validation goes through the
        /// per-property indexer.
        /// </summary>
        public string Error
        {
            get
            { return null; }
        }

        public string this[string columnName]
        {
            get => Validate(columnName);
        }


        /// <summary>
        /// Runs on every indexer query for any bound property. A query for a property other than
        /// PageName sets IsInputValid back to true even while the name is blank.
        /// </summary>
        private string Validate(string propertyName)
        {
            // Return error message if there is error on else return empty or null string;
            string errorMessage = string.Empty;

            // Update the validation state as well
            bool isValid = true;

            // Null, empty and whitespace-only names are rejected. For example, "   " fails here,
            // while " A " passes and is trimmed to "A" on apply.
            if (propertyName == nameof(PageName) && string.IsNullOrWhiteSpace(PageName))
            {
                errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                isValid = false;
            }
   
            // Update the validation state
            IsInputValid = isValid;
            return errorMessage;
        }
        #endregion


        #region Commands

        private IAsyncCommand _applyCommand;

        /// <summary>
        /// Gets the command to apply the new page name and exit the dialog
        /// </summary>
        public IAsyncCommand ApplyCommand => _applyCommand ?? (_applyCommand =
            new AsyncCommand(() =>
                {
                    // IsInputValid is only updated when WPF queries the indexer, so this check
                    // reflects the last validation pass rather than re-checking the current text.
                    if (!this.IsInputValid)
                    {
                        return;
                    }

                    // Trim the page name (remove potential leading/trailing spaces)
                    _backingFieldPageName = _backingFieldPageName.Trim();

                    // All good => exit page
                    Completion?.TrySetResult(DialogResult.Positive);
                },
                this));


        private IAsyncCommand _cancelCommand;

        /// <summary>
        /// Gets the command to exit the dialog without applying changes
        /// </summary>
        public IAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand =
            new AsyncCommand(() =>
                {
                    // Simply exit the dialog without applying the new page name
                    Completion?.TrySetResult(DialogResult.Negative);
                },
                this));
        #endregion
    }
}
