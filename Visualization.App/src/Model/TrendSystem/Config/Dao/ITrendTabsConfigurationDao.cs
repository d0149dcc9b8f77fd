using System;
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Dao
{
    /// <summary>
    /// Storage of the trend tabs, their line configurations and the last access per source.
    /// </summary>
    internal interface ITrendTabsConfigurationDao : IDisposable
    {
        string FileName { get; }

        IEnumerable<TrendTabInfo> GetTabInfos();

        TrendTabInfo GetTabInfo(int tabId);

        bool UpsertTabInfo(TrendTabInfo info);

        /// <summary>Removes the tab and its line configurations.</summary>
        bool DropTab(int tabId);

        IEnumerable<AccessInfo> GetAccessInfos();

        void UpsertAccessInfos(IEnumerable<string> sourceIds, DateTime timestamp);

        bool DeleteAccessInfo(AccessInfo info);

        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId);

        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, string sourceId, bool onlySelected = false);

        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, IEnumerable<string> sourceIds, bool onlySelected = false);

        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurationsByValueId(int tabId, string valueId);

        int UpsertTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> lineConfigurations);

        /// <summary>Applies the display settings of the given lines to the same values of the target source.</summary>
        int ApplyTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> configurations, string targetSourceId, bool fullApply = false);

        /// <summary>Removes every line configuration and the access info of a source.</summary>
        int DeleteConfigurationsForSource(string sourceId);

        void Checkpoint();
    }
}
