using Communication.Common.Api.Requests;
using Communication.Common.Values;

namespace Visualization.App.Model.Components;

/// <summary>
/// Helper that determines if a given value does meet current UI language and visibility (user level) criteria
/// </summary>
internal interface IValueVisibilityEvaluator {
    /// <summary>
    /// Test value descriptor.
    /// </summary>
    /// <param name="valueDescriptor"></param>
    /// <param name="filterPermission"> controls if write protection are checked as well.</param>
    /// <returns></returns>
    bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null);

    /// <summary>
    /// Test if value is writable.
    /// </summary>
    /// <returns></returns>
    bool IsValueEditable(IValueDescriptor valueDescriptor);
}
