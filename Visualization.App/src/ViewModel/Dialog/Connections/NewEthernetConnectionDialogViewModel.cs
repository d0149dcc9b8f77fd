/*
 * Drives the ethernet stage of a connection wizard. When resumed it loads the shared connection
 * settings into bindable fields, filling controller-specific defaults where nothing was stored.
 * Every edit recomputes the panel visibility flags and an overall validity flag. The connection
 * mode chooses between two kinds of target: a network target given by hostname or IP plus port, or
 * a direct link over a chosen local interface, set up either by DHCP or with a fixed IP. The
 * connect command writes the fields back into the same settings object and then pushes an
 * authentication stage. OnResumeAsync has to run before connecting, because it fills the interface
 * list and restores the fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Controls;
using Communication.DirectEthernet;
using Communication.REST.Utils;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Connections.Dao;
// the connect settings, not the stored record of the same name in Connections.Dao
using ConnectionSettings = Visualization.App.Model.ConnectionEstablishment.ConnectionSettings;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.View.Dialog;
using Visualization.App.View.Helper.Validators;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// View model laying beneath the ConnectionDialog.xaml view.
    /// </summary>
    internal class NewEthernetConnectionDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Settings object shared with the wizard and handed to the authentication stage.
        /// RestoreSettings reads it and UpdateSettings writes it, so edits reach the next stage
        /// only through UpdateSettings.
        /// </summary>
        private readonly ConnectionSettings _connectionSettings;
        /// <summary>
        /// Taken from the global SimpleIoc container at construction rather than passed in. It is
        /// used only to list local network interfaces.
        /// </summary>
        private readonly IConnectionEstablishmentModel _connectionEstablishmentModel;
        private readonly IConnectionDialogWizard _connectionDialogWizard;

        /// <summary>
        /// Port that the network hostname setter switches to when a Tagui controller targets a
        /// training center host while the port is still 0 or 8080.
        /// </summary>
        private const ushort DEFAULT_PORT_TRAINING_CENTER = 443;

        /// <summary>
        /// RecalculateVisibility sets these three flags from the connection mode and the direct
        /// ethernet type.
        /// </summary>
        private bool _ethernetNetworkVisible;
        private bool _ethernetDirectVisible;
        private bool _directEthernetFieldsVisible;
        /// <summary>
        /// Written by RecalculateAllFieldsValid after each edit that can change validity.
        /// </summary>
        private bool _allFieldsValid;
        private DirectEthernetType _directEthernetConnectionType;
        /// <summary>
        /// Raw port text as typed. _networkPortNumber keeps the last value that parsed as ushort,
        /// so the two differ while the text is invalid.
        /// </summary>
        private string _networkPortNumberInput;
        private ushort _networkPortNumber;

        /// <summary>
        /// Same text and number pair as the network port, used for direct connections.
        /// </summary>
        private string _directPortNumberInput;
        private ushort _directPortNumber;

        private IList<DirectEthernetInterface> _directInterfaces;
        private DirectEthernetInterface _directSelectedDirectEthernetInterface;
        /// <summary>
        /// Starting mode until RestoreSettings assigns the stored ConnectMode.
        /// </summary>
        private ConnectionType _connectionType = ConnectionType.LegacyOverEthernet;

        /// <summary>
        /// Empty rather than null, so the validators and IsNullOrWhiteSpace checks always get a
        /// string.
        /// </summary>
        private string _networkHostnameOrIpAddress = string.Empty;
        private string _directIpAddress = string.Empty;
        private DirectEthernetNetmask _directNetmask = DirectEthernetNetmask.C24;

        /// <summary>
        /// Each command is built on first access and then cached.
        /// </summary>
        private IAsyncCommand _cancelCommand;
        private IAsyncCommand _backCommand;
        private IAsyncCommand _connectCommand;

        /// <summary>
        /// Constructs a new view model for the ethernet connection <see cref="IDialog"/>.
        /// </summary>
        /// <param name="wizard">The wizard hosting the dialog stages.</param>
        /// <param name="settings">The connection settings loaded.</param>
        internal NewEthernetConnectionDialogViewModel(
            IConnectionDialogWizard wizard,
            ConnectionSettings settings)
            : base(null)
        {
            _connectionDialogWizard = wizard ?? throw new ArgumentNullException(nameof(wizard));
            _connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            // GetInstance needs IConnectionEstablishmentModel to be registered in the container
            // before this view model is built.
            _connectionEstablishmentModel = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();
        }

        /// <summary>
        /// Contains the result of a connect if the connection as successfully established.
        /// </summary>
        public ConnectResult ConnectResult { get; private set; }

        /// <summary>
        /// Visibility of ethernet network options.
        /// </summary>
        public bool EthernetNetworkVisible
        {
            get => _ethernetNetworkVisible;
            set
            {
                // Setting an equal value returns early, so no change notification is raised. The
                // other simple setters below follow the same pattern.
                if (_ethernetNetworkVisible == value) return;
                _ethernetNetworkVisible = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Visibility of direct ethernet options.
        /// </summary>
        public bool EthernetDirectVisible
        {
            get => _ethernetDirectVisible;
            set
            {
                if (_ethernetDirectVisible == value) return;
                _ethernetDirectVisible = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True only for the IpPortSettings direct type, which needs a typed address. DHCP hides
        /// these fields.
        /// </summary>
        public bool DirectEthernetFieldsVisible
        {
            get => _directEthernetFieldsVisible;
            set
            {
                if (_directEthernetFieldsVisible == value) return;
                _directEthernetFieldsVisible = value;
                RaisePropertyChanged();
            }
        }

        public bool AllFieldsValid
        {
            get => _allFieldsValid;
            set
            {
                if (_allFieldsValid == value) return;
                _allFieldsValid = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// A mode change recomputes visibility first and then validity. It notifies both this
        /// property and IsDirectModeSelected, which is derived from it.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get => _connectionType;
            set
            {
                if (_connectionType == value) return;
                _connectionType = value;
                RecalculateVisibility(_connectionType, _directEthernetConnectionType);
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
                RaisePropertyChanged(() => IsDirectModeSelected);
            }
        }

        /// <summary>
        /// Two-way toggle over ConnectionType, so the view can bind a single checkbox or radio pair
        /// to the mode.
        /// </summary>
        public bool IsDirectModeSelected
        {
            get => ConnectionType == ConnectionType.IpDirect;
            set
            {
                if (value)
                {
                    ConnectionType = ConnectionType.IpDirect;
                }
                else
                {
                    // Clearing the toggle picks the network mode that matches the controller:
                    // IpOverNetwork for Tagui and LegacyOverEthernet for any other type.
                    ConnectionType = _connectionSettings.BoilerControllerType == BoilerControllerType.Tagui
                        ? ConnectionType.IpOverNetwork
                        : ConnectionType.LegacyOverEthernet;
                }
            }
        }

        /// <summary>
        /// Switching between DHCP and fixed settings changes both the visible fields and the
        /// validity rule, so both are recomputed here.
        /// </summary>
        public DirectEthernetType DirectEthernetConnectionType
        {
            get => _directEthernetConnectionType;
            set
            {
                if (_directEthernetConnectionType == value) return;
                _directEthernetConnectionType = value;
                RecalculateVisibility(_connectionType, _directEthernetConnectionType);
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        public string NetworkHostnameOrIpAddress
        {
            get => _networkHostnameOrIpAddress;
            set
            {
                if (_networkHostnameOrIpAddress == value) return;
                _networkHostnameOrIpAddress = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();

                // Example: a Tagui controller with port 8080 and a host that TrainingCenterUtil
                // recognizes. The port becomes 443, and its text is updated as well so the two
                // stay in step. Any other port the user already chose is left alone.
                if (_connectionSettings.BoilerControllerType == BoilerControllerType.Tagui
                    && NetworkPortNumber is 0 or 8080
                    && TrainingCenterUtil.IsTrainingCenterTarget(NetworkHostnameOrIpAddress, out _))
                {
                    NetworkPortNumber = DEFAULT_PORT_TRAINING_CENTER;
                    NetworkPortNumberInput = DEFAULT_PORT_TRAINING_CENTER.ToString();
                }
            }
        }

        /// <summary>
        /// Only stores the text and recomputes validity. The parsed number is copied into
        /// NetworkPortNumber by the IDataErrorInfo indexer when the binding asks for this
        /// property's error.
        /// </summary>
        public string NetworkPortNumberInput
        {
            get => _networkPortNumberInput;
            set
            {
                if (_networkPortNumberInput == value) return;
                _networkPortNumberInput = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The numeric port that UpdateSettings writes for network modes. A value of 0 means not
        /// set, and validation rejects it.
        /// </summary>
        public ushort NetworkPortNumber
        {
            get => _networkPortNumber;
            set
            {
                if (_networkPortNumber == value) return;
                _networkPortNumber = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Fixed device address for direct IpPortSettings connections. It is checked by
        /// IpAddressValidator.
        /// </summary>
        public string DirectIpAddress
        {
            get => _directIpAddress;
            set
            {
                if (_directIpAddress == value) return;
                _directIpAddress = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Text side of the direct port. DirectPortNumber is updated from it in Validate.
        /// </summary>
        public string DirectPortNumberInput
        {
            get => _directPortNumberInput;
            set
            {
                if (_directPortNumberInput == value) return;
                _directPortNumberInput = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        public ushort DirectPortNumber
        {
            get => _directPortNumber;
            set
            {
                if (_directPortNumber == value) return;
                _directPortNumber = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// OnResumeAsync assigns a newly built list each time. A List's Equals compares references,
        /// so every resume raises a notification.
        /// </summary>
        public IList<DirectEthernetInterface> DirectInterfaces
        {
            get => _directInterfaces;
            private set
            {
                if (_directInterfaces != null && _directInterfaces.Equals(value)) return;
                _directInterfaces = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// While the current selection is null any value is stored. Otherwise the interface's own
        /// Equals decides whether the value is new.
        /// </summary>
        public DirectEthernetInterface DirectSelectedDirectEthernetInterface
        {
            get => _directSelectedDirectEthernetInterface;
            set
            {
                if (_directSelectedDirectEthernetInterface != null && _directSelectedDirectEthernetInterface.Equals(value)) return;
                _directSelectedDirectEthernetInterface = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Written into the direct settings by UpdateSettings. No validity rule reads it.
        /// </summary>
        public DirectEthernetNetmask DirectNetmask
        {
            get => _directNetmask;
            set
            {
                if (_directNetmask == value) return;
                _directNetmask = value;
                RecalculateAllFieldsValid();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Completes the dialog with Cancel. When Completion is null nothing happens.
        /// </summary>
        public IAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncCommand(() =>
        {
            Completion?.TrySetResult(DialogResult.Cancel);
        }, this));

        /// <summary>
        /// Completes with DialogResult.Next. ConnectCommand, for its part, treats Next coming back
        /// from the authentication stage as a reason to keep this dialog open.
        /// </summary>
        public IAsyncCommand BackCommand => _backCommand ?? (_backCommand = new AsyncCommand(() =>
        {
            Completion.TrySetResult(DialogResult.Next);
        }, this));

        public IAsyncCommand ConnectCommand => _connectCommand ?? (_connectCommand = new AsyncCommand(async () =>
        {
            // Settings are written before the authentication view model is built, because that
            // view model receives the same settings object.
            UpdateSettings();
            // The using disposes the authentication view model after its stage returns and after
            // its ConnectResult has been copied.
            using var authViewModel = new AuthenticationDialogViewModel(_connectionSettings, false);
            // ConfigureAwait(true) resumes on the captured context, so the property and completion
            // updates below run where the command started.
            var authResult = await _connectionDialogWizard.PushNextStageAsync(authViewModel).ConfigureAwait(true);

            // Only OK carries a connect result worth keeping.
            if (authResult == DialogResult.OK)
            {
                ConnectResult = authViewModel.ConnectResult;
            }

            // Every result except Next, including OK and Cancel, completes this dialog with the
            // same value. Next leaves this dialog as the active stage.
            if (authResult != DialogResult.Next)
            {
                Completion.TrySetResult(authResult);
            }
        }, this));

        /// <inheritdoc/>
        public override Task OnResumeAsync()
        {
            LogOnResume();
            // Interfaces are listed before RestoreSettings, because it picks the selected
            // interface from this list.
            DirectInterfaces = _connectionEstablishmentModel.GetAllNetworkInterfaces().ToList();
            RestoreSettings();
            // Only a Tagui controller gets a default host, and only when restore left the field
            // blank. The host is assigned through the setter, so validation and the training
            // center port check both run.
            if (string.IsNullOrWhiteSpace(NetworkHostnameOrIpAddress) && _connectionSettings.BoilerControllerType == BoilerControllerType.Tagui)
            {
                NetworkHostnameOrIpAddress = "10.200.3.1";
            }

            // A port still at 0 after restore means none was stored. The default is 8080 for Tagui
            // and 20001 otherwise. The text is written with InvariantCulture so that it parses
            // back to the same number.
            if (NetworkPortNumber == 0)
            {
                NetworkPortNumber = _connectionSettings.BoilerControllerType == BoilerControllerType.Tagui ? (ushort) 8080 : (ushort) 20001;
                NetworkPortNumberInput = NetworkPortNumber.ToString(CultureInfo.InvariantCulture);
            }

            if (DirectPortNumber == 0)
            {
                DirectPortNumber = _connectionSettings.BoilerControllerType == BoilerControllerType.Tagui ? (ushort)8080 : (ushort)20001;
                DirectPortNumberInput = DirectPortNumber.ToString(CultureInfo.InvariantCulture);
            }

            // These run explicitly because the setters skip all work on equal values. For example,
            // a stored mode of LegacyOverEthernet equals the starting mode and triggers no
            // recalculation.
            RecalculateVisibility(_connectionType, _directEthernetConnectionType);
            RecalculateAllFieldsValid();
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_ETHERNET_CONNECTION;

        /// <summary>
        /// Both network modes show the network panel and IpDirect shows the direct panel. Legacy or
        /// any other mode throws ArgumentOutOfRangeException, and so does an unknown direct type.
        /// DirectEthernetFieldsVisible follows the direct type even while the direct panel is
        /// hidden.
        /// </summary>
        private void RecalculateVisibility(ConnectionType connectionType, DirectEthernetType directEthernetType)
        {
            switch (connectionType)
            {
                case ConnectionType.IpOverNetwork:
                case ConnectionType.LegacyOverEthernet:
                    {
                        EthernetDirectVisible = false;
                        EthernetNetworkVisible = true;
                        break;
                    }
                case ConnectionType.IpDirect:
                    {
                        EthernetDirectVisible = true;
                        EthernetNetworkVisible = false;
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(connectionType));
            }

            DirectEthernetFieldsVisible = directEthernetType switch
            {
                DirectEthernetType.Dhcp => false,
                DirectEthernetType.IpPortSettings => true,
                _ => throw new ArgumentOutOfRangeException(nameof(directEthernetType))
            };
        }

        /// <summary>
        /// Checks only the fields of the current mode. Invalid values in the other mode's fields do
        /// not affect the result.
        /// </summary>
        private void RecalculateAllFieldsValid()
        {
            var ipValidator = new IpAddressValidator();
            var hostnameValidator = new HostnameOrIpValidator();

            switch (ConnectionType)
            {
                case ConnectionType.LegacyOverEthernet:
                case ConnectionType.IpOverNetwork:
                    {
                        // The text check is still needed next to the number check. Example: for
                        // text "70000", TryParse fails while NetworkPortNumber keeps its last
                        // valid value, so checking the number alone would pass.
                        AllFieldsValid = hostnameValidator.Validate(NetworkHostnameOrIpAddress, null).IsValid
                            && !string.IsNullOrWhiteSpace(NetworkHostnameOrIpAddress)
                            && NetworkPortNumber != 0
                            && ushort.TryParse(NetworkPortNumberInput, out _);
                        break;
                    }
                case ConnectionType.IpDirect:
                    {
                        switch (DirectEthernetConnectionType)
                        {
                            // DHCP needs only port text that parses and a selected interface,
                            // because the address is not typed.
                            case DirectEthernetType.Dhcp:
                                AllFieldsValid = ushort.TryParse(DirectPortNumberInput, out _)
                                    && DirectSelectedDirectEthernetInterface != null;
                                break;
                            case DirectEthernetType.IpPortSettings:
                                // Fixed settings need a valid, non-blank IP, a nonzero port, port
                                // text that parses and a selected interface.
                                AllFieldsValid = ipValidator.Validate(DirectIpAddress, null).IsValid
                                    && !string.IsNullOrWhiteSpace(DirectIpAddress)
                                    && DirectPortNumber != 0
                                    && ushort.TryParse(DirectPortNumberInput, out _)
                                    && DirectSelectedDirectEthernetInterface != null;
                                break;
                            default:
                                AllFieldsValid = false;
                                break;
                        }

                        break;
                    }
                // Legacy leaves AllFieldsValid at whatever value it already had.
                case ConnectionType.Legacy:
                    {
                        break;
                    }
                default:
                    {
                        AllFieldsValid = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so text that is not an IP address is stored as a null
        /// DeviceIpAddress.
        /// </summary>
        private static IPAddress ParseIpAddress(string ip)
        {
            return IPAddress.TryParse(ip, out var result) ? result : null;
        }

        private void RestoreSettings()
        {
            // Mode and direct type go through their setters, so visibility and validity are
            // recomputed as each one is assigned. A stored mode that RecalculateVisibility
            // rejects, such as Legacy, throws here.
            ConnectionType = _connectionSettings.ConnectMode;
            DirectEthernetConnectionType = _connectionSettings.DirectEthernetSettings.DirectEthernetType;
            DirectNetmask = _connectionSettings.DirectEthernetSettings.DirectEthernetNetmask;

            // A stored interface is matched by physical address against the new list, and
            // SingleOrDefault gives null when nothing matches. With no stored interface, the first
            // listed one is selected, or null if the list is empty.
            var selectedInterface = _connectionSettings.DirectEthernetSettings.DirectEthernetInterface;
            DirectSelectedDirectEthernetInterface = selectedInterface == null
                ? DirectInterfaces.FirstOrDefault()
                : DirectInterfaces.SingleOrDefault(x => x.PhysicalAddress.Equals(selectedInterface.PhysicalAddress));

            var ip = _connectionSettings.DeviceIpAddress;
            var hostname = _connectionSettings.Hostname;

            // A stored port of 0 is skipped here so that OnResumeAsync can apply the controller
            // default. A positive port fills both the network and the direct port fields.
            var port = _connectionSettings.NetworkPort;
            if (port > 0)
            {
                NetworkPortNumber = port;
                NetworkPortNumberInput = port.ToString(CultureInfo.InvariantCulture);
                DirectPortNumber = port;
                DirectPortNumberInput = port.ToString(CultureInfo.InvariantCulture);
            }

            switch (ConnectionType)
            {
                case ConnectionType.LegacyOverEthernet:
                case ConnectionType.IpOverNetwork:
                    // The network field takes the restored hostname, which wins over the IP
                    // address; the direct field takes only the IP address.
                    NetworkHostnameOrIpAddress = !string.IsNullOrEmpty(hostname) ? hostname : ip?.ToString() ?? string.Empty;
                    break;
                case ConnectionType.IpDirect:
                    DirectIpAddress = ip?.ToString() ?? string.Empty;
                    break;
                default:
                    throw new InvalidOperationException($"An ethernet connection is not supported for this type ({ConnectionType})!");
            }
        }

        private void UpdateSettings()
        {
            // The mode is written before the switch, so it is stored even when the host check
            // below returns early.
            _connectionSettings.ConnectMode = ConnectionType;
            switch (_connectionType)
            {
                case ConnectionType.LegacyOverEthernet:
                case ConnectionType.IpOverNetwork:
                    {
                        var hostnameType = Uri.CheckHostName(NetworkHostnameOrIpAddress);
                        switch (hostnameType)
                        {
                            // For an Unknown or Basic host the method returns without writing
                            // host, IP or port, so those keep their earlier values.
                            case UriHostNameType.Unknown:
                            case UriHostNameType.Basic:
                                return;
                            case UriHostNameType.Dns:
                                // A name writes only Hostname and DeviceIpAddress keeps its old
                                // value; an address clears Hostname, because
                                // RestoreSettings prefers Hostname when it is not empty.
                                _connectionSettings.Hostname = NetworkHostnameOrIpAddress;
                                break;
                            case UriHostNameType.IPv4:
                            case UriHostNameType.IPv6:
                                // Both IPv4 and IPv6 text go through ParseIpAddress.
                                _connectionSettings.DeviceIpAddress = ParseIpAddress(NetworkHostnameOrIpAddress);
                                _connectionSettings.Hostname = string.Empty;
                                break;
                            default:
                                throw new InvalidOperationException($"Address type ({hostnameType}) not supported for serial over ethernet connections!");
                        }

                        // Writes the numeric port, which holds the last text that parsed, not the
                        // raw text.
                        _connectionSettings.NetworkPort = _networkPortNumber;
                        break;
                    }
                case ConnectionType.IpDirect:
                    {
                        // Interface, type and netmask are stored for both DHCP and fixed settings,
                        // and so is the port.
                        _connectionSettings.DirectEthernetSettings.DirectEthernetType = DirectEthernetConnectionType;
                        _connectionSettings.DirectEthernetSettings.DirectEthernetInterface = DirectSelectedDirectEthernetInterface;
                        _connectionSettings.DirectEthernetSettings.DirectEthernetNetmask = DirectNetmask;
                        _connectionSettings.NetworkPort = _directPortNumber;

                        switch (DirectEthernetConnectionType)
                        {
                            case DirectEthernetType.Dhcp:
                                // DHCP stores IPAddress.Any as the device address instead of a
                                // typed one.
                                _connectionSettings.DeviceIpAddress = IPAddress.Any;
                                break;
                            case DirectEthernetType.IpPortSettings:
                                _connectionSettings.DeviceIpAddress = ParseIpAddress(DirectIpAddress);
                                break;
                            default:
                                throw new InvalidOperationException($"Direct ethernet connections are not supported for this connection type ({DirectEthernetConnectionType})!");
                        }

                        break;
                    }
                default:
                    // Legacy or any other non-ethernet mode ends in an InvalidOperationException.
                    throw new InvalidOperationException($"Invalid connection type {ConnectionType} used.");
            }
        }

        #region IDataErrorInfo methods

        /// <summary>
        /// No object-level error is reported. Errors come only from the per-property indexer.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// WPF data-error validation reads this indexer with a bound property's name. An empty or
        /// null result means the property has no error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var errorMessage = Validate(columnName);
                return errorMessage;
            }
        }

        /// <summary>
        /// Each port branch first applies IntegerInputValidationRule and returns its message. Only
        /// text that passes the rule is parsed as ushort, and a successful parse copies the value
        /// into the numeric property, which then recomputes validity. Example: "8081" sets the port
        /// to 8081. Text that passes the rule but fails the parse, such as 70000, leaves the number
        /// unchanged and reports VALIDATION_PORT_INPUT.
        /// </summary>
        private string Validate(string propertyName)
        {
            var errorMessage = string.Empty;

            switch (propertyName)
            {
                case nameof(NetworkPortNumberInput):
                    {
                        var inputValidator = new IntegerInputValidationRule();
                        var validationResult = inputValidator.Validate(NetworkPortNumberInput, null);
                        if (!validationResult.IsValid)
                        {
                            if (validationResult.ErrorContent is string content)
                            {
                                errorMessage = content;
                                break;
                            }

                            // Used when the rule gives no message text.
                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                            break;
                        }

                        if (ushort.TryParse(NetworkPortNumberInput, out var networkPortNumber))
                        {
                            NetworkPortNumber = networkPortNumber;
                        }
                        else
                        {
                            // Empty text gets no message here. RecalculateAllFieldsValid still
                            // marks it invalid, because TryParse fails on empty text.
                            if (!string.IsNullOrEmpty(NetworkPortNumberInput)) errorMessage = ViewLocalizationManager.Instance.VALIDATION_PORT_INPUT;
                        }

                        break;
                    }
                case nameof(DirectPortNumberInput):
                    {
                        var inputValidator = new IntegerInputValidationRule();
                        var validationResult = inputValidator.Validate(DirectPortNumberInput, null);
                        if (!validationResult.IsValid)
                        {
                            if (validationResult.ErrorContent is string content)
                            {
                                errorMessage = content;
                                break;
                            }

                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                            break;
                        }

                        if (ushort.TryParse(DirectPortNumberInput, out var directPortNumber))
                        {
                            DirectPortNumber = directPortNumber;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(DirectPortNumberInput)) errorMessage = ViewLocalizationManager.Instance.VALIDATION_PORT_INPUT;
                        }

                        break;
                    }
                // The host and IP branches only report messages and change no state. They read the
                // backing fields directly.
                case nameof(NetworkHostnameOrIpAddress):
                    {
                        var hostValidator = new HostnameOrIpValidator();
                        var validationResult = hostValidator.Validate(_networkHostnameOrIpAddress, null);
                        if (!validationResult.IsValid)
                        {
                            if (validationResult.ErrorContent is string content)
                            {
                                errorMessage = content;
                                break;
                            }

                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                            break;
                        }

                        break;
                    }
                case nameof(DirectIpAddress):
                    {
                        var ipValidator = new IpAddressValidator();
                        var validationResult = ipValidator.Validate(_directIpAddress, null);
                        if (!validationResult.IsValid)
                        {
                            if (validationResult.ErrorContent is string content)
                            {
                                errorMessage = content;
                                break;
                            }

                            errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                            break;
                        }

                        break;
                    }
                // Any other property name logs a warning and returns the general error, so a
                // property not listed here shows that error whenever the binding asks for it.
                default:
                    {
                        Logger.Warn("Validation not implemented for property: " + propertyName);
                        errorMessage = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                        break;
                    }
            }

            return errorMessage;
        }

        #endregion

        /// <summary>
        /// Yields the two direct types this dialog handles, IpPortSettings before DHCP.
        /// RecalculateVisibility, RecalculateAllFieldsValid and UpdateSettings each handle exactly
        /// these two.
        /// </summary>
        public static IEnumerable<DirectEthernetType> SelectableDirectEthernetTypes()
        {
            yield return DirectEthernetType.IpPortSettings;
            yield return DirectEthernetType.Dhcp;
        }
    }
}
