using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

using Common;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Communication.Common.Caching;

namespace Communication.Common.Client;

/// <summary>
///     Contains all the arguments required to successfully connect to a boiler control.
/// </summary>
public abstract class ConnectArguments : ICloneable
{
    /// <summary>
    /// Values are stored as given and none is checked here. Derived constructors reject a null
    /// port, endpoint or host name, and the builders reject an undefined language.
    /// </summary>
    protected ConnectArguments(LoginCredentials? loginCredentials, bool doIgnoreInvalidCredentials, BoilerControllerType controllerType, bool doDeleteCache, Language language, TimeSyncOption synchronizeTime, TimeSpan refreshInterval, ControllerIdsValidationCallback? isControllerIdLicensedCallback)
    {
        LoginCredentials = loginCredentials;
        DoIgnoreInvalidCredentials = doIgnoreInvalidCredentials;
        ControllerType = controllerType;
        DoDeleteCache = doDeleteCache;
        Language = language;
        SynchronizeTime = synchronizeTime;
        InitialRefreshInterval = refreshInterval;
        IsControllerIdLicensedCallbackAsync = isControllerIdLicensedCallback;
    }

    public LoginCredentials? LoginCredentials { get; }

    public bool DoDeleteCache { get; }

    /// <summary>
    ///     Should we set the boiler controls time to our system time?
    /// </summary>
    public TimeSyncOption SynchronizeTime { get; set; }

    /// <summary>
    ///     The language that is configured for the GUI on this client.
    /// </summary>
    public Language Language { get; }

    public TimeSpan InitialRefreshInterval { get; }

    public BoilerControllerType ControllerType { get; }

    /// <summary>
    ///     Ignore an invalid user for the authentication process?
    /// </summary>
    public bool DoIgnoreInvalidCredentials { get; }

    /// <summary>
    ///     A callback that is being called **after** the authentication process with the ids of
    ///     the specified controller.
    /// </summary>
    public ControllerIdsValidationCallback? IsControllerIdLicensedCallbackAsync { get; }

    /// <summary>
    /// Starts as a new empty list for every instance, clones included, because Clone goes through
    /// the constructor. Only this assembly can replace it.
    /// </summary>
    public IReadOnlyList<CacheKey> BlockedCacheKeys { get; internal set; } = new List<CacheKey>();

    /// <summary>
    /// Null until this assembly sets it. Clone and GetInitializedBuilder do not carry it over.
    /// </summary>
    internal string? ConnectionId { get; set; }

    /// <summary>
    ///     Options for the built-in time synchronization process.
    /// </summary>
    public enum TimeSyncOption
    {
        /// <summary>
        /// Zero, so a default or unset value can be told apart from a real choice. The following
        /// members take 1, 2 and 3. The builders start at JustValidate, not this value.
        /// </summary>
        InvalidDefault = 0b00,

        /// <summary>
        ///     Just validate the current time on the controller against a set maximum deviation.
        ///     The controllers time will not be changed
        /// </summary>
        JustValidate,

        /// <summary>
        ///     Synchronize (add/subtract) the deviation between current system time and controller
        ///     time to the controller.
        /// </summary>
        SyncTimeOfController,

        /// <summary>
        ///     Skip entirely.
        /// </summary>
        NoSync,

        // Names the app and the REST client use for the options above
        UploadOnly = JustValidate,
        Download = SyncTimeOfController,
        SyncIfSignificantlyDifferent = SyncTimeOfController,
        SetSystemTime = SyncTimeOfController,
        DoNothing = NoSync
    }

    /// <summary>
    ///     Get the specified custom arguments as a human-readable/loggable string.
    /// </summary>
    /// <param name="longString">
    ///     Long or short version?
    /// </param>
    public abstract string ToConnectionString(bool longString = true);

    /// <summary>
    ///     Returns a <see cref="ConnectArgumentsBuilder" /> instance that is initialized based
    ///     on this instance.
    ///     This was introduced to have the same events/behaviour when the same controller
    ///     connection is aborted and recreated from the point of a client (the client only receives
    ///     an event that the connection has been aborted but cannot do anything with the builder instance).
    ///     To sum it up, two builders should create the same instance.
    /// </summary>
    public abstract ConnectArgumentsBuilder GetInitializedBuilder();

    /// <summary>
    /// Credentials are copied, while the callback delegate is shared. BlockedCacheKeys and
    /// ConnectionId start fresh in the copy.
    /// </summary>
    public abstract object Clone();

    /*
     * Methods
     */

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(ControllerType));
        sb.Append('=');
        sb.Append(ControllerType);
        sb.Append(", ");
        sb.Append("ConnectionParameters=");
        // Uses the long form of the connection string.
        sb.Append(ToConnectionString());
        sb.Append(", ");
        sb.Append(nameof(DoDeleteCache));
        sb.Append('=');
        sb.Append(DoDeleteCache);
        sb.Append(", ");
        sb.Append(nameof(LoginCredentials));
        sb.Append('=');
        // Only the credential type is written, so the credential values stay out of the log
        // string. Null credentials leave the value empty.
        sb.Append(LoginCredentials?.Type);
        sb.Append(", ");
        sb.Append(nameof(DoIgnoreInvalidCredentials));
        sb.Append('=');
        sb.Append(DoIgnoreInvalidCredentials);
        sb.Append(", ");

        return sb.ToString();
    }

    /// <summary>
    /// Copies the settings that are common to every connection kind. ControllerType, Language and
    /// the address reach the builder through its constructor instead, where they are read-only.
    /// </summary>
    protected void InitBuilder(ConnectArgumentsBuilder builder)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        builder.SetLoginCredentials(LoginCredentials);
        builder.SetDoDeleteCache(DoDeleteCache);
        builder.SetSynchronizeTime(SynchronizeTime);
        builder.SetInitialDataServiceInterval(InitialRefreshInterval);
        builder.SetDoIgnoreInvalidCredentials(DoIgnoreInvalidCredentials);
        builder.SetCheckIfControllerIsAllowedCallback(IsControllerIdLicensedCallbackAsync);
    }
}

/// <summary>
///     Connect via serial port to a boiler control.
/// </summary>
public class SerialConnectArguments : ConnectArguments
{
    public SerialConnectArguments(
        string portName,
        LoginCredentials? loginCredentials,
        bool doIgnoreInvalidCredentials,
        BoilerControllerType controllerType,
        bool doDeleteCache,
        Language language,
        TimeSyncOption synchronizeTime,
        TimeSpan refreshInterval,
        ControllerIdsValidationCallback? isControllerIdLicensedCallback)
        : base(
            loginCredentials,
            doIgnoreInvalidCredentials,
            controllerType,
            doDeleteCache,
            language,
            synchronizeTime,
            refreshInterval,
            isControllerIdLicensedCallback)
    {
        PortName = portName ?? throw new ArgumentNullException(nameof(portName));
    }

    /// <summary>
    ///     The port name to access (COM port, serial port or the like).
    /// </summary>
    public string PortName { get; }

    /// <inheritdoc cref="ConnectArguments.ToConnectionString" />
    public override string ToConnectionString(bool longString = true)
    {
        // A serial port has no short form, so longString makes no difference.
        return PortName;
    }

    /// <inheritdoc />
    public override ConnectArgumentsBuilder GetInitializedBuilder()
    {
        var builder = new SerialConnectArgumentsBuilder(ControllerType, Language, PortName);
        InitBuilder(builder);

        return builder;
    }

    public override object Clone()
    {
        // If Clone returns something other than LoginCredentials, the "as" cast yields null and
        // the copy has no credentials.
        LoginCredentials? clonedLoginCredentials = LoginCredentials?.Clone() as LoginCredentials;
        return new SerialConnectArguments(PortName, clonedLoginCredentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval, IsControllerIdLicensedCallbackAsync);
    }
}

/// <summary>
///     Connect directly via TCP to a boiler control (e.g. if the client is connected via
///     MIOB module on the same subnet).
/// </summary>
public class IpEndPointConnectArguments : ConnectArguments
{
    public IpEndPointConnectArguments(
        IPEndPoint ipEndPoint,
        LoginCredentials? loginCredentials,
        bool doIgnoreInvalidCredentials,
        BoilerControllerType controllerType,
        bool doDeleteCache,
        Language language,
        TimeSyncOption synchronizeTime,
        TimeSpan refreshInterval,
        ControllerIdsValidationCallback? isControllerIdLicensedCallback)
        : base(
            loginCredentials,
            doIgnoreInvalidCredentials,
            controllerType,
            doDeleteCache,
            language,
            synchronizeTime,
            refreshInterval,
            isControllerIdLicensedCallback)
    {
        IpEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));
    }

    /// <summary>
    ///     The IP address of TCP communication module, one of MIOB or SerialTCP module.
    /// </summary>
    public IPEndPoint IpEndPoint { get; }

    /// <inheritdoc cref="ConnectArguments.ToConnectionString" />
    public override string ToConnectionString(bool longString = true)
    {
        return longString ? IpEndPoint.ToString() : IpEndPoint.Address.ToString();
    }

    /// <inheritdoc />
    public override ConnectArgumentsBuilder GetInitializedBuilder()
    {
        // A new IPEndPoint is created because Address and Port are settable, so changes made
        // through the builder do not reach this instance. The IPAddress object is still shared.
        var initialEndPoint = new IPEndPoint(IpEndPoint.Address, IpEndPoint.Port);
        var builder = new IpEndPointConnectArgumentsBuilder(ControllerType, Language, initialEndPoint);
        InitBuilder(builder);

        return builder;
    }

    public override object Clone()
    {
        // A new endpoint, for the same reason as in GetInitializedBuilder.
        var clonedEndpoint = new IPEndPoint(IpEndPoint.Address, IpEndPoint.Port);
        LoginCredentials? clonedLoginCredentials = LoginCredentials?.Clone() as LoginCredentials;

        return new IpEndPointConnectArguments(clonedEndpoint, clonedLoginCredentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval, IsControllerIdLicensedCallbackAsync);
    }
}

/// <summary>
///     Connect to the controller via a Host/DNS name and Port instead of directly giving
///     the arguments as an IP Endpoint object (just different way of writing the same default
///     constructors).
/// </summary>
public class HostnameEndPointConnectArguments : ConnectArguments
{
    public HostnameEndPointConnectArguments(
        string hostname,
        ushort port,
        LoginCredentials? loginCredentials,
        bool doIgnoreInvalidCredentials,
        BoilerControllerType controllerType,
        bool doDeleteCache,
        Language language,
        TimeSyncOption synchronizeTime,
        TimeSpan refreshInterval,
        ControllerIdsValidationCallback? isControllerIdLicensedCallback)
        : base(
            loginCredentials,
            doIgnoreInvalidCredentials,
            controllerType,
            doDeleteCache,
            language,
            synchronizeTime,
            refreshInterval,
            isControllerIdLicensedCallback)
    {
        Hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
        // Any ushort is accepted, including 0.
        Port = port;
    }


    /// <summary>
    ///     The IP hostname of TCP communication module, one of MIOB or SerialTCP module.
    /// </summary>
    public string Hostname { get; }

    /// <inheritdoc cref="ConnectArguments.ToConnectionString" />
    public override string ToConnectionString(bool longString = true)
    {
        // Host "boiler.local" with port 8080 gives "boiler.local:8080" in long form and
        // "boiler.local" in short form.
        return longString ? $"{Hostname}:{Port}" : Hostname;
    }

    /// <summary>
    ///     The IP port of TCP communication module, one of MIOB or SerialTCP module.
    /// </summary>
    public ushort Port { get; }

    /// <inheritdoc />
    public override ConnectArgumentsBuilder GetInitializedBuilder()
    {
        var builder = new HostnameEndPointConnectArgumentsBuilder(ControllerType, Language, Hostname, Port);
        InitBuilder(builder);

        return builder;
    }

    public override object Clone()
    {
        LoginCredentials? clonedLoginCredentials = LoginCredentials?.Clone() as LoginCredentials;

        return new HostnameEndPointConnectArguments(Hostname, Port, clonedLoginCredentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval, IsControllerIdLicensedCallbackAsync);
    }
}
