/*
 * Carries the caller's permission and boiler configuration entries to
 * ComponentVisibilityUtil.IsComponentValueVisible. That method hides values needing a higher read
 * permission or not matching their group's configuration entry.
 */
using System.Collections.Generic;
using Communication.Common.Api.Requests;
using Communication.Legacy.ProtocolImpl;
using Permission = Communication.Common.Api.Requests.Permission;

namespace Communication.Legacy.Util
{
    internal class VisibilityCheckParams
    {
        public VisibilityCheckParams(
            Permission permission, 
            IReadOnlyList<BoilerConfigurationEntry> configurationCodes)
        {
            Permission = permission;
            ConfigurationCodes = configurationCodes;
        }

        public Permission Permission { get; }
        
        public IReadOnlyList<BoilerConfigurationEntry> ConfigurationCodes { get; }
    }
}
