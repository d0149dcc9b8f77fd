/*
 * Holds the finished configuration export: a required, ordered list of line entries plus the
 * controller type it was built for. Consumers see its type as the Ibn configuration type.
 */
using System;
using System.Collections.Generic;

using Common;
using Communication.Common.Data.Configuration;

namespace Communication.Legacy.Ibn.Data
{
    public class IbnConfiguration : ISystemConfiguration
    {
        public ISystemConfiguration.ConfigurationType Type => ISystemConfiguration.ConfigurationType.Ibn;

        public BoilerControllerType? SourceControllerType { get; }

        public IReadOnlyList<IbnFileMenuEntry> ConfigurationEntries { get; }

        public IbnConfiguration(IReadOnlyList<IbnFileMenuEntry> entries, BoilerControllerType? sourceControllerType)
        {
            // A null list is rejected here, but an empty list is accepted.
            ConfigurationEntries = entries ?? throw new ArgumentNullException(nameof(entries));
            SourceControllerType = sourceControllerType;
        }
    }
}
