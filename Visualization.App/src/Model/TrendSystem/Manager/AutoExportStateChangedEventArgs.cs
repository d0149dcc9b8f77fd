/*
 * Event data for an auto-export state that was added, removed or updated. The constructor accepts
 * any mix of nulls without checking, so handlers must test each property before using it.
 */
using System;

namespace Visualization.App.Model.TrendSystem.Manager
{
    internal class AutoExportStateChangedEventArgs : EventArgs
    {
        public AutoExportStateChangedEventArgs(AutoExportState? addedExportState, AutoExportState? removedExportState, AutoExportState? updatedExportState)
        {
            AddedExportState = addedExportState;
            RemovedExportState = removedExportState;
            UpdatedExportState = updatedExportState;
        }

        public AutoExportState? AddedExportState { get; }
        public AutoExportState? RemovedExportState { get; }
        public AutoExportState? UpdatedExportState { get; }
    }
}
