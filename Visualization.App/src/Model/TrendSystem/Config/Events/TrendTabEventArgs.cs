using System;
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Events
{
    /// <summary>
    /// A tab was added to or removed from a <see cref="TrendTabsConfigurationModel"/>.
    /// </summary>
    internal sealed class TrendTabCollectionChangedEventArgs : EventArgs
    {
        public TrendTabCollectionChangedEventArgs(string primarySourceId, bool isAdded, TrendTabInfo tabInfo)
        {
            PrimarySourceId = primarySourceId;
            IsAdded = isAdded;
            TabInfo = tabInfo;
        }

        public string PrimarySourceId { get; }

        /// <summary>True for an added tab, false for a removed one.</summary>
        public bool IsAdded { get; }

        public TrendTabInfo TabInfo { get; }
    }

    /// <summary>
    /// The settings of a tab (name, axis range, multi-source flags, applied template) changed.
    /// </summary>
    internal sealed class TrendTabChangedEventArgs : EventArgs
    {
        public TrendTabChangedEventArgs(string primarySourceId, TrendTabInfo configuration, bool doIgnoreYAxisRange)
        {
            PrimarySourceId = primarySourceId;
            Configuration = configuration;
            DoIgnoreYAxisRange = doIgnoreYAxisRange;
        }

        public string PrimarySourceId { get; }

        /// <summary>The tab's settings after the change.</summary>
        public TrendTabInfo Configuration { get; }

        /// <summary>True when the vertical axis range did not change, so the chart keeps its own.</summary>
        public bool DoIgnoreYAxisRange { get; }
    }

    /// <summary>
    /// The settings of one trend line of a tab changed.
    /// </summary>
    internal sealed class TrendLineConfigurationChangedEventArgs : EventArgs
    {
        public TrendLineConfigurationChangedEventArgs(string primarySourceId, int tabId,
            TrendLineConfiguration configuration, TrendLineConfiguration oldConfiguration)
        {
            PrimarySourceId = primarySourceId;
            TabId = tabId;
            Configuration = configuration;
            OldConfiguration = oldConfiguration;
        }

        public string PrimarySourceId { get; }

        public int TabId { get; }

        public TrendLineConfiguration Configuration { get; }

        public TrendLineConfiguration OldConfiguration { get; }
    }

    /// <summary>
    /// The settings of several trend lines of a tab changed at once; each change is (old, new), old
    /// being null for a line that had no settings before.
    /// </summary>
    internal sealed class TrendLineConfigurationRangeChangedEventArgs : EventArgs
    {
        public TrendLineConfigurationRangeChangedEventArgs(string primarySourceId, int tabId,
            IReadOnlyList<(TrendLineConfiguration? OldConfiguration, TrendLineConfiguration NewConfiguration)> changes)
        {
            PrimarySourceId = primarySourceId;
            TabId = tabId;
            Changes = changes;
        }

        public string PrimarySourceId { get; }

        public int TabId { get; }

        public IReadOnlyList<(TrendLineConfiguration? OldConfiguration, TrendLineConfiguration NewConfiguration)> Changes { get; }
    }
}
