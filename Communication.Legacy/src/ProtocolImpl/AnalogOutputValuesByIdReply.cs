/*
 * Holds an analog output reply, one entry per output with its byte value and automatic-mode flag,
 * and renders the list as text for logs.
 */
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct AnalogOutputValue
    {
        public bool IsAutomaticMode;

        public byte Value;

        public override string ToString()
        {
            return $"{nameof(AnalogOutputValue)} {{ {nameof(Value)}={Value}; {nameof(IsAutomaticMode)}={IsAutomaticMode} }}";
        }
    }

    internal struct AnalogOutputValuesByIdReply
    {
        public List<AnalogOutputValue> Values;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            sb.Append($"{nameof(AnalogOutputValuesByIdReply)} {{");

            // A null Values list prints only the header and the closing brace, and each entry
            // otherwise gets its own line.
            this.Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });

            sb.AppendLine("}");

            return sb.ToString();
        }
    }
}
