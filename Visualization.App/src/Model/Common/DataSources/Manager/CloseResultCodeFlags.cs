/*
 * Close outcome flags; each value is a distinct bit, so several reasons can combine.
 */
using System;

namespace Visualization.App.Model.Common.DataSources.Manager;

[Flags]
internal enum CloseResultCodeFlags
{
    UnknownError = 1,
    Success = 2,
    AutoExportEnabled = 4,
    ActiveOpcUaSubscription = 8,
    ActiveExport = 16,
    ClosingPrevented = 32,
}
