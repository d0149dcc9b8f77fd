using System;
using System.Collections.Generic;
using Communication.Common.Caching;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// One value shown on a schema page: which value of which connection, and how it is drawn.
    /// </summary>
    internal interface ISchemaValueItem : ICloneable
    {
        event EventHandler<PositionChangedEventArgs> OnPositionChanged;

        event EventHandler<SchemaItemPropertyChangedEventArgs> OnItemPropertyChanged;

        Guid Guid { get; }

        string ValueId { get; }

        /// <summary>The connection the value belongs to.</summary>
        CacheKey Identifier { get; }

        FontSize FontSize { get; }

        bool DoRenderValueOnly { get; }

        string Caption { get; }

        string OriginalCaption { get; }

        string OriginalFullQualifiedCaption { get; }

        double PositionX { get; }

        double PositionY { get; }

        string IconResource { get; }

        /// <summary>The id of the page this item links to, if any.</summary>
        string PageLinkIdentifier { get; }

        IReadOnlyList<SchemaItemFormatSettings> FormatSettings { get; }

        ValueType ValueType { get; }

        void LinkPage(string pageId);

        void UpdateCaption(string caption);

        void UpdateIcon(string iconResource);

        void UpdatePosition(double x, double y);

        void UpdateFontSize(FontSize size);

        void UpdateDoRenderValueOnly(bool doRenderValueOnly);

        void UpdateFormatSettings(IReadOnlyList<SchemaItemFormatSettings> settings);

        /// <summary>Takes over the editable state of another item.</summary>
        void Apply(ISchemaValueItem source);
    }
}
