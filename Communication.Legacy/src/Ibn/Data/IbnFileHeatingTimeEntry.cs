/*
 * Represents one row of the heating-times table: a window label and four phase strings that the
 * builder has already formatted, such as '06:30 - 22:00'. The same type also serves as the header
 * row, where the fields hold the column titles. ToString lists each field on its own line.
 */
using System.Text;

namespace Communication.Legacy.Ibn.Data
{
    public class IbnFileHeatingTimeEntry : IbnFileMenuEntry
    {
        public string WindowId { get; set; }

        public string Phase1 { get; set; }

        public string Phase2 { get; set; }

        public string Phase3 { get; set; }

        public string Phase4 { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append($"{nameof(IbnFileHeatingTimeEntry)}");
            sb.Append("{ ");
            sb.Append($"{nameof(Caption)}").Append("=").AppendLine($"{Caption}");
            sb.Append($"{nameof(WindowId)}").Append("=").AppendLine($"{WindowId}");
            sb.Append($"{nameof(Phase1)}").Append("=").AppendLine($"{Phase1}");
            sb.Append($"{nameof(Phase2)}").Append("=").AppendLine($"{Phase2}");
            sb.Append($"{nameof(Phase3)}").Append("=").AppendLine($"{Phase3}");
            sb.Append($"{nameof(Phase4)}").Append("=").AppendLine($"{Phase4}");
            sb.AppendLine(" }");

            return sb.ToString();
        }
    }
}
