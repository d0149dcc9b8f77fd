/*
 * Reads and writes data points by string ID. GetValuesRequest names one or more IDs and
 * GetValuesResponse returns the IValue items with a creation timestamp. SetValueRequest sends one
 * IValue, and SetValueResponse reports the resulting value and whether it changed. Each request
 * checks its IDs in the constructor, so an invalid request throws before it is ever processed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Communicator.Response;
using Communication.Common.Values;

namespace Communication.Common.Api.Requests.Values
{
    public sealed class GetValuesRequest : AbstractRequest
    {
        public IReadOnlyList<string> ValueIds { get; }

        /// <summary>
        /// Rejects null, empty or whitespace IDs, then wraps the single ID in a one-element array
        /// so both constructors expose the same list shape.
        /// </summary>
        public GetValuesRequest(string valueId, CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(valueId))
            {
                throw new ArgumentException("You need to specify a value ID", nameof(valueId));
            }
            ValueIds = new[]
            {
                valueId
            };
        }

        /// <summary>
        /// Only rejects a null or empty list; the individual IDs are not checked. The list is kept
        /// by reference, so later changes made by the caller show through ValueIds.
        /// </summary>
        public GetValuesRequest(IReadOnlyList<string> valueIds, CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
            if ((valueIds == null) || (valueIds.Count == 0))
            {
                throw new ArgumentException("You need to specify at least one value ID", nameof(valueIds));
            }
            ValueIds = valueIds;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new GetValuesResponse(statusCode);
        }
    }

    public sealed class GetValuesResponse : AbstractResponse
    {
        public IReadOnlyList<IValue> Values { get; }

        /// <summary>
        /// When the answer was received.
        /// </summary>
        public DateTime TimeStamp { get; } = DateTime.Now;

        /// <summary>
        /// TimeStamp is taken from the local clock when the object is constructed, on both
        /// constructor paths. This constructor uses the base default status and does not check
        /// values for null.
        /// </summary>
        public GetValuesResponse(IReadOnlyList<IValue> values)
        {
            Values = values;
        }

        /// <summary>
        /// The failure path gives an empty list instead of null.
        /// </summary>
        public GetValuesResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            Values = new List<IValue>(0);
        }
    }

    public class SetValueRequest : AbstractRequest
    {
        public IValue NewValue { get; }


        /// <summary>
        /// Both the value and its ID are required; an ID of only whitespace counts as empty.
        /// </summary>
        public SetValueRequest(IValue value, CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.Id))
            {
                throw new ArgumentException("Value was null or value ID was empty!", nameof(value));
            }

            NewValue = value;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new SetValueResponse(statusCode);
        }
    }

    public class SetValueResponse : AbstractResponse
    {
        public IValue Value { get; }

        public bool Changed { get; }

        /// <summary>
        /// Uses the base default status, and Value is stored without a null check.
        /// </summary>
        public SetValueResponse(IValue value, bool changed)
        {
            Value = value;
            Changed = changed;
        }

        /// <summary>
        /// Status-only outcome: Value stays null and Changed is false, so Changed alone cannot
        /// distinguish a failed write from a value that did not change.
        /// </summary>
        public SetValueResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            Changed = false;
        }
    }
}
