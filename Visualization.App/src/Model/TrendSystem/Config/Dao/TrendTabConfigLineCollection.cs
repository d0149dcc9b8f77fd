using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Dao
{
    /// <summary>
    /// The line configurations of one trend tab, stored in the LiteDB collection "tab_NN"; one
    /// document per source and value.
    /// </summary>
    internal sealed class TrendTabConfigLineCollection
    {
        private readonly ILiteCollection<TrendLineConfiguration> _collection;

        /// <param name="canWrite">Whether indexes may be created (not on read-only files).</param>
        public TrendTabConfigLineCollection(ILiteDatabase database, int tabId, bool canWrite)
        {
            _collection = database.GetCollection<TrendLineConfiguration>(GetCollectionName(tabId));
            if (canWrite)
            {
                _collection.EnsureIndex(x => x.SourceId);
                _collection.EnsureIndex(x => x.ValueId);
            }
        }

        /// <summary>Tab 3 gives "tab_03".</summary>
        public static string GetCollectionName(int tabId) => $"tab_{tabId:D2}";

        public IEnumerable<TrendLineConfiguration> GetLineConfigs()
        {
            return _collection.FindAll().ToList();
        }

        public IEnumerable<TrendLineConfiguration> GetLineConfigs(string sourceId, bool onlySelected)
        {
            return _collection.Find(x => x.SourceId == sourceId)
                .Where(x => !onlySelected || x.IsSelected)
                .ToList();
        }

        public IEnumerable<TrendLineConfiguration> GetLineConfigs(IEnumerable<string> sourceIds, bool onlySelected)
        {
            return sourceIds.SelectMany(x => GetLineConfigs(x, onlySelected)).ToList();
        }

        public IEnumerable<TrendLineConfiguration> GetLineConfigsByValueId(string valueId)
        {
            return _collection.Find(x => x.ValueId == valueId).ToList();
        }

        /// <summary>
        /// A configuration without a database ID replaces the stored one of the same source and
        /// value, if there is one. Returns the number of written configurations.
        /// </summary>
        public int UpsertLineConfigs(IEnumerable<TrendLineConfiguration> lineConfigs)
        {
            var count = 0;
            foreach (var config in lineConfigs)
            {
                if (config.DatabaseId == 0)
                {
                    var stored = FindOne(config.SourceId, config.ValueId);
                    if (stored != null)
                    {
                        config.DatabaseId = stored.DatabaseId;
                    }
                }

                _collection.Upsert(config);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Copies the settings of each configuration onto the stored configuration of the same value
        /// in the target source (all settings incl. colour index with fullApply). Values the target
        /// does not have are skipped. Returns the number of changed configurations.
        /// </summary>
        public int ApplyConfigurations(IEnumerable<TrendLineConfiguration> configurations, string targetSourceId, bool fullApply)
        {
            var count = 0;
            foreach (var configuration in configurations)
            {
                var target = FindOne(targetSourceId, configuration.ValueId);
                if (target == null || target.EqualsIgnoreSource(configuration, !fullApply))
                {
                    continue;
                }

                target.Apply(configuration, doSkipSourceIdCheck: true, fullApply: fullApply);
                if (_collection.Update(target))
                {
                    count++;
                }
            }

            return count;
        }

        public int DeleteLineConfigs(string sourceId)
        {
            return _collection.DeleteMany(x => x.SourceId == sourceId);
        }

        private TrendLineConfiguration FindOne(string sourceId, string valueId)
        {
            return _collection.FindOne(x => x.SourceId == sourceId && x.ValueId == valueId);
        }
    }
}
