using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v1_0_0.Generated.Client;
using Communication.REST.RestApi.v1_0_0.Generated.Model;

namespace Communication.REST.RestApi.v1_0_0.Generated.Api
{
    // The calls the client makes, with the argument names it passes: correlationId is sent as the
    // X-Request-ID header, username/clientName as the clientAuthentifier/name query parameters.

    /// <summary>
    /// Versions, device id and clock of the controller.
    /// </summary>
    internal interface ISystemApi : IApiAccessor
    {
        Task<ModelVersion> GetVersionsAsync(Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);

        Task<DeviceId> GetDeviceIdAsync(Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);

        Task<DateTimeDto> GetDateTimeAsync(Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);

        Task<SuccessRsp> PutDateTimeAsync(DateTimeDto dateTimeDto, Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Pairing and session login/logout of this client.
    /// </summary>
    internal interface IClientsApi : IApiAccessor
    {
        Task<StartPairingResponse> PostStartPairingAsync(string username, string clientName, Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);

        Task<LoginResponse> PostLoginAsync(Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);

        Task<SuccessRsp> PostLogoutAsync(Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Blocking ModelApi calls (none used).
    /// </summary>
    internal interface IModelApiApiSync
    {
    }

    /// <summary>
    /// ModelApi envelopes sent through POST /message.
    /// </summary>
    internal interface IModelApiApiAsync
    {
        Task<ModelApiMessage> PostMessageAsync(ModelApiMessage modelApiMessage, Guid? correlationId = default, int operationIndex = 0, CancellationToken cancellationToken = default);
    }

    internal interface IModelApiApi : IModelApiApiSync, IModelApiApiAsync, IApiAccessor
    {
    }

    /// <summary>
    /// The update API of the controller (not used by the client).
    /// </summary>
    internal interface IUpdateApi : IApiAccessor
    {
    }
}
