using System.Linq;
using System.Text;

namespace Communication.Legacy.Ibn.Data
{
    /// <summary>
    /// Menu item with values
    /// </summary>
    public class IbnFileValueEntry : IbnFileMenuEntry
    {
        #region Public properties
        /// <summary>
        /// Order:
        /// f0:
        /// </summary>
        public string InternalId { get; set; }
        /// <summary>
        /// Caption from item
        /// </summary>
        public string ValueCaption { get; set; }        
        /// <summary>
        /// Value from item
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Pl: j.m.
        /// </summary>
        public string Unit { get; set; }
        #endregion

        #region Public methods
        #endregion

        #region Private and internal methods
        #endregion

        /// <returns>A string that represents the current IbnFileValueEntry.</returns>
        public override string ToString()
        {
            // Builds a multi-line dump: the type name and an opening brace, then one "Name=value"
            // line per field, then a closing brace. Caption comes from the base menu entry and is
            // listed first.
            StringBuilder s = new StringBuilder();
            s.Append($"{nameof(IbnFileValueEntry)}");
            // "\x7B" is the opening brace; written as an escape so it is not read as an
            // interpolation brace.
            s.AppendLine(" \x7B");            
            s.Append($"{nameof(Caption)}").Append("=").AppendLine(Caption);
            // A null property still yields its line, just with nothing after "=", so the layout
            // stays the same for incomplete entries.
            s.Append($"{nameof(InternalId)}").Append("=").AppendLine($"{InternalId}");
            s.Append($"{nameof(ValueCaption)}").Append("=").AppendLine(ValueCaption);
            s.Append($"{nameof(Value)}").Append("=").AppendLine($"{Value}");
            s.Append($"{nameof(Unit)}").Append("=").AppendLine($"{Unit}");
            s.AppendLine("}");
            return s.ToString();
        }
    }
}
