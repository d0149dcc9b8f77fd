/*
 * Extends the customer and boiler result with per-ID required flags, an ID range and a skip
 * option, so a request carries preset IDs plus the rules for asking the user.
 */
namespace Communication.Common.Service
{
    /// <summary>
    /// Data object describing a request for the boiler and customer information
    /// </summary>
    public class GetCustomerAndBoilerInformationRequest : GetCustomerAndBoilerInformationResult
    {
        public bool IsManufacturerIdRequired { get; }
        public bool IsBoilerIdRequired { get; }
        public bool IsCustomerIdRequired { get; }

        public long IdMinValue { get; set; }
        /// <summary>
        /// With IdMinValue left at its default of 0, an unset range spans 0 to long.MaxValue.
        /// </summary>
        public long IdMaxValue { get; set; } = long.MaxValue;

        public bool DoAllowSkip { get; init; }

        public GetCustomerAndBoilerInformationRequest(
            long manufacturerId,
            long boilerId,
            long customerId,
            bool isManufacturerIdRequired = false,
            bool isBoilerIdRequired = false,
            bool isCustomerIdRequired = false) : base(manufacturerId, boilerId, customerId)
        {
            IsManufacturerIdRequired = isManufacturerIdRequired;
            IsBoilerIdRequired = isBoilerIdRequired;
            IsCustomerIdRequired = isCustomerIdRequired;
        }
    }
}
