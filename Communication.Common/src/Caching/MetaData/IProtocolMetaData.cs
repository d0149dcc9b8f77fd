/*
 * Cloneable metadata that IProtocolMetaDataDao stores per cache key id: ids, fuel, water content,
 * issuer, customer address and the time of the last update.
 */
namespace Communication.Common.Caching.MetaData
{
    public interface IProtocolMetaData : ICloneable
    {
        DateTime UpdateTimestamp { get; set; }

        /// <summary>
        /// OrderId, CustomerId and FuelType are nullable and may be absent; BoilerId and
        /// ManufacturerId always hold a value, 0 by default.
        /// </summary>
        Int64? OrderId { get; set; }

        Int64? CustomerId { get; set; }

        Int64 BoilerId { get; set; }

        Int64 ManufacturerId { get; set; }

        FuelType? FuelType { get; set; }

        Int32 WaterContent { get; set; }

        String Issuer { get; set; }

        // customer data

        String CustomerFirstName { get; set; }

        String CustomerLastName { get; set; }

        String CustomerStreet { get; set; }

        String CustomerZipCode { get; set; }

        String CustomerCity { get; set; }

        String CustomerCountry { get; set; }
    }
}
