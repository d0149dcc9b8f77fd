/*
 * Models one value placed on a schema page. It combines a fixed identity (value ID, connection
 * key, original captions, value type) with editable display state: caption, position, font size,
 * icon, page link and format settings. Each single-property Update method compares against the
 * current value and raises an event only on a real change. Apply copies display state from another
 * item through those same methods. Format settings have no equality check and are swapped as a
 * whole list under a lock rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Caching;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal class SchemaValueItem : ISchemaValueItem
    {
        public event EventHandler<PositionChangedEventArgs>? OnPositionChanged;

        public event EventHandler<SchemaItemPropertyChangedEventArgs>? OnItemPropertyChanged;



        public SchemaValueItem(string id,
                               CacheKey connectionId,
                               string originalCaption,
                               string originalFullQualifiedCaption,
                               IReadOnlyList<SchemaItemFormatSettings> formatSettings,
                               ValueType valueType)
        {
            // A connection key equal to default(CacheKey) is rejected before any property is set.
            if (connectionId == default)
            {
                throw new ArgumentException($"A valid connection identifier needs to be specified!", nameof(connectionId));
            }

            // A null id throws ArgumentException rather than ArgumentNullException.
            ValueId = id ?? throw new ArgumentException($"A valid value ID needs to be specified!", nameof(id));

            Identifier      = connectionId;
            // Caption isn't set here, so it stays null until UpdateCaption or Apply runs; the
            // original captions fall back to empty strings.
            OriginalCaption = originalCaption ?? string.Empty;
            OriginalFullQualifiedCaption = originalFullQualifiedCaption ?? string.Empty;
            _formatSettings = formatSettings ?? throw new ArgumentNullException(nameof(formatSettings));
            ValueType       = valueType;
        }


        /// <summary>
        /// Generated per instance, so a clone gets a different Guid from its source.
        /// </summary>
        public Guid Guid { get; } = Guid.NewGuid();

        public string ValueId { get; }

        public CacheKey Identifier { get; }

        public FontSize FontSize { get; private set; }

        public bool DoRenderValueOnly { get; private set; }

        public string Caption { get; private set; }

        public string OriginalCaption { get; }
        
        public string OriginalFullQualifiedCaption { get; }

        public double PositionX { get; private set; }

        public double PositionY { get; private set; }

        public string IconResource { get; private set; }

        public string PageLinkIdentifier { get; private set; }

        /// <summary>
        /// Returns the current list reference read under the lock. The update methods replace the
        /// list instead of changing it, so a reference a caller already holds keeps the settings it
        /// had when read.
        /// </summary>
        public IReadOnlyList<SchemaItemFormatSettings> FormatSettings
        {
            get
            {
                lock (_formatSettingsLock)
                {
                    return _formatSettings;
                }
            }
        }

        public ValueType ValueType { get; }


        /// <summary>
        /// Null is accepted as a page ID; an equal value, including null to null, raises nothing.
        /// </summary>
        public void LinkPage(string pageId)
        {
            if (PageLinkIdentifier == pageId)
            {
                return;
            }
            
            PageLinkIdentifier = pageId;

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedPageLink());
        }

        public void UpdateCaption(string caption)
        {
            if (caption == null)
            {
                caption = string.Empty;
            }

            // Starting from the initial null caption, passing null or an empty string still counts
            // as a change: Caption becomes an empty string and the event fires.
            if (Caption == caption)
            {
                return;
            }

            Caption = caption;

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedCaption());
        }

        /// <summary>
        /// Unlike the caption, the icon is not normalized, so null is stored as is.
        /// </summary>
        public void UpdateIcon(string iconResource)
        {
            if (IconResource == iconResource)
            {
                return;
            }

            IconResource = iconResource;

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedIcon());
        }

        public void UpdatePosition(double x, double y)
        {
            // Each axis is compared within 0.0001. From (10, 20), a move to (10.00005, 20) is
            // ignored, while (10.0002, 20) stores both coordinates and raises OnPositionChanged
            // with them.
            if (Math.Abs(PositionX - x) < POSITION_COMPARISION_TOLERANCE && Math.Abs(PositionY - y) < POSITION_COMPARISION_TOLERANCE)
            {
                return;
            }

            PositionX = x;
            PositionY = y;

            OnPositionChanged?.Invoke(this, new PositionChangedEventArgs(x, y));
        }

        public void UpdateFontSize(FontSize size)
        {
            if (FontSize == size)
            {
                return;
            }

            FontSize = size;

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedFontSize());
        }

        public void UpdateDoRenderValueOnly(bool doRenderValueOnly)
        {
            if (DoRenderValueOnly == doRenderValueOnly)
            {
                return;
            }

            DoRenderValueOnly = doRenderValueOnly;

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedDoRenderValueOnly());
        }

        public void UpdateFormatSettings(IReadOnlyList<SchemaItemFormatSettings>? settings)
        {
            if (settings == null)
            {
                return;
            }

            if (settings.All(x => x.FormatSettingsKind != default))
            {
                return;
            }

            // do clone before locking
            List<SchemaItemFormatSettings> newSettings = new List<SchemaItemFormatSettings>(settings.Count);
            foreach (var setting in settings)
            {
                newSettings.Add((SchemaItemFormatSettings)setting.Clone());
            }

            // The field gets a new list of cloned settings, so neither the caller's list nor its
            // setting objects are kept by this item.
            lock (_formatSettingsLock)
            {
                _formatSettings = newSettings;
            }

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedFormatSettings());
        }

        public object Clone()
        {
            // The capacity of 3 only presizes the list; any number of settings is copied. The loop
            // reads the FormatSettings property, which takes the same lock again, and that is
            // allowed on the same thread.
            List<SchemaItemFormatSettings> newFormatSettings = new List<SchemaItemFormatSettings>(3);
            lock (_formatSettingsLock)
            {
                foreach (var format in FormatSettings)
                {
                    newFormatSettings.Add((SchemaItemFormatSettings)format.Clone());
                }
            }


            // The object initializer fills the private setters directly, so the clone is built
            // without raising events and carries no subscribers.
            var item = new SchemaValueItem(ValueId, Identifier, OriginalCaption, OriginalFullQualifiedCaption, newFormatSettings, ValueType)
                       {
                           Caption             = Caption,
                           PositionX           = PositionX,
                           PositionY           = PositionY,
                           DoRenderValueOnly   = DoRenderValueOnly,
                           FontSize            = FontSize,
                           IconResource        = IconResource,
                           PageLinkIdentifier  = PageLinkIdentifier
                       };

            return item;
        }

        /// <summary>
        /// Each Update call raises its own event only if that property differs, so one Apply can
        /// raise several events, and it ends with a format-settings event.
        /// </summary>
        public void Apply(ISchemaValueItem source)
        {
            if (source == null)
            {
                Logging.Logger.Default().Error($"[{nameof(SchemaValueItem)}.{nameof(Apply)}] Passed null item.");
                return;
            }

            UpdateCaption(source.Caption ?? string.Empty);
            UpdateDoRenderValueOnly(source.DoRenderValueOnly);
            UpdateFontSize(source.FontSize);
            UpdateIcon(source.IconResource);
            UpdatePosition(source.PositionX, source.PositionY);
            LinkPage(source.PageLinkIdentifier);

            // No filtering here, unlike UpdateFormatSettings: the source settings are cloned and
            // installed, and the format event fires on every call.
            var format = source.FormatSettings;
            
            // do clone before locking
            var newFormat = new List<SchemaItemFormatSettings>(format.Count);
            foreach (var schemaItemFormat in format)
            {
                newFormat.Add((SchemaItemFormatSettings)schemaItemFormat.Clone());
            }

            lock (_formatSettingsLock)
            {
                _formatSettings = newFormat;
            }

            OnItemPropertyChanged?.Invoke(this, SchemaItemPropertyChangedEventArgs.ForUpdatedFormatSettings());
        }



        public override string ToString() => $"{nameof(SchemaValueItem)}: {Caption}";


        private const double POSITION_COMPARISION_TOLERANCE = 0.0001;

        private readonly object _formatSettingsLock = new object();

        private IReadOnlyList<SchemaItemFormatSettings> _formatSettings;
    }
}
