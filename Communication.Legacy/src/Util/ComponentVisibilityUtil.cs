using System.Linq;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Legacy.ProtocolImpl;
using Logging;

namespace Communication.Legacy.Util
{
    internal static class ComponentVisibilityUtil
    {
        public const int MENU_GROUP_ALWAYS_VISIBLE = 0xff;
        public const uint MENU_CODE_ALWAYS_VISIBLE = 0;

        public static bool IsComponentValueVisible(in IValueDescriptor descriptor, VisibilityCheckParams visibilityParams)
        {
            if (descriptor == null) 
            {
                Logger.Default().Error("[IsComponentValueVisible] Descriptor was null.");
                return false;
            }

            if (visibilityParams == null)
            {
                Logger.Default().Error("[IsComponentValueVisible] Visibility params was null.");
                return false;
            }
            
            var selectedPermission = visibilityParams.Permission;
            var configParams = visibilityParams.ConfigurationCodes;
            var valueRequiredPermission = descriptor.ReadPermission;

            // Permission levels are ordered; a value needing a higher level than selected is
            // hidden.
            if (valueRequiredPermission > selectedPermission)
            {
                return false;
            }

            var menuConf = descriptor.ConfigurationInfo;

            if (menuConf == null)
            {
                Logger.Default().Error("[IsComponentValueVisible] Menu configuration was null.");
                return false;
            }


            // All bits set, so values outside any configuration group, or whose group is missing
            // from the codes, match every code and option check below.
            BoilerConfigurationEntry currentGroupConfig = new BoilerConfigurationEntry
            {
                Code = uint.MaxValue,
                Options = uint.MaxValue,
                Group = MENU_GROUP_ALWAYS_VISIBLE
            };

            if (menuConf.ConfigurationGroup != MENU_GROUP_ALWAYS_VISIBLE && configParams.Any(x => x.Group == menuConf.ConfigurationGroup))
            {
                currentGroupConfig = configParams.First(x => x.Group == menuConf.ConfigurationGroup);
            }


            // Codes are bit masks; any shared bit counts as a match.
            var configurationCodeMatched = (currentGroupConfig.Code & menuConf.ConfigurationCode) != 0;

            if (configurationCodeMatched || menuConf.ConfigurationCode == MENU_CODE_ALWAYS_VISIBLE)
            {
                // OptionSet and OptionAnd each need at least one shared bit unless they are zero;
                // any shared OptionClear bit hides the value.
                if ((currentGroupConfig.Options & menuConf.OptionSet) > 0 || menuConf.OptionSet == 0)
                {
                    if ((currentGroupConfig.Options & menuConf.OptionAnd) > 0 || menuConf.OptionAnd == 0)
                    {
                        if ((currentGroupConfig.Options & menuConf.OptionClear) <= 0)
                        {
                            return true;
                        }
                    }
                }
            }


            // In very rare cases, there is an issue of the display types not being set correctly in the menu file.
            // This can happen if the type for the enumeration entries is set wrongly, resulting in the later
            // overwriting earlier entries if both types and levels are identical.
            // Since permission and configuration checks passed, we can assume that this is the case and return true if
            // the control id type of the value descriptor matches configuration menu.
            return configurationCodeMatched && UniqueIdUtil.TryGetFromUniqueId(descriptor.Id, out var idType, out var _) && idType == MenuEntryDisplayType.ConfigurationMenu;
        }
    }
}
