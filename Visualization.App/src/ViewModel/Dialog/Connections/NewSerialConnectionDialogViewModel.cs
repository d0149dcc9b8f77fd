/*
 * Backs the wizard step that chooses a serial port for a new connection and then hands on to an
 * authentication step. Ports come from the connection establishment model, sorted for display, and
 * the choice is saved to and restored from the shared ConnectionSettings, so leaving with Back or
 * Connect and resuming keeps the selection. ConnectCommand pushes the next stage through the
 * wizard and completes this step with that stage's result, except for Back, which leaves this step
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using JetBrains.Annotations;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class NewSerialConnectionDialogViewModel : AbstractDialogViewModel
    {
        private readonly IConnectionDialogWizard _connectionDialogWizard;

        [NotNull]
        private readonly IConnectionEstablishmentModel _connectionEstablishmentModel;

        [NotNull]
        private readonly ConnectionSettings _connectionSettings;

        private IList<SerialPort> _serialPorts;

        private SerialPort _selectedPort;
        private bool _allFieldsValid;

        public NewSerialConnectionDialogViewModel([CanBeNull] IConnectionDialogWizard wizard, [NotNull] ConnectionSettings settings) : base(null)
        {
            // Both arguments throw ArgumentNullException when null.
            _connectionDialogWizard = wizard ?? throw new ArgumentNullException(nameof(wizard));
            _connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));

            _connectionEstablishmentModel = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();

            SerialPorts = _connectionEstablishmentModel.GetAllComPorts().ToList();

            RestoreSettings();
        }

        public ConnectResult ConnectResult { get; private set; }

        /// <summary>
        /// The collection of available <see cref="SerialPort"/>s.
        /// </summary>
        public IList<SerialPort> SerialPorts
        {
            get => _serialPorts;
            private set
            {
                // Callers pass a fresh list from ToList, so this reference check lets each refresh
                // through.
                if(Equals(_serialPorts, value)) { return; }
                _serialPorts = value;
                try
                {
                    var temp = _serialPorts.ToList();
                    // Left-padding with '0' to the longest name orders numbered ports by number:
                    // COM3 and COM10 compare as "0COM3" and "COM10", and '0' sorts before 'C'.
                    var maxLen = temp.Select(x => x.PortName).Max(x => x.Length);
                    var padded = temp.OrderBy(x => x.PortName.PadLeft(maxLen, '0')).ToList();
                    _serialPorts = padded;
                }
                catch(Exception)
                {
                    // An empty list makes Max throw, so the ports are kept unsorted instead.
                    _serialPorts = value;
                }
                RaisePropertyChanged();
            } 
        }

        /// <summary>
        /// The selected <see cref="SerialPort"/> (UI).
        /// </summary>
        public SerialPort SelectedPort
        {
            get => _selectedPort;
            set
            {
                if(_selectedPort == value) { return;}
                _selectedPort = value;
                // Validity is recomputed before the change is announced.
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether all fields are valid.
        /// </summary>
        public bool AllFieldsValid
        {
            get => _allFieldsValid;
            set
            {
                if(_allFieldsValid == value) { return; }
                _allFieldsValid = value;
                RaisePropertyChanged();
            }
        }

        // COMMANDS

        private IAsyncCommand _cancelCommand;
        /// <summary>
        /// Gets the command for cancelling the add device wizard.
        /// </summary>
        public IAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncCommand(() 
            => Completion?.TrySetResult(DialogResult.Cancel), this));

        private IAsyncCommand _backCommand;
        /// <summary>
        /// Gets the command for going backwards one step in the add device wizard.
        /// </summary>
        public IAsyncCommand BackCommand => _backCommand ?? (_backCommand = new AsyncCommand(()
            => {
                // The choice is saved first so RestoreSettings can reselect it when this step is
                // shown again.
                UpdateSettings();
                Completion.TrySetResult(DialogResult.Back);
            }, this));

        private IAsyncCommand _connectCommand;
        /// <summary>
        /// Gets the command for moving forward one step in the add device wizard.
        /// </summary>
        public IAsyncCommand ConnectCommand => _connectCommand ?? (_connectCommand = new AsyncCommand(async ()
            => {
                UpdateSettings();
                using(var authViewModel = new AuthenticationDialogViewModel(_connectionSettings, false))
                {
                    // ConfigureAwait(true) resumes on the captured context, where the following
                    // property and completion updates run.
                    var nextStageResult = await _connectionDialogWizard.PushNextStageAsync(authViewModel).ConfigureAwait(true);
                    if(nextStageResult == DialogResult.OK)
                    {
                        ConnectResult = authViewModel.ConnectResult;
                    }
                    // On Back from the authentication step this step stays open for another port
                    // choice; OK and other results close it with that same result.
                    if(nextStageResult != DialogResult.Back)
                    {
                        Completion.TrySetResult(nextStageResult);
                    }
                }
            }, this));

        /// <summary>
        /// See base.
        /// </summary>
        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_SERIAL;


        /// <summary>
        /// See base.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume();

            //refresh display serial ports
            SerialPorts = _connectionEstablishmentModel.GetAllComPorts().ToList();

            RestoreSettings();

            // Called explicitly because the SelectedPort setter skips recalculation when the
            // restored selection equals the current one, e.g. null with no ports.
            RecalculateAllFieldsValid();

            return Task.CompletedTask;
        }


        /// <summary>
        /// See base.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }


        private void RecalculateAllFieldsValid()
        {
            AllFieldsValid = SelectedPort != null;
        }

        private void UpdateSettings()
        {
            // No selection stores null.
            _connectionSettings.SelectedSerialPort = SelectedPort?.PortName;
        }

        private void RestoreSettings()
        {
            var tmp = _connectionSettings.SelectedSerialPort;
            if(string.IsNullOrWhiteSpace(tmp))
            {
                SelectedPort = SerialPorts.FirstOrDefault();
                return;
            }
            // Matching ignores case, e.g. a saved "com4" selects COM4; an unmatched name falls
            // back to the first port, and an empty list leaves null, which makes AllFieldsValid
            // false.
            SelectedPort = SerialPorts.FirstOrDefault(x => x.PortName.Equals(tmp, StringComparison.OrdinalIgnoreCase)) ?? SerialPorts.FirstOrDefault();
        }
    }
}
