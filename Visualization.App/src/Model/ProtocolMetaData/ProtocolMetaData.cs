using Communication.Common.Caching.MetaData;

namespace Visualization.App.Model.ProtocolMetaData;

/// <summary>
/// The operator data of one boiler (order, customer, fuel) that goes into protocols and export file
/// names.
/// </summary>
internal class ProtocolMetaData : IProtocolMetaData
{
    public DateTime UpdateTimestamp { get; set; }

    public long? OrderId { get; set; }

    public long? CustomerId { get; set; }

    public long BoilerId { get; set; }

    public long ManufacturerId { get; set; }

    public FuelType? FuelType { get; set; }

    public int WaterContent { get; set; }

    public string Issuer { get; set; }

    public string CustomerFirstName { get; set; }

    public string CustomerLastName { get; set; }

    public string CustomerStreet { get; set; }

    public string CustomerZipCode { get; set; }

    public string CustomerCity { get; set; }

    public string CustomerCountry { get; set; }

    public object Clone()
    {
        return MemberwiseClone();
    }
}
