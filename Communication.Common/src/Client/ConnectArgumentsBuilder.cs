/*
 * Collects connection settings step by step and turns them into the matching ConnectArguments
 * subclass. The base class holds the settings shared by all connection kinds, with defaults set in
 * its constructor. Each setter stores one value and returns the builder for chaining. Each sealed
 * subclass adds its own target (serial port, IP endpoint, or host name and port), and its Build
 * passes the current field values to the matching ConnectArguments constructor.
 * ConnectArguments.GetInitializedBuilder works the other way, filling a new builder from an
 * existing instance.
 */
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

using Common;

using System;
using System.Net;

namespace Communication.Common.Client;

public abstract class ConnectArgumentsBuilder
{
    /// <summary>
    /// Stays null unless SetLoginCredentials is called; Build passes this reference on as is.
    /// </summary>
    protected LoginCredentials? Credentials;

    /// <summary>
    /// Fixed at construction and no setter changes them, so controller type and language must be
    /// given to the subclass constructor.
    /// </summary>
    protected readonly BoilerControllerType ControllerType;
    protected readonly Language Language;

    protected bool DoDeleteCache;
    protected ConnectArguments.TimeSyncOption SynchronizeTime;
    protected TimeSpan InitialRefreshInterval;
    protected bool DoIgnoreInvalidCredentials;

    protected ControllerIdsValidationCallback? CheckIfControllerIsAllowedCallback;

    protected ConnectArgumentsBuilder(BoilerControllerType controllerType, Language language)
    {
        ControllerType = controllerType;
        Language = language;

        // The check runs after the fields are assigned, but an Undefined language still aborts
        // construction with ArgumentOutOfRangeException.
        if (language is Language.Undefined)
        {
            throw new ArgumentOutOfRangeException(nameof(language),
                "A language has to be specified. Default is not allowed!");
        }

        // Defaults for settings never set are no cache deletion, time only validated, and a
        // 5-second refresh interval; the invalid-credentials flag stays false and the callback
        // stays null.
        DoDeleteCache = false;
        SynchronizeTime = ConnectArguments.TimeSyncOption.JustValidate;
        InitialRefreshInterval = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Sets the login credentials to use when connecting to the controller.
    /// </summary>
    public ConnectArgumentsBuilder SetLoginCredentials(LoginCredentials? credentials)
    {
        this.Credentials = credentials;
        return this;
    }

    public ConnectArgumentsBuilder SetDoDeleteCache(bool doDeleteCache)
    {
        this.DoDeleteCache = doDeleteCache;
        return this;
    }

    public ConnectArgumentsBuilder SetSynchronizeTime(ConnectArguments.TimeSyncOption synchronizeTime)
    {
        this.SynchronizeTime = synchronizeTime;
        return this;
    }

    public ConnectArgumentsBuilder SetInitialDataServiceInterval(TimeSpan interval)
    {
        this.InitialRefreshInterval = interval;
        return this;
    }

    public ConnectArgumentsBuilder SetDoIgnoreInvalidCredentials(bool doIgnoreInvalidCredentials)
    {
        this.DoIgnoreInvalidCredentials = doIgnoreInvalidCredentials;
        return this;
    }

    public ConnectArgumentsBuilder SetCheckIfControllerIsAllowedCallback(ControllerIdsValidationCallback? controllerValidationCallback)
    {
        this.CheckIfControllerIsAllowedCallback = controllerValidationCallback;
        return this;
    }

    /// <summary>
    /// Build a connection to connect with.
    /// </summary>
    public abstract ConnectArguments Build();
}

public sealed class SerialConnectArgumentsBuilder : ConnectArgumentsBuilder
{
    private readonly string _port;

    public SerialConnectArgumentsBuilder(BoilerControllerType controllerType, Language language, string port) : base(controllerType, language)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
    }

    /// <summary>
    /// Can be called repeatedly, and each call creates a new arguments object from the fields at
    /// that moment.
    /// </summary>
    public override ConnectArguments Build()
    {
        return new SerialConnectArguments(_port, Credentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval, CheckIfControllerIsAllowedCallback);
    }
}

public sealed class IpEndPointConnectArgumentsBuilder : ConnectArgumentsBuilder
{
    private readonly IPEndPoint _endPoint;

    public IpEndPointConnectArgumentsBuilder(BoilerControllerType controllerType, Language language, IPEndPoint endpoint) : base(controllerType, language)
    {
        // Build hands this same endpoint object to every instance it creates.
        _endPoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
    }

    public override ConnectArguments Build()
    {
        return new IpEndPointConnectArguments(_endPoint, Credentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval, CheckIfControllerIsAllowedCallback);
    }
}

public sealed class HostnameEndPointConnectArgumentsBuilder : ConnectArgumentsBuilder
{
    private readonly string _hostname;
    private readonly ushort _port;

    public HostnameEndPointConnectArgumentsBuilder(BoilerControllerType controllerType, Language language, string hostname, ushort port) : base(controllerType, language)
    {
        _hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
        // Any ushort value is accepted, with no further range check.
        _port = port;
    }

    /// <inheritdoc />
    public override ConnectArguments Build()
    {
        return new HostnameEndPointConnectArguments(_hostname, _port, Credentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval, CheckIfControllerIsAllowedCallback);
    }
}
