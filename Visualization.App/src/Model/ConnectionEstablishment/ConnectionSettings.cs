using System;
using System.Globalization;
using System.Net;
using System.Text;
using Common;
using Communication.Common.Api.Requests.Login;
using static Communication.Common.Client.ConnectArguments;
using Communication.DirectEthernet;
using Logging;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.Utils;

namespace Visualization.App.Model.ConnectionEstablishment;

/// <summary>
/// Settings for a manual connection.
/// </summary>
internal class ConnectionSettings : IDisposable, ICloneable
{
    /// <summary>
    /// The entry that has been given in the <see cref="ConnectionEstablishmentModel.RequestConnectionAsync"/> method.
    /// May be null, in case of none was given and the user configures a new connection manually.
    /// </summary>
    public ConnectionEntry? OriginalEntry { get; }

    /// <summary>
    /// Defines which connection interface to use.
    /// </summary>
    public ConnectionType ConnectMode { get; set; }

    public DirectEthernetSettings DirectEthernetSettings { get; private set; } = new();

    /// <summary>
    /// Defines which boiler controller type has been selected.
    /// </summary>
    public BoilerControllerType BoilerControllerType { get; set; }

    /// <summary>
    /// The serial port that is to be used.
    /// </summary>
    public string? SelectedSerialPort { get; set; }

    /// <summary>
    /// The IP address of the controller.
    /// </summary>
    public IPAddress? DeviceIpAddress { get; set; }

    /// <summary>
    /// The authentication hostname, which usually equals the name given in the license file.
    /// </summary>
    public string? Hostname { get; set; }

    /// <summary>
    /// The port the controller is listening at.
    /// </summary>
    public ushort NetworkPort { get; set; }

    /// <summary>
    /// Specifies, whether the login credentials will be stored.
    /// </summary>
    public bool DoSaveCredentials { get; set; }

    /// <summary>
    /// Specifies, whether invalid credentials are to be ignored.
    /// </summary>
    public bool DoIgnoreInvalidCredentials { get; set; }

    /// <summary>
    /// Specifies, whether another device is to be connected, after this connection has been established.
    /// </summary>
    public bool DoAddFurtherConnection { get; set; }

    /// <summary>
    /// Specifies, whether the connection establishment is to be continued on errors.
    /// </summary>
    public bool DoContinueOnError { get; set; }

    /// <summary>
    /// Specifies, how the device connection shall handle synchronization with the internal time.
    /// </summary>
    public TimeSyncOption TimeSyncOption { get; set; } = TimeSyncOption.SyncIfSignificantlyDifferent;

    /// <summary>
    /// The login credentials.
    /// </summary>
    /// <remarks>
    /// May differ from what is stored in the <see cref="OriginalEntry"/>.
    /// E.g. when a user enters a new username/password combination.
    /// </remarks>
    public LoginCredentials? LoginCredentials { get; set; }

    /// <summary>
    /// Creates a new, blank instance of <see cref="ConnectionSettings"/>.
    /// </summary>
    public ConnectionSettings()
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="ConnectionSettings"/>, which is preconfigured with settings taken from the provided <paramref name="entry"/>.
    /// </summary>
    /// <param name="entry">Specifies the entry to load settings from. This is optional and can be null.</param>
    /// <param name="convertedCredentials">Specifies the credentials the presented dialog is starting with.</param>
    public ConnectionSettings(ConnectionEntry? entry, LoginCredentials? convertedCredentials)
    {
        // Credentials are set before the null check, so they are kept even when no entry is given.
        LoginCredentials = convertedCredentials;

        // Without an entry every other setting keeps its default, as in the blank constructor.
        if (entry == null) return;

        OriginalEntry = entry;

        ConnectMode = entry.ConnectionSettings.ConnectionType;
        BoilerControllerType = entry.BoilerControllerType;
        SelectedSerialPort = entry.ConnectionSettings.SerialPort;
        if (entry.ConnectionSettings.Address != null)
        {
            // The address is rebuilt from its bytes so that these settings do not share the
            // entry's IPAddress instance.
            DeviceIpAddress = new IPAddress(entry.ConnectionSettings.Address.GetAddressBytes());
        }
        Hostname = entry.ConnectionSettings.Hostname;
        NetworkPort = entry.ConnectionSettings.Port;

        // Credentials are assumed to have been stored only if the caller could convert some from
        // the entry, so a null here switches saving off.
        DoSaveCredentials = convertedCredentials != null;

        DirectEthernetSettings = new DirectEthernetSettings
                                 {
                                     DirectEthernetInterface = entry.ConnectionSettings.DirectEthernetInterface,
                                     DirectEthernetNetmask = entry.ConnectionSettings.DirectEthernetNetmask,
                                     DirectEthernetType = entry.ConnectionSettings.DirectEthernetType
                                 };
    }

    /// <inheritdoc cref="Object.ToString()" />
    public override string ToString()
    {
        StringBuilder sb = new ();

        // An entry with Id 0 counts as new as well as a missing entry, so its Id is never printed.
        bool isNewEntry = OriginalEntry == null || OriginalEntry.Id == 0;

        sb.Append("IsNewEntry=").Append(isNewEntry);
        if (isNewEntry)
        {
            sb.AppendLine();
        }
        else
        {
            sb.Append(" (").Append(OriginalEntry!.Id).AppendLine(")");
        }

        sb.Append(nameof(ConnectMode)).Append('=').AppendLine(ConnectMode.ToString());
        sb.Append(nameof(DirectEthernetSettings)).Append('=').AppendLine(DirectEthernetSettings?.ToString());
        sb.Append(nameof(BoilerControllerType)).Append('=').AppendLine(BoilerControllerType.ToString());
        sb.Append(nameof(SelectedSerialPort)).Append('=').AppendLine(SelectedSerialPort);
        sb.Append(nameof(DeviceIpAddress)).Append('=').AppendLine(DeviceIpAddress?.ToString());
        sb.Append(nameof(Hostname)).Append('=').AppendLine(Hostname);
        sb.Append(nameof(NetworkPort)).Append('=').AppendLine(NetworkPort.ToString(CultureInfo.InvariantCulture));
        sb.Append(nameof(DoSaveCredentials)).Append('=').AppendLine(DoSaveCredentials.ToString());
        sb.Append(nameof(DoIgnoreInvalidCredentials)).Append('=').AppendLine(DoIgnoreInvalidCredentials.ToString());
        sb.Append(nameof(DoAddFurtherConnection)).Append('=').AppendLine(DoAddFurtherConnection.ToString());
        // Only the credential type name is written, so the output never holds a user name,
        // password, user code or licence content.
        sb.Append(nameof(LoginCredentials)).Append('=').AppendLine(LoginCredentials?.GetType().Name);
        sb.Append(nameof(DoContinueOnError)).Append('=').AppendLine(DoContinueOnError.ToString());

        return sb.ToString();
    }

    /// <inheritdoc cref="IDisposable.Dispose()" />
    public void Dispose()
    {
        // Disposal only logs failures, so disposing settings never throws to the caller.
        try
        {
            if (LoginCredentials is IDisposable disposable)
            {
                disposable.Dispose();
            }

            // Clearing the reference makes a second Dispose a no-op for the credentials.
            LoginCredentials = null;
        }
        catch (Exception e)
        {
            Logger.Default().Warn("Exception during disposal.", e);
        }
    }

    /// <inheritdoc cref="ICloneable.Clone()" />
    public object Clone()
    {
        // Each known credential type is rebuilt so the clone owns its own instance and disposing
        // one copy leaves the other intact. An unknown type clones to null, which drops the
        // credentials.
        LoginCredentials? loginCredentialsNew = LoginCredentials switch
        {
            UserCodeCredentials userCodeCredentials => new UserCodeCredentials(userCodeCredentials.UserCode),
            UserAndPasswordCredentials userAndPasswordCredentials => new UserAndPasswordCredentials(userAndPasswordCredentials.User, userAndPasswordCredentials.Password.Copy()),
            ProgramLicenseFileCredentials => new ProgramLicenseFileCredentials(),
            LicenseFileCredentials licenseFileCredentials => new LicenseFileCredentials(licenseFileCredentials.LicenseFileContent.Copy(), licenseFileCredentials.LicenseFilePath),
            _ => null,
        };

        // The constructor loads values from OriginalEntry, and the initializer then overwrites
        // them with this instance's current values. The constructor also sets DoSaveCredentials,
        // which the initializer overwrites.
        ConnectionSettings settingsNew = new(OriginalEntry, loginCredentialsNew)
        {
            ConnectMode = ConnectMode,
            BoilerControllerType = BoilerControllerType,
            SelectedSerialPort = SelectedSerialPort,
            Hostname = Hostname,
            NetworkPort = NetworkPort,
            DoSaveCredentials = DoSaveCredentials,
            DoIgnoreInvalidCredentials = DoIgnoreInvalidCredentials,
            DoAddFurtherConnection = DoAddFurtherConnection,
            DirectEthernetSettings = (DirectEthernetSettings) DirectEthernetSettings.Clone(),
            DoContinueOnError = DoContinueOnError,
            TimeSyncOption = TimeSyncOption
        };

        // DeviceIpAddress is copied separately because the constructor may have loaded the entry's
        // address, which must be replaced with this instance's value. When it is null here, the
        // clone keeps the entry's address.
        if (DeviceIpAddress != null)
        {
            settingsNew.DeviceIpAddress = new IPAddress(DeviceIpAddress.GetAddressBytes());
        }

        return settingsNew;
    }
}

internal class DirectEthernetSettings : ICloneable
{
    public DirectEthernetInterface? DirectEthernetInterface { get; set; }

    public DirectEthernetNetmask DirectEthernetNetmask { get; set; }

    public DirectEthernetType DirectEthernetType { get; set; }

    /// <summary>
    /// The interface is logged by name plus a hash of its physical address rather than the address
    /// itself.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new ();

        sb.Append("{ Type=").Append(DirectEthernetType.ToString());
        sb.Append(", Netmask=").Append(DirectEthernetNetmask.ToString());

        sb.Append(", Interface=");
        DirectEthernetInterface? directEthernetInterface = DirectEthernetInterface;
        if (directEthernetInterface != null)
        {
            sb.Append(directEthernetInterface.Name);
            sb.Append(" (");
            sb.Append(directEthernetInterface.PhysicalAddress?.GetHashCode() ?? 0);
            sb.Append(")");
        }

        sb.Append(" }");

        return sb.ToString();
    }

    /// <summary>
    /// The interface reference is shared between the copies, not duplicated.
    /// </summary>
    public object Clone()
    {
        return new DirectEthernetSettings
               {
                   DirectEthernetType = DirectEthernetType,
                   DirectEthernetNetmask = DirectEthernetNetmask,
                   DirectEthernetInterface = DirectEthernetInterface
               };
    }
}
