/*
 * Holds the user's choices for deleting a connection as five bindable flags and ends the dialog
 * through two commands that resolve Completion with OK or Cancel. Each setter raises
 * PropertyChanged only when the value really changes. Resume and suspend only log, and nothing in
 * this class acts on the flags, so their values and the completion result are all it hands back to
 * whoever awaits it.
 */
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using log4net;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.Model.Connections.Dao.Status;


namespace Visualization.App.ViewModel.Dialog.Connections
{
    internal class DeleteConnectionDialogViewModel : View.Dialog.AbstractDialogViewModel
    {
        private bool _deleteSchema;
        private bool _deleteTrendConfiguration;
        private bool _deleteEntry;
        /// <summary>
        /// Boiler data deletion starts selected, and the autostart warning below also starts shown;
        /// the schema, trend configuration and entry flags start false.
        /// </summary>
        private bool _deleteBoilerData = true;
        /// <summary>
        /// Both commands are created on first access and cached in these fields, so every binding
        /// gets the same instance.
        /// </summary>
        private IAsyncCommand _applyCommand;
        private IAsyncCommand _cancelCommand;
        private bool _showIsAutostartWarning = true;

        /// <summary>
        /// The base receives null, so this dialog is built with no collaborator and takes all of
        /// its input through the property setters.
        /// </summary>
        public DeleteConnectionDialogViewModel()
            : base(null)
        {
        }

        public bool DeleteBoilerData
        {
            get
            {
                return _deleteBoilerData;
            }
            set
            {
                // The equality guard keeps a binding that writes back the same value from raising
                // a redundant change notification; the other setters follow the same rule.
                if (this._deleteBoilerData == value)
                    return;

                this._deleteBoilerData = value;
                RaisePropertyChanged(nameof(DeleteBoilerData));
            }
        }

        public bool DeleteSchema
        {
            get
            {
                return _deleteSchema;
            }
            set
            {
                if (this._deleteSchema == value)
                    return;

                this._deleteSchema = value;
                RaisePropertyChanged(nameof(DeleteSchema));
            }
        }

        public bool DeleteTrendConfiguration
        {
            get
            {
                return _deleteTrendConfiguration;
            }
            set
            {
                if (this._deleteTrendConfiguration == value)
                    return;

                this._deleteTrendConfiguration = value;
                RaisePropertyChanged(nameof(DeleteTrendConfiguration));
            }
        }

        public bool DeleteEntry
        {
            get
            {
                return _deleteEntry;
            }
            set
            {
                if (this._deleteEntry == value)
                    return;

                this._deleteEntry = value;
                RaisePropertyChanged(nameof(DeleteEntry));
            }
        }

        public bool ShowIsAutostartWarning
        {
            get
            {
                return _showIsAutostartWarning;
            }
            set
            {
                if (this._showIsAutostartWarning == value)
                    return;

                this._showIsAutostartWarning = value;
                this.RaisePropertyChanged(nameof(ShowIsAutostartWarning));
            }
        }

        /// <summary>
        /// Starts asynchronous call to starts/shows the user interface and wizard.
        /// Must be overridden from derived classes. The method is called asynchronous
        /// so derived classes can add initialization code to load data and connect ui
        /// elements there.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Shutdown the user interface of the dialog.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();

            return Task.CompletedTask;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_TITLE;

        /// <summary>
        /// Apply resolves Completion with OK. The null-conditional makes it a no-op while no
        /// completion is assigned, and TrySetResult ignores any click after the first result,
        /// including one from Cancel.
        /// </summary>
        public IAsyncCommand ApplyCommand => this._applyCommand ?? (this._applyCommand = new AsyncCommand(delegate { this.Completion?.TrySetResult(DialogResult.OK); }, this));
        /// <summary>
        /// Cancel works like Apply but resolves with Cancel; whichever command fires first decides
        /// the result.
        /// </summary>
        public IAsyncCommand CancelCommand => this._cancelCommand ?? (this._cancelCommand = new AsyncCommand(delegate { this.Completion?.TrySetResult(DialogResult.Cancel); }, this));

    }
}
