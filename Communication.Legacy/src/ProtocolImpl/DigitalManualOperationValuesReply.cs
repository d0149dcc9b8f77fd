/*
 * Holds a reply listing the on state of each digital manual operation value, plus a
 * parsed-with-warnings flag, and renders it as text.
 */
using System;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct DigitalManualOperationValue
    {
        public Boolean IsTurnedOn;

        public override string ToString()
        {
            return $"{nameof(DigitalManualOperationValue)} {{ {nameof(IsTurnedOn)}={IsTurnedOn} }}";
        }
    }

    internal struct DigitalManualOperationValuesReply
    {
        public List<DigitalManualOperationValue> Values;

        /// <summary>
        /// This flag is left out of the ToString output.
        /// </summary>
        public Boolean IsParsedWithWarnings;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // Append, not AppendLine, so the first entry follows the opening brace on the same
            // line; a null list prints only the braces.
            sb.Append($"{nameof(DigitalManualOperationValuesReply)} {{");

            this.Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });

            sb.AppendLine("}");

            return sb.ToString();
        }
    }
}
