/*
 * Tracks the automatic-export status of one live data source as bit flags, read through the
 * boolean properties. Only the three Mark methods change the flags. Enabling records whether the
 * user or the software turned export on, and keeps those two source flags mutually exclusive.
 * Disabling clears all three enable-related flags, while the currently-exporting flag is set and
 * cleared on its own.
 */
using System;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.TrendSystem.Manager
{
    internal class AutoExportState
    {
        public AutoExportState(LiveDataSourceInfo sourceInfo)
        {
            SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
        }

        public LiveDataSourceInfo SourceInfo { get; }

        public AutoExportStateFlags ExportStateFlags { get; private set; }

        public bool IsEnabled
        {
            get { return ExportStateFlags.HasFlag(AutoExportStateFlags.IsEnabled); }
        }

        public bool IsEnabledByUser
        {
            get { return ExportStateFlags.HasFlag(AutoExportStateFlags.IsEnabledByUser); }
        }

        public bool IsEnabledBySoftware
        {
            get { return ExportStateFlags.HasFlag(AutoExportStateFlags.IsEnabledBySoftware); }
        }

        public bool IsCurrentlyExporting
        {
            get { return ExportStateFlags.HasFlag(AutoExportStateFlags.IsCurrentlyExporting); }
        }

        /// <summary>
        /// The latest caller wins: flags holding IsEnabled and IsEnabledBySoftware become IsEnabled
        /// and IsEnabledByUser after MarkAutoExportEnabled(true), because the other source flag is
        /// cleared.
        /// </summary>
        internal void MarkAutoExportEnabled(bool byUser)
        {
            ExportStateFlags |= AutoExportStateFlags.IsEnabled;
            if (byUser)
            {
                ExportStateFlags |= AutoExportStateFlags.IsEnabledByUser;
                ExportStateFlags &= ~AutoExportStateFlags.IsEnabledBySoftware;
            }
            else
            {
                ExportStateFlags |= AutoExportStateFlags.IsEnabledBySoftware;
                ExportStateFlags &= ~AutoExportStateFlags.IsEnabledByUser;
            }
        }

        /// <summary>
        /// IsCurrentlyExporting is left as it is here; it changes only through
        /// MarkCurrentlyExporting.
        /// </summary>
        internal void MarkAutoExportDisabled()
        {
            ExportStateFlags &= ~AutoExportStateFlags.IsEnabledBySoftware;
            ExportStateFlags &= ~AutoExportStateFlags.IsEnabledByUser;
            ExportStateFlags &= ~AutoExportStateFlags.IsEnabled;
        }

        internal void MarkCurrentlyExporting(bool isCurrentlyExporting)
        {
            if (isCurrentlyExporting)
            {
                ExportStateFlags |= AutoExportStateFlags.IsCurrentlyExporting;
            }
            else
            {
                ExportStateFlags &= ~AutoExportStateFlags.IsCurrentlyExporting;
            }
        }
    }
}
