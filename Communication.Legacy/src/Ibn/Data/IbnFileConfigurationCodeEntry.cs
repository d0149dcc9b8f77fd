/*
 * Represents one row of the configuration-code table. The row holds a group label, the code and
 * option numbers, and a text taken from the matching menu caption. Codes render as zero-padded,
 * eight-digit, lowercase hex, and ToString prints each field on its own line.
 */
using System.Text;

namespace Communication.Legacy.Ibn.Data
{
    public class IbnFileConfigurationCodeEntry : IbnFileMenuEntry
    {
        public string ConfigurationGroup { get; set; }

        public long ConfigurationCode { get; set; }

        /// <summary>
        /// A code of 255 renders as 0x000000ff. A negative value prints as 16 hex digits in two's
        /// complement, because x8 sets only a minimum width.
        /// </summary>
        public string ConfigurationCodeHex => $"0x{ConfigurationCode:x8}";

        public long OptionCode { get; set; }

        public string OptionCodeHex => $"0x{OptionCode:x8}";

        public string InfoText { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append($"{nameof(IbnFileConfigurationCodeEntry)}");
            sb.Append("{ ");
            sb.Append($"{nameof(Caption)}").Append($"=").AppendLine($"{Caption}");
            sb.Append($"{nameof(ConfigurationGroup)}").Append($"=").AppendLine($"{ConfigurationGroup}");
            sb.Append($"{nameof(ConfigurationCode)}").Append($"=").AppendLine($"{ConfigurationCodeHex}");
            sb.Append($"{nameof(OptionCode)}").Append($"=").AppendLine($"{OptionCodeHex}");
            sb.Append($"{nameof(InfoText)}").Append($"=").AppendLine($"{InfoText}");
            sb.AppendLine(" }");

            return sb.ToString();
        }
    }
}
