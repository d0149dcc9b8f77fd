/*
 * Turns one discovered boiler controller into a connection list entry. The constructor reads the
 * device once and stores the values shown in the list as get-only properties, and it keeps the
 * device itself for the address, port and target matching. GetConnectSettings builds the connect
 * request from the controller type, the chosen connection method and the device's address and
 * port, with no credentials. Resume and suspend do nothing, because the entry does not watch the
 * device after it is created.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Communication.Service;
using Visualization.App.Model.ConnectionEstablishment;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// ConnectionEntryViewModel
    /// </summary>
    internal class DiscoveredDeviceEntryViewModel : AbstractConnectionEntryViewModel, IConnectionsListEntryViewModel
    {
        private readonly DiscoveredBoilerControllerDevice _discoveredDevice;

        public DiscoveredDeviceEntryViewModel(DiscoveredBoilerControllerDevice discoveredDevice, OnSelectionChanged onSelectionChangedCallback)
            : base(onSelectionChangedCallback)
        {
            // A null device fails here, before any of its members are read.
            this._discoveredDevice = discoveredDevice ?? throw new ArgumentNullException(nameof(discoveredDevice));

            this.ControllerType = discoveredDevice.Type;
            // Only a PhoenixMC12 controller gets IpOverNetwork; every other controller type,
            // including any newer one, is treated as LegacyOverEthernet.
            this.ConnectionMethod = this.ControllerType == Common.BoilerControllerType.PhoenixMC12 ? Model.Connections.Dao.ConnectionType.IpOverNetwork : Model.Connections.Dao.ConnectionType.LegacyOverEthernet;
            // Address and port are joined by a colon; a null address interpolates as empty, which
            // leaves just ":" followed by the port.
            this.NetworkConnectionInfo = $"{discoveredDevice.IpAddress}:{discoveredDevice.Port}";
            this.TargetHost = discoveredDevice.TargetHost;
            // A device without BoilerInfo leaves BoilerType null rather than an empty string.
            this.BoilerType = discoveredDevice.BoilerInfo?.ToString();
            this.ManufacturerId = discoveredDevice.ManufacturerId;
            this.CombinedControllerIdsDetailed = GetControllerIdsDetailed(discoveredDevice);
        }

        public string GuiConnectionString
        {
            get
            {
                // Picks a localized label for the connection method and appends the address info
                // after a space. IpOverNetwork and IpDirect share the Ethernet label, and any
                // method not listed shows the bare address info with no label.
                switch (this.ConnectionMethod)
                {
                    case Model.Connections.Dao.ConnectionType.IpOverNetwork:
                        return Model.Common.Localization.ViewLocalizationManager.Instance.TXT_ETHERNET + " " + this.NetworkConnectionInfo;
                    case Model.Connections.Dao.ConnectionType.IpDirect:
                        return Model.Common.Localization.ViewLocalizationManager.Instance.TXT_ETHERNET + " " + this.NetworkConnectionInfo;
                    case Model.Connections.Dao.ConnectionType.LegacyOverEthernet:
                        return Model.Common.Localization.ViewLocalizationManager.Instance.TXT_SERIAL_OVER_ETHERNET + " " + this.NetworkConnectionInfo;
                    case Model.Connections.Dao.ConnectionType.Legacy:
                        return Model.Common.Localization.ViewLocalizationManager.Instance.TXT_SERIAL + " " + this.NetworkConnectionInfo;
                    default:
                        return this.NetworkConnectionInfo;          // not supported yet
                }
            }
        }

        public string NetworkConnectionInfo { get; }
        public string TargetHost { get; }
        public string BoilerType { get; }
        public string ManufacturerId { get; }
        public string CombinedControllerIdsDetailed { get; }

        #region The OnResume and OnSuspend are empty, because we have a static list entry. We could use them to verify that the device is still there to design the style for vanishing devices with the current "in-progress status" example / style


        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// The settings carry no login credentials and do not ignore invalid ones. The port goes
        /// through Convert.ToUInt16, which throws OverflowException for a value outside 0 to 65535.
        /// </summary>
        public override ConnectionSettings GetConnectSettings()
        {
            return new ConnectionSettings()
            {
                BoilerControllerType = this.ControllerType,
                ConnectMode = this.ConnectionMethod,
                DoIgnoreInvalidCredentials = false,
                LoginCredentials = null,
                DeviceIpAddress = this._discoveredDevice.IpAddress,
                NetworkPort = Convert.ToUInt16(this._discoveredDevice.Port)
            };
        }

        /// <summary>
        /// A null device never matches; otherwise the device's own EqualsTarget decides, so the
        /// matching rule lives there and not in this entry.
        /// </summary>
        public bool EqualsTarget(DiscoveredBoilerControllerDevice device)
        {
            if (device == null)
                return false;

            return this._discoveredDevice.EqualsTarget(device);
        }

        /// <summary>
        /// Reads the stored device rather than the cached display properties; a null IpAddress
        /// leaves an empty segment before the colon.
        /// </summary>
        public override string ToString() => this._discoveredDevice.TargetHost + " " + this._discoveredDevice.IpAddress?.ToString() + ":" + this._discoveredDevice.Port.ToString();

        /// <summary>
        /// Builds up to two labelled lines. For example, manufacturer id "12" and device id "A7"
        /// give the manufacturer label, ": 12", a line break, then the device label and ": A7". The
        /// break is added only when the first line exists, and the method returns null rather than
        /// an empty string when both ids are missing.
        /// </summary>
        private static string GetControllerIdsDetailed(DiscoveredBoilerControllerDevice discoveredDevice)
        {
            var combinedControllerDevice = new StringBuilder();
            if (!string.IsNullOrEmpty(discoveredDevice.ManufacturerId))
            {
                combinedControllerDevice.Append(Model.Common.Localization.ViewLocalizationManager.Instance.TXT_GEN_HINTS_BOILER_PNR);
                combinedControllerDevice.Append(": ");
                combinedControllerDevice.Append(discoveredDevice.ManufacturerId);
            }

            if (!string.IsNullOrEmpty(discoveredDevice.DeviceId))
            {
                if (combinedControllerDevice.Length > 0)
                {
                    combinedControllerDevice.AppendLine();
                }

                combinedControllerDevice.Append(Model.Common.Localization.ViewLocalizationManager.Instance.TXT_GEN_HINTS_DEVICE_ID);
                combinedControllerDevice.Append(": ");
                combinedControllerDevice.Append(discoveredDevice.DeviceId);
            }

            return combinedControllerDevice.Length > 0 ? combinedControllerDevice.ToString() : null;
        }
    }
}
