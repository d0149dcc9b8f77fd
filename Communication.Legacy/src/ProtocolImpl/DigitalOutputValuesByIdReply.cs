/*
 * Holds a digital output reply, with each output's on state and automatic-mode flag plus a
 * parsed-with-warnings flag, and renders the list for logs.
 */
using System;

namespace Communication.Legacy.ProtocolImpl
{
    using System.Collections.Generic;

    internal struct DigitalOutputValue
    {
        public bool IsAutomaticMode;

        public Boolean IsTurnedOn;

        public override string ToString()
        {
            return $"{nameof(DigitalOutputValue)} {{ {nameof(IsTurnedOn)}={IsTurnedOn}; {nameof(IsAutomaticMode)}={IsAutomaticMode} }}";
        }
    }

    internal struct DigitalOutputValuesByIdReply
    {
        public List<DigitalOutputValue> Values;

        /// <summary>
        /// The warnings flag does not appear in the ToString text.
        /// </summary>
        public Boolean IsParsedWithWarnings;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{nameof(DigitalOutputValuesByIdReply)} {{");

            // A null Values list yields only the header line and the closing brace.
            this.Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });

            sb.AppendLine("}");

            return sb.ToString();
        }
    }
}
