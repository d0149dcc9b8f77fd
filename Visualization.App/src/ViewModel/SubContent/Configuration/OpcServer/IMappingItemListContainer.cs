using System.Collections.Generic;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer;

/// <summary>
/// The list that holds the OPC mapping items; the items report their changes to it.
/// </summary>
internal interface IMappingItemListContainer
{
    /// <summary>
    /// The positions a mapping may be moved to.
    /// </summary>
    IList<int> GetAvailablePositions();

    /// <summary>
    /// Moves the mapping at <paramref name="fromPosition"/> to <paramref name="toPosition"/>.
    /// </summary>
    void MoveValueMapping(int fromPosition, int toPosition);

    void NotifyAssignedValuesChanged();

    void NotifyIsDirty();
}
