/*
 * Base line entry holding only a caption. The builder uses it directly for headings, blank lines
 * and section markers, and the richer row types derive from it.
 */
using System.Text;

namespace Communication.Legacy.Ibn.Data
{
    public class IbnFileMenuEntry
    {
        public string Caption { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append($"{nameof(IbnFileMenuEntry)}");
            sb.Append("{ ");
            sb.Append($"{nameof(Caption)}").Append($"={Caption}");
            sb.AppendLine(" }");

            return sb.ToString();
        }
    }
}
