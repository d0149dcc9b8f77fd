using System;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Values;
using log4net;
using Logging;

namespace Communication.Common.Connection.Proxy
{
    /// <summary>
    /// Class proxying the connection implementation.
    /// </summary>
    internal sealed class ConnectionProxy : IConnectionProxy, IDisposable
    {
        /// <summary>
        /// The lock guards only swapping the reference. Calls into the implementation run outside
        /// it.
        /// </summary>
        private readonly object _proxyImplLock = new object();
        private IConnectionProxy? _proxyImpl;
        private readonly ILog _logger = Logger.Default();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionProxy"/> class.
        /// </summary>
        public ConnectionProxy()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionProxy"/> class.
        /// </summary>
        /// <param name="proxyImpl">The connection proxy implementation</param>
        public ConnectionProxy(IConnectionProxy proxyImpl)
        {
            _proxyImpl = proxyImpl ?? throw new ArgumentNullException(nameof(proxyImpl));
        }

        /// <summary>
        /// Sets the <paramref name="proxyImpl"/>.
        /// </summary>
        /// <param name="proxyImpl">The specified proxy.</param>
        public void SetProxyImplementation(IConnectionProxy proxyImpl)
        {
            lock (_proxyImplLock)
            {
                // Null is accepted here and puts the proxy back into the unset state, as Dispose
                // does.
                _proxyImpl = proxyImpl;
            }
        }

        /// <summary>
        /// Gets the connection id.
        /// </summary>
        public string ConnectionId
        {
            get
            {
                lock (_proxyImplLock)
                {
                    // Unlike the request methods there is no fallback here. With no implementation
                    // set, this throws NullReferenceException.
                    return _proxyImpl!.ConnectionId;
                }
            }
        }

        /// <summary>
        /// Gets the connection status
        /// </summary>
        public Common.Client.ConnectionStatus ConnectionStatus
        {
            get
            {
                lock (_proxyImplLock)
                {
                    return _proxyImpl!.ConnectionStatus;
                }
            }
        }

        /// <summary>
        /// Gets the values asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        public Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request)
        {
            IConnectionProxy? proxyImpl;
            lock (_proxyImplLock)
            {
                // A local copy is taken under the lock so a concurrent SetProxyImplementation or
                // Dispose cannot change it between the null check and the call.
                proxyImpl = _proxyImpl;
            }
            
            if (proxyImpl is null)
            {
                _logger.Warn("Connection proxy not set!");
                // With no implementation, requests do not throw. They complete with UnknownError.
                return Task.FromResult(new GetValuesResponse(Api.Requests.ResponseState.StatusCode.UnknownError));
            }
            return proxyImpl.GetValuesAsync(request);
        }
        
        /// <summary>
        /// Executes an internal task on the control bench.
        /// </summary>
        /// <param name="request">The internal task request</param>
        /// <returns>Internal task response</returns>
        Task<InternalTaskResponse> IConnectionProxy.ExecuteInternalTaskAsync(InternalTaskRequest request)
        {
            IConnectionProxy? proxyImpl;
            lock (_proxyImplLock)
            {
                proxyImpl = _proxyImpl;
            }
            
            if (proxyImpl is null)
            {
                _logger.Warn("Connection proxy not set!");
                return Task.FromResult(new InternalTaskResponse(request.TaskId, Api.Requests.ResponseState.StatusCode.UnknownError));
            }
            return proxyImpl.ExecuteInternalTaskAsync(request);
        }

        /// <summary>
        /// Releases the proxy implementation.
        /// </summary>
        public void Dispose()
        {
            lock (_proxyImplLock)
            {
                // This only drops the reference and does not dispose the implementation.
                // Afterwards, requests answer with UnknownError.
                _proxyImpl = null;
            }
        }
    }
}
