/*
 * Holds the raw current values of a reply, each one 16-bit field readable as signed or unsigned,
 * and renders the list for logs.
 */
using System;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Only the signed value is stored, and the unsigned view reinterprets the same two bytes, so
    /// -1 reads as 65535.
    /// </summary>
    internal struct CurrentValueRaw
    {
        // int $i16: Returns a signed int, 2 byte long

        public Int16 Int16Value;


        // uint %u16: Returns an unsigned int, 2 byte long.
        public UInt16 UInt16Value { get => BitConverter.ToUInt16(BitConverter.GetBytes(Int16Value)); }

        public override string ToString()
        {
            return $"{nameof(CurrentValueRaw)}{{ IntValue={Int16Value}, UIntValue={UInt16Value} }}";
        }
    }

    internal struct CurrentValuesReply
    {
        public List<CurrentValueRaw> RawValues;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{nameof(CurrentValuesReply)} {{");
            // A null RawValues list prints only the braces.
            this.RawValues?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
