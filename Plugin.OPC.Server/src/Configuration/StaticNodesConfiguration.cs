/*
 * Holds the list of static node configuration entries behind a lock and decides which value
 * descriptor types can be mapped to static nodes. Callers read a copied snapshot of the entries.
 * Cloning builds a new configuration from such a snapshot, so the original can keep changing while
 * the clone is made. ICloneable.Clone forwards to the typed Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Values;

namespace Plugin.OPC.Server.Configuration
{
    public class StaticNodesConfiguration : ICloneable
    {
        private readonly object _nodesConfigurationsLock;
        private readonly List<StaticNodeConfigurationEntry> _nodesConfigurations;

        public StaticNodesConfiguration()
        {
            _nodesConfigurationsLock = new object();
            // The starting capacity is 30 entries; the list still grows beyond it.
            _nodesConfigurations = new List<StaticNodeConfigurationEntry>(30);
        }

        /// <summary>
        /// Copies the list inside the lock, so later additions don't show up in a list already
        /// returned.
        /// </summary>
        public IReadOnlyList<StaticNodeConfigurationEntry> GetNodesConfigurations()
        {
            lock (_nodesConfigurationsLock)
            {
                return _nodesConfigurations.ToList();
            }
        }

        public void AddNodeConfiguration(StaticNodeConfigurationEntry entry)
        {
            lock (_nodesConfigurationsLock)
            {
                _nodesConfigurations.Add(entry);
            }
        }

        /// <summary>
        /// A null descriptor gives false. Only the nine descriptor types listed give true, and any
        /// other type falls through to false.
        /// </summary>
        public static bool IsCompatible(IValueDescriptor? valueDescriptor)
        {
            if (valueDescriptor == null)
            {
                return false;
            }

            return valueDescriptor.DescriptorType switch
            {
                DescriptorType.StringSelection => true, // special case - all values are string
                DescriptorType.Boolean => true,
                DescriptorType.Digital => true,
                DescriptorType.StringValue => true,
                DescriptorType.FloatValue => true,
                DescriptorType.ErrorMessage => true,
                DescriptorType.Counter => true,
                DescriptorType.PointOfTime => true,
                DescriptorType.Level => true,
                _ => false
            };
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// The entries are added one by one to a fresh instance, so the clone has its own list and
        /// lock.
        /// </summary>
        public StaticNodesConfiguration Clone()
        {
            var nodesConfigurations = GetNodesConfigurations();
            var clone = new StaticNodesConfiguration();
            foreach (var nodesConfiguration in nodesConfigurations)
            {
                clone.AddNodeConfiguration(nodesConfiguration);
            }

            return clone;
        }
    }
}
