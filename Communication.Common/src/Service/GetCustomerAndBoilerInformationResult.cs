namespace Communication.Common.Service
{
    /// <summary>
    /// Data object describing the result of asking the user for the boiler and customer information
    /// </summary>
    public class GetCustomerAndBoilerInformationResult
    {
        public long ManufacturerId { get; }
        public long BoilerId { get; }
        public long CustomerId { get; }

        public bool HasSkipped { get; private init; }


        public GetCustomerAndBoilerInformationResult(long manufacturerId, long boilerId, long customerId)
        {
            ManufacturerId = manufacturerId;
            BoilerId = boilerId;
            CustomerId = customerId;
        }


        /// <summary>
        /// All ids are -1 here, so check HasSkipped rather than treating these as entered ids.
        /// </summary>
        public static GetCustomerAndBoilerInformationResult CreateSkippedResult()
        {
            return new GetCustomerAndBoilerInformationResult(-1, -1, -1)
            {
                HasSkipped = true,
            };
        }
    }
}
