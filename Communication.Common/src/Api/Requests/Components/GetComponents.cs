/*
 * A request and response pair for reading a controller's components. The request hands itself to
 * the API client's GetComponentsRequest overload. The response holds plain and hardware
 * components, and GetComponents yields them in that order.
 */
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Components
{
    public sealed class GetComponentsRequest : AbstractRequest
    {
        public GetComponentsRequest(CancellationToken cancellationToken = default) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        /// <summary>
        /// Builds a response that carries only the status code, with both component lists empty.
        /// </summary>
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new GetComponentsResponse(statusCode);
        }
    }

    public class GetComponentsResponse : AbstractResponse
    {
        public IReadOnlyCollection<Component> Components { get; }

        public IReadOnlyCollection<Component> HardwareComponents { get; }

        /// <summary>
        /// Null arguments become empty arrays, so neither property is ever null.
        /// </summary>
        public GetComponentsResponse(IReadOnlyCollection<Component> components,
            IReadOnlyCollection<Component> hardwareComponents = null)
        {
            Components = components ?? Array.Empty<Component>();
            HardwareComponents = hardwareComponents ?? Array.Empty<Component>();
        }

        public GetComponentsResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            Components = Array.Empty<Component>();
            HardwareComponents = Array.Empty<Component>();
        }

        /// <summary>
        /// Yields Components first, then HardwareComponents. With two plain components and one
        /// hardware component, it yields the two plain ones and then the hardware one.
        /// </summary>
        public IEnumerable<Component> GetComponents()
        {
            if (Components != null)
            {
                foreach (var component in Components)
                {
                    yield return component;
                }
            }

            if (HardwareComponents != null)
            {
                foreach (var component in HardwareComponents)
                {
                    yield return component;
                }
            }
        }
    }
}
