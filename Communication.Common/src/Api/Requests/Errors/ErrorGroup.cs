namespace Communication.Common.Api.Requests.Errors
{
    public enum ErrorGroup
    {
        // No information about group of error
        Unknown = 0,

        // Group for Boiler errors
        Boiler = 1,

        // Group for hydraulic errors
        Hydraulics = 2,

        // Group for module errors
        Modules = 3,
        
        // Group for connection errors
        Connect = 4,
        
        // Group for update errors
        Update = 5,
        
        // Group for facility errors
        Facility = 6,

        // Group for material feed errors
        MaterialFeed = 7,

        // Group for control errors
        Control = 8,

        Undefined = Unknown,
        
        /// <summary>
        /// These start at 10_001, well above the group ids 0 to 7.
        /// </summary>
        Delivery = 10_001,
        Environment = 10_002
    }
}
