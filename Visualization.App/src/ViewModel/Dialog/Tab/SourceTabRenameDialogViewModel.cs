/*
 * Backs the dialog for renaming a data source tab. It keeps the edited name next to the unchanged
 * starting name and the source type, and the type picks both the window title and the hint shown
 * for an empty name. Bindings read the indexer through IDataErrorInfo to show that hint, and Apply
 * or Cancel completes the dialog with OK or Cancel.
 */
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using System.ComponentModel;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Tab
{
    internal class SourceTabRenameDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        private IAsyncCommand _applyCommand;
        private IAsyncCommand _cancelCommand;
        private string _backingFieldTabName = string.Empty;

        public SourceTabRenameDialogViewModel(string currentTabName, Common.DataSourceType type) : base()
        {
            TabName = currentTabName;
            // OriginalTabName keeps the constructor value even after TabName is edited, so both
            // the old and the new name stay available.
            OriginalTabName = currentTabName;
            TabType = type;
        }

        public string TabName
        {
            get => _backingFieldTabName;
            set
            {
                // Equal values return early, so no change notification is raised. The constructor
                // assignment also passes through here, and an empty starting name stops at this
                // check.
                if (_backingFieldTabName == value)
                { return; }

                _backingFieldTabName = value;
                RaisePropertyChanged();
            }
        }

        public string OriginalTabName { get; }

        public Common.DataSourceType TabType { get; }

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

        public override string WindowTitle
        {
            get
            {
                // Only CHAINED_FILE gets the file title; every other type, CONNECTION included,
                // falls through to the connection title.
                if (TabType == Common.DataSourceType.CHAINED_FILE)
                {
                    return ViewLocalizationManager.Instance.TXT_FILE_TAB_RENAME;
                }
                else
                {
                    return ViewLocalizationManager.Instance.TXT_CONNECTION_RENAME;
                }
            }
        }

        public string? Error => null;

        public string? this[string? columnName] => Validate(columnName);

        private string? Validate(string? propertyName)
        {
            string msg = string.Empty;

            // Only TabName is validated. Any other property name, and any non-empty name, gives
            // string.Empty, which IDataErrorInfo bindings count as no error. The hint is chosen
            // the other way round from the title: only CONNECTION gets the connection hint, and
            // every other type gets the file hint.
            if (propertyName == nameof(TabName) && string.IsNullOrEmpty(TabName))
            {
                msg = TabType == Common.DataSourceType.CONNECTION ?
                        ViewLocalizationManager.Instance.VALIDATION_TAB_RENAME_EMPTY_HINT_CONN :
                        ViewLocalizationManager.Instance.VALIDATION_TAB_RENAME_EMPTY_HINT_FILE;
            }

            return msg;
        }

        public IAsyncCommand ApplyCommand
        {
            get
            {
                // The command is created on first read and cached, so bindings always receive the
                // same instance.
                return _applyCommand ?? (_applyCommand =
                    new AsyncCommand(() =>
                    {
                        Completion?.TrySetResult(DialogResult.OK);
                    },
                    this));
            }
        }

        public IAsyncCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand =
                    new AsyncCommand(() =>
                    {
                        Completion?.TrySetResult(DialogResult.Cancel);
                    },
                    this));
            }
        }
    }
}
