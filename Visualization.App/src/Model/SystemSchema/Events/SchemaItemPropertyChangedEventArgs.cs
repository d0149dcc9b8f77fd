/*
 * Event data telling listeners which item property changed, as six read-only flags. The
 * constructor is private, so instances come only from the static factories. Each factory sets
 * exactly one flag to true and the other five to false. A listener therefore sees one changed
 * property per event and can test the flags one by one.
 */
using System;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class SchemaItemPropertyChangedEventArgs : EventArgs
    {
        public bool HasFontSizeChanged { get; }
        public bool HasDoRenderValueOnlyChanged { get; }
        public bool HasCaptionChanged { get; }
        public bool HasIconChanged { get; }
        public bool HasPageLinkChanged { get; }
        public bool HasFormatSettingsChanged { get; }

        /// <summary>
        /// Arguments are positional and follow the order of the properties above. Reordering the
        /// parameters would silently change which flag each factory sets.
        /// </summary>
        private SchemaItemPropertyChangedEventArgs(bool hasFontSizeChanged, bool hasDoRenderValueOnlyChanged, bool hasCaptionChanged, bool hasIconChanged, bool hasPageLinkChanged, bool hasFormatSettingsChanged)
        {
            HasFontSizeChanged = hasFontSizeChanged;
            HasDoRenderValueOnlyChanged = hasDoRenderValueOnlyChanged;
            HasCaptionChanged = hasCaptionChanged;
            HasIconChanged = hasIconChanged;
            HasPageLinkChanged = hasPageLinkChanged;
            HasFormatSettingsChanged = hasFormatSettingsChanged;
        }

        /// <summary>
        /// For example, ForUpdatedFontSize yields HasFontSizeChanged true and every other flag
        /// false. The five factories below follow the same pattern, each for its own flag.
        /// </summary>
        internal static SchemaItemPropertyChangedEventArgs ForUpdatedFontSize()
        {
            return new SchemaItemPropertyChangedEventArgs(true, false, false, false, false, false);
        }

        internal static SchemaItemPropertyChangedEventArgs ForUpdatedDoRenderValueOnly()
        {
            return new SchemaItemPropertyChangedEventArgs(false, true, false, false, false, false);
        }

        internal static SchemaItemPropertyChangedEventArgs ForUpdatedCaption()
        {
            return new SchemaItemPropertyChangedEventArgs(false, false, true, false, false, false);
        }

        internal static SchemaItemPropertyChangedEventArgs ForUpdatedIcon()
        {
            return new SchemaItemPropertyChangedEventArgs(false, false, false, true, false, false);
        }

        internal static SchemaItemPropertyChangedEventArgs ForUpdatedPageLink()
        {
            return new SchemaItemPropertyChangedEventArgs(false, false, false, false, true, false);
        }

        internal static SchemaItemPropertyChangedEventArgs ForUpdatedFormatSettings()
        {
            return new SchemaItemPropertyChangedEventArgs(false, false, false, false, false, true);
        }
    }
}
