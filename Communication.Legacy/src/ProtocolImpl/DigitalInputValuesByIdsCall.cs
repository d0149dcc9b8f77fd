/*
 * Carries the digital input IDs for a request and renders them on one line, with each ID tagged by
 * its position.
 */
using System;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct DigitalInputValuesByIdsCall
    {
        public System.Collections.Generic.List<UInt16> Ids;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            sb.Append($"{nameof(DigitalInputValuesByIdsCall)} {{ ");

            // Ids must be non-null here, because Count is read directly; an empty list prints just
            // the braces.
            for (int i = 0; i < this.Ids.Count; i++)
            {
                sb.Append($"ID[{i}]=");
                sb.Append(this.Ids[i]);
                sb.Append(" ");
            }

            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
