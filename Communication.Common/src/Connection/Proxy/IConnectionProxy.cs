/*
 * An internal contract for an object that has a connection id and a status and runs value reads
 * and internal tasks asynchronously; IApiClient.SetProxy hands one to a client.
 */
using System;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;

namespace Communication.Common.Connection.Proxy
{
    internal interface IConnectionProxy
    {
        String ConnectionId { get; }

        ConnectionStatus ConnectionStatus { get; }

        Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request);

        internal Task<InternalTaskResponse> ExecuteInternalTaskAsync(InternalTaskRequest request);
    }
}
