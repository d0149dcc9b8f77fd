/*
 * Payloads to set an analog output, and to write or read the customer, boiler and equipment
 * numbers.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct SetAnalogOutputCall
{
    public ushort Id;

    public bool IsAutomaticMode;

    public byte ManualOperationPercentage;
}

internal struct SetCustomerAndBoilerIdsCall
{
    public uint CustomerNumber;
    public uint BoilerNumber;
    public uint EquipmentNumberSap;
}

internal struct CustomerAndBoilerIdsReply
{
    public uint CustomerNumber;
    public uint BoilerNumber;
    public uint EquipmentNumberSap;
    /// <summary>
    /// The reply flags whether EquipmentNumberSap was included, so a zero in that field does not by
    /// itself show whether the value was sent.
    /// </summary>
    public bool IncludesEquipmentNumberSap;
    public bool IsSendingManufacturerInsteadBoilerId;
}
