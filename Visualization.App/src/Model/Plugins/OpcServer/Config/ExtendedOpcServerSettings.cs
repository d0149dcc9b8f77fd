using System;
using System.Collections.Generic;

using Plugin.OPC.Server.Configuration;

using Common;

namespace Visualization.App.Model.Plugins.OpcServer.Config
{
    /// <summary> 
    /// OPC server settings for App's settings reader.
    /// The constructor allows arguments of this type to always be non-null and contain actual data.
    /// </summary>
    internal class ExtendedOpcServerSettings
    {
        public IReadOnlyList<StaticNodeConfiguration> StaticNodeConfigurations { get; }
        
        /// <summary> The type of controller that was parsed. </summary>
        public BoilerControllerType? ControllerType { get; init; }
        
        
        public ExtendedOpcServerSettings(IReadOnlyList<StaticNodeConfiguration> staticNodeConfigurations)
        {
            // Null input becomes an empty list, so StaticNodeConfigurations is never null.
            StaticNodeConfigurations = staticNodeConfigurations ?? new List<StaticNodeConfiguration>(0);
        }

        /// <summary> Call site must null-check result. </summary>
        public StaticNodesConfiguration? ToStaticNodesConfigurationDto()
        {
            IReadOnlyList<StaticNodeConfiguration>? node = StaticNodeConfigurations;
            if (node is null || node.Count == 0)
            {
                return null;
            }

            var staticNodeConfiguration = new StaticNodesConfiguration();
            foreach (StaticNodeConfiguration nodeConfig in node)
            {
                string? assignedId = nodeConfig.AssignedId;
                if (string.IsNullOrWhiteSpace(assignedId))
                {
                    continue;
                }

                int position = nodeConfig.Position;
                // The double ranges are narrowed to float, so precision can be lost and very large
                // values can become infinity.
                var instrumentRangeMin = Convert.ToSingle(nodeConfig.InstrumentRangeMin);
                var instrumentRangeMax = Convert.ToSingle(nodeConfig.InstrumentRangeMax);
                
                var staticNodeConfigurationEntry = new StaticNodeConfigurationEntry(position, assignedId, instrumentRangeMin, instrumentRangeMax);
                
                staticNodeConfiguration.AddNodeConfiguration(staticNodeConfigurationEntry);
            }

            return staticNodeConfiguration;
        }
    }
}
