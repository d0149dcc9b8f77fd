/*
 * Wraps a value descriptor and its cache key as a selectable entry that can be turned into a new
 * schema value item. IsAddedToPage exposes the base class's IsSelected flag under its own property
 * name. CreateSchemaValueItem picks the format settings and value type from the descriptor type
 * and builds the model item. EqualsItem compares a caller's key with a key built once in the
 * constructor, and resume and suspend do no work.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Communication.Common.Caching;
using Communication.Common.Values;

using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Values;

using ValueType = Visualization.App.Model.SystemSchema.PageData.ValueType;

namespace Visualization.App.ViewModel.SubContent.Home.Schema;

/// <summary>
///   Defines an item of selectable values which can be added to the system schema view.
/// </summary>
internal class SchemaSelectionItemViewModel : AbstractComponentValueViewModel
{
    /// <summary>
    /// Built once from the cache key and the descriptor id, with a null id replaced by an empty
    /// string, and used only by EqualsItem.
    /// </summary>
    private readonly ConnectionAndValueKey _compareKey;
    
    
    /// <summary>
    ///   Creates a new instance of <see cref="SchemaSelectionItemViewModel"/>.
    /// </summary>
    /// <param name="valueDescriptor"> The corresponding value descriptor to wrap. </param>
    /// <param name="cacheKey"> The connection key of the page of the details list. </param>
    public SchemaSelectionItemViewModel (IValueDescriptor valueDescriptor, CacheKey cacheKey) : base(valueDescriptor, cacheKey)
    {
        _compareKey = new ConnectionAndValueKey(cacheKey, valueDescriptor.Id ?? string.Empty);
    }
    

    /// <summary>
    ///   Gets whether this item has already been added to the schema view.
    /// </summary>
    public bool IsAddedToPage
    {
        get => IsSelected;
        internal set
        {
            // Returns early when the flag is unchanged, so no notification is raised for a no-op
            // assignment.
            if (this.IsSelected == value)
                return;

            this.IsSelected = value;
            // The notification uses this property's name so that bindings to IsAddedToPage refresh
            // when IsSelected changes through this setter.
            RaisePropertyChanged(nameof(this.IsAddedToPage));
        }
    }


    /// <inheritdoc />
    public override Task OnResumeAsync () => Task.CompletedTask;


    /// <inheritdoc />
    public override Task OnSuspendAsync () => Task.CompletedTask;


    public ISchemaValueItem CreateSchemaValueItem ()
    {
        // Capacity 3 fits the largest list built below: Default plus the AboveThreshold and
        // BelowThreshold entries.
        var formatSettings = new List<SchemaItemFormatSettings>(capacity: 3)
        {
            new (FormatSettingsKind.Default)
        };

        // Descriptor types the switch does not handle keep Unknown and get only the Default format
        // setting.
        ValueType valueType = ValueType.Unknown;

        switch (this.ValueDescriptor.DescriptorType)
        {
            // Extracted bits get threshold settings and the Integer value type.
            case DescriptorType.ExtractedBit:
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold));
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold));

                valueType = ValueType.Integer;
                break;

            // Bit fields of every width get the same threshold settings and Integer type as
            // extracted bits.
            case DescriptorType.BitField8:
            case DescriptorType.BitField16:
            case DescriptorType.BitField32:
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold));
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold));

                valueType = ValueType.Integer;
                break;

            case DescriptorType.RealFloat:
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold));
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold));

                valueType = ValueType.Float;
                break;

            // Boolean and Digital values get a single Equals entry, so their lists hold two
            // settings.
            case DescriptorType.Boolean:
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.Equals));

                valueType = ValueType.Boolean;
                break;

            case DescriptorType.Digital:
                formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.Equals));

                valueType = ValueType.Digital;
                break;
        }

        // Drops unused capacity, e.g. a Boolean list of two entries shrinks from capacity 3 to 2.
        formatSettings.TrimExcess();
		// The fully qualified caption is resolved through the language manager for this
		// descriptor's text id and cache key.
		string fullCaption = LANGUAGE_MANAGER.GetString(this.ValueDescriptor.FullQualifiedCaptionTextId, this.CacheKey);
		var item = new SchemaValueItem(ValueDescriptor.Id, CacheKey, base.Caption, fullCaption, formatSettings, valueType);
        // The caption is applied again through UpdateCaption, with null replaced by an empty
        // string.
        item.UpdateCaption(Caption ?? string.Empty);

        return item;
    }


    /// <summary>
    /// Delegates to ConnectionAndValueKey.Equals against the key built from this item's cache key
    /// and descriptor id.
    /// </summary>
    public bool EqualsItem (ConnectionAndValueKey key) => key.Equals(_compareKey);
}
