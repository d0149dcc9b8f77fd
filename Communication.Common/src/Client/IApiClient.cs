using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Caching;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Service;

namespace Communication.Common.Client
{
    public interface IApiClient : IBoilerApi
    {
        event EventHandler<NewErrorLogEventArgs> OnNewErrorLog;

        event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

        event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        /// <summary>
        /// Progress is reported through the optional handler; cancellation can end with the
        /// Cancelled result code.
        /// </summary>
        Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments,
            CancellationToken cancellationToken,
            EventHandler<ConnectProgressEventArgs> progressEventHandler = null);

        void SetInitialConnectProcedureFinished();

        Task CloseAsync();

        /// <summary>
        /// Creates a <see cref="IValueDataService"/> which holds a cache of all loaded value descriptors and polls for any desired value.
        /// </summary>
        /// <param name="initialInterval">The initial interval after which the first polling query is performed.</param>
        /// <param name="connectionId">Your own id, used for logging purposes only.</param>
        IValueDataService CreateDataService(TimeSpan initialInterval, String connectionId);

        Data.Version BoilerSoftwareVersion { get; }

        BoilerInformation BoilerInformation { get; }

        User CurrentUser { get; }

        /// <summary>
        /// Gets the permission level of the currently connected user.
        /// </summary>
        Permission CurrentPermission { get; }

        IValueDescriptor BoilerPlantStatusValue { get; }

        IValueDescriptor BoilerStatusValue { get; }

        /// <summary>
        /// Holds either the descriptor carrying the plant name or a plain string name.
        /// </summary>
        Variant<IValueDescriptor, String> BoilerPlantName { get; }

        BoilerControllerType ConnectedControllerType { get; }

        ConnectionStatus ConnectionStatus { get; }

        Boolean IsForcingEnabled { get; }

        BoilerTypeInfo BoilerType { get; }

        TimeSpan TimeDifference { get; }

        CacheKey CacheKey { get; }

        /// <summary>
        /// Internal, so the proxy can only be injected from within this assembly.
        /// </summary>
        internal void SetProxy(IConnectionProxy connectionProxy);

        /// <summary>
        /// When filterPermission is null, the check appears to use the current user's permission.
        /// </summary>
        bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null);
    }
}
