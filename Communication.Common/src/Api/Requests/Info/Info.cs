/*
 * Mutable customer and boiler records plus requests and responses to read them from and write them
 * to the API. A set request carries both records, and its response returns both records. Responses
 * built from only a status code carry null for both records, so callers must check for null before
 * reading fields.
 */
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Info {
    public class BoilerInformation {
        /// <summary>
        /// -1 marks an identifier that has not been filled in, since a new BoilerInformation starts
        /// with both ids at this value.
        /// </summary>
        public const long NOT_SET_VALUE = -1;
        public long BoilerId { get; set; } = NOT_SET_VALUE;
        public long ManufacturerId { get; set; } = NOT_SET_VALUE;
    }

    public class CustomerInformation {
        /// <summary>
        /// Same marker as in BoilerInformation but declared separately; a new record starts with
        /// CustomerNumber at -1.
        /// </summary>
        public const long NOT_SET_VALUE = -1;
        public long CustomerNumber { get; set; } = NOT_SET_VALUE;
        /// <summary>
        /// The string properties and Address have no initializer, so they are null until assigned.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Address Address {
            get;
            set;
        }
        public string PhoneNumber { get; set; }
    }
    
    public sealed class GetCustomerInfoRequest : AbstractRequest {
        public GetCustomerInfoRequest(CancellationToken cancellationToken=default)
            : base(cancellationToken) {
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new GetCustomerInfoResponse(statusCode);
    }

    public sealed class GetCustomerInfoResponse : AbstractResponse {
        public CustomerInformation CustomerInformation {
            get;
        }
        
        public BoilerInformation BoilerInformation {
            get;
        }
        
        /// <summary>
        /// Both records are stored as given; either may be null.
        /// </summary>
        public GetCustomerInfoResponse(CustomerInformation customerInfo, BoilerInformation boilerInfo) {
            CustomerInformation = customerInfo;
            BoilerInformation = boilerInfo;
        }
        
        public GetCustomerInfoResponse(ResponseState.StatusCode responseCode) : base(responseCode) {
            // Failure responses carry null records rather than empty ones.
            CustomerInformation = null;
            BoilerInformation = null;
        }
    }
    
    public sealed class SetCustomerInfoRequest : AbstractRequest {
        public CustomerInformation CustomerInformation {
            get;
        }
        
        public BoilerInformation BoilerInformation {
            get;
        }
        
        /// <summary>
        /// Unlike AcknowledgeErrorRequest, neither record is null-checked, so a request can be
        /// created with null for either.
        /// </summary>
        public SetCustomerInfoRequest(CustomerInformation customerInfo, BoilerInformation boilerInfo,
            CancellationToken cancellationToken=default)
            : base(cancellationToken) {
            CustomerInformation = customerInfo;
            BoilerInformation = boilerInfo;
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new SetCustomerInfoResponse(statusCode);
    }

    public sealed class SetCustomerInfoResponse : AbstractResponse {
        public CustomerInformation CustomerInformation {
            get;
        }
        
        public BoilerInformation BoilerInformation {
            get;
        }
        
        public SetCustomerInfoResponse(CustomerInformation customerInfo, BoilerInformation boilerInfo) {
            CustomerInformation = customerInfo;
            BoilerInformation = boilerInfo;
        }
        
        /// <summary>
        /// Null for both records when only a status code is known.
        /// </summary>
        public SetCustomerInfoResponse(ResponseState.StatusCode responseCode) : base(responseCode) {
            CustomerInformation = null;
            BoilerInformation = null;
        }
    }
}
