using System;

namespace Visualization.App.Model.TrendSystem.Manager;

/// <summary>
/// The state of the automatic trend export of one source.
/// </summary>
[Flags]
internal enum AutoExportStateFlags
{
    None = 0,
    IsEnabled = 1,
    IsEnabledByUser = 2,
    IsEnabledBySoftware = 4,
    IsCurrentlyExporting = 8,
}
