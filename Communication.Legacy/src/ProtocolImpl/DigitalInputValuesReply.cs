/*
 * Holds a digital input reply, with each input's on state and automatic mode, plus a flag marking
 * a reply parsed with warnings.
 */
using System;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct DigitalInputValue
    {
        public bool IsAutomaticMode;

        public Boolean IsTurnedOn;

        public override string ToString()
        {
            return $"{nameof(DigitalInputValue)} {{ {nameof(IsTurnedOn)}={IsTurnedOn}; {nameof(IsAutomaticMode)}={IsAutomaticMode} }}";
        }
    }

    internal struct DigitalInputValuesReply
    {
        public List<DigitalInputValue> Values;
        /// <summary>
        /// This flag is not written by ToString, so logged text doesn't show whether warnings
        /// occurred.
        /// </summary>
        public Boolean IsParsedWithWarnings;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{nameof(DigitalInputValuesReply)} {{");

            // A null Values list leaves only the header and closing brace.
            this.Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });

            sb.AppendLine("}");

            return sb.ToString();
        }
    }
}
