/*
 * Byte-sized bit flags naming kinds of area, so one value can hold several kinds combined with
 * bitwise OR.
 */
namespace Communication.Legacy.ProtocolImpl;

[Flags]
internal enum AreaTypeFlags : byte
{
    Unknown = 0x00,
    NotUsed1 = 0x01,
    Boiler = 0x02,
    Delivery = 0x04,
    Environment = 0x08,
    Alarm = 0x10,
    Error = 0x20,
    Warning = 0x40,
    Info = 0x80
}
