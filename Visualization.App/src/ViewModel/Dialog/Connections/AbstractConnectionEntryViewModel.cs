/*
 * Holds the shared state of one entry in the connections list: whether it is selected, which
 * boiler controller type it targets, by which connection method, and the display text for that
 * type. Selection changes go back to the owning list through a callback given at construction.
 * Each concrete entry type supplies its own connect settings.
 */
using System;
using System.Threading.Tasks;
using Common;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Connections.Dao;
// the connect settings, not the stored record of the same name in Connections.Dao
using ConnectionSettings = Visualization.App.Model.ConnectionEstablishment.ConnectionSettings;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    internal abstract class AbstractConnectionEntryViewModel : BaseViewModel, IConnectionsListEntryViewModel
    {
        /// <summary>
        /// Invoked with this entry when IsSelected changes; may be null, and then selection changes
        /// are not reported.
        /// </summary>
        private readonly OnSelectionChanged _onSelectionChangedCallback;
        private bool _backingFieldIsSelected;
        private BoilerControllerType _backingFieldControllerType;
        private ConnectionType _backingFieldConnectionMethod;

        protected AbstractConnectionEntryViewModel(OnSelectionChanged onSelectionChangedCallback)
        : base(null)
        {
            _onSelectionChangedCallback = onSelectionChangedCallback;
        }

        public delegate void OnSelectionChanged(IConnectionsListEntryViewModel sender);

        public bool IsSelected
        {
            get => _backingFieldIsSelected;
            set
            {
                // The callback fires only when SetBackingField reports a change, so assigning the
                // current value again does not notify the list.
                if (SetBackingField(ref _backingFieldIsSelected, value))
                {
                    _onSelectionChangedCallback?.Invoke(this);
                }
            }
        }

        public BoilerControllerType ControllerType
        {
            get => _backingFieldControllerType;
            set
            {
                // ControllerTypeString is derived from this value, so bindings on it must be told
                // to refresh too.
                if (SetBackingField(ref _backingFieldControllerType, value))
                {
                    RaisePropertyChanged(nameof(ControllerTypeString));
                }
            }
        }

        public string ControllerTypeString
        {
            get
            {
                // A controller type not listed here makes the getter throw instead of returning a
                // default text.
                return ControllerType switch
                {
                    BoilerControllerType.Sph3000 => "S/P/H 3200",
                    BoilerControllerType.Sps4000 => "SPS 4000",
                    BoilerControllerType.Ltc5000 => "LTC 5000",
                    BoilerControllerType.Development => "Dev Stub",
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
        }

        public ConnectionType ConnectionMethod
        {
            get => _backingFieldConnectionMethod;
            // Only derived entry types can set the method.
            protected set => SetBackingField(ref _backingFieldConnectionMethod, value);
        }

        /// <summary>
        /// Each derived entry builds the settings used to connect from its own data.
        /// </summary>
        public abstract ConnectionSettings GetConnectSettings();

        /// <summary>
        /// Entries have nothing to load or release when resumed or suspended.
        /// </summary>
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }
    }
}
