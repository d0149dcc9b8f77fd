using System.Diagnostics.CodeAnalysis;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values;

/// <summary>
///     Extension methods for value descriptors.
/// </summary>
public static class ValueDescriptorUtils
{
    /// <summary>
    ///     The id of the value followed by the ids it refers to.
    /// </summary>
    public static IEnumerable<string> GetAllValueIds(this IValueDescriptor valueDescriptor)
    {
        return valueDescriptor.ReferencedValueIds == null
            ? new[] { valueDescriptor.Id }
            : valueDescriptor.ReferencedValueIds.Prepend(valueDescriptor.Id);
    }

    /// <summary>
    ///     Sets the <see cref="Component" /> properties serving as a component in a tree hierarchy.
    /// </summary>
    /// <param name="component">The component whos properties shall be set.</param>
    /// <param name="caption">The group caption.</param>
    /// <param name="readPermission">The read permission.</param>
    public static void SetComponentProperties(Component? component, ITextId caption,
        Permission readPermission)
    {
        // Components that are not writable descriptors are silently left unchanged, and null is
        // ignored too.
        if (component is IValueDescriptorWritable writableDescriptor)
        {
            writableDescriptor.ValueCategory = ValueCategory.GroupingEntry;
            writableDescriptor.CaptionTextId = caption;
            writableDescriptor.ReadPermission = readPermission;
        }
    }

    /// <summary>
    ///     Creates a simple menu entry with default properties.
    /// </summary>
    /// <param name="caption">The entry's caption.</param>
    /// <returns>The menu entry element.</returns>
    [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
    public static IValueDescriptor CreateSimpleMenu(ITextId caption)
    {
        // A fresh GUID id keeps each menu entry distinct from real value ids and from other menus.
        StringValueDescriptor valueDescriptor = new(Guid.NewGuid().ToString());
        ((IValueDescriptorWritable)valueDescriptor).CaptionTextId = caption;
        ((IValueDescriptorWritable)valueDescriptor).ValueCategory = ValueCategory.GroupingEntry;
        ((IValueDescriptorWritable)valueDescriptor).ReadPermission = Permission.Everyone;
        return valueDescriptor;
    }
}
