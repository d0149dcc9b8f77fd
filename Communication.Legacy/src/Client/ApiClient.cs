/*
 * Builds the connected boiler controller's value model from cached protocol metadata while
 * connecting. ConnectProcessReceivedData runs the steps in a fixed order and stops at the first
 * one that fails. First it pushes scaling information to the internal API. Next it generates the
 * value descriptor tree from menu, parameter and current-value entries if that tree is not cached.
 * Then it generates components from the tree if those are not cached. Finally it resolves value
 * references, sets up the plant name descriptor and refreshes the available values.
 * GetLanguageFileTexts merges caption, info, string parameter and unit texts into one id-keyed
 * dictionary. InitializeBoilerStatusValueDescriptors creates two fixed status descriptors. All of
 * these share _cacheDao, _internalApi, _context and _logger.
 */
using System.Diagnostics;
using Common.Util;
using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using Permission = Communication.Common.Api.Requests.Permission;
using log4net;

namespace Communication.Legacy.Client
{
    internal sealed partial class ApiClient : IApiClient, IBoilerApi, IBoilerTriggeredMessageCallback, IDisposable
    {
        /// <summary>
        /// Cancellation is checked only once, on entry, and is reported as Timeout; after that,
        /// only UpdateAvailableValuesList receives the token. Every other exit returns Failed or
        /// the code from the scaling step.
        /// </summary>
        private ConnectResultCode ConnectProcessReceivedData(BoilerControllerType type, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Timeout;
            }

            {
                // Requires both the current-value and parameter caches to be non-empty; its Failed
                // code is passed straight back to the caller.
                var result = CreateScalingInformationCache();
                if (result != ConnectResultCode.Success)
                {
                    return result;
                }
            }

            // String parameter texts must exist and be non-empty here, because they feed the tree
            // generator, the component generator and the plant name initialization below.
            if (!_cacheDao.HasStringParameterTexts() || !_cacheDao.TryGetStringParameterTexts(out var stringParameterTexts) || stringParameterTexts.Count == 0)
            {
                return ConnectResultCode.Failed;
            }

            TreeNode<ValueDescriptorLegacyWrapper>? rootNode;
            // On a cache hit, rootNode is the cached tree; otherwise it is regenerated and saved
            // in the branch below. In both cases it is used later for the plant name descriptor.
            if (!_cacheDao.HasValueDescriptors() || !_cacheDao.TryGetValueDescriptors(out rootNode) || rootNode.Children.Count == 0)
            {
                // Generate if missing
                _logger.Debug("Value descriptors cache not found.");

                // The three raw entry lists are re-read and rechecked here, since the tree cannot
                // be built if any of them is empty.
                if (!_cacheDao.TryGetMenuEntries(out var menuEntries) || menuEntries.Count == 0)
                {
                    _logger.Error("Menu entry cache was suddenly empty! (generating components)");
                    return ConnectResultCode.Failed;
                }
                if (!_cacheDao.TryGetParameterEntries(out var parameterEntries) || parameterEntries.Count == 0)
                {
                    _logger.Error("Parameter entries cache was suddenly empty! (generating components)");
                    return ConnectResultCode.Failed;
                }
                if (!_cacheDao.TryGetCurrentValueEntries(out var currentValueEntries) || currentValueEntries.Count == 0)
                {
                    _logger.Error("Current value entries cache was suddenly empty! (generating components)");
                    return ConnectResultCode.Failed;
                }

                // Remove obsolete ones
                _logger.Debug("Generating value descriptors...");
                // Only the menu list is filtered for obsolete display types; the parameter and
                // current-value lookups keep all their entries.
                var menuListEntries = menuEntries.Where(x => !x.DisplayType.IsObsolete()).ToList();
                // DistinctBy keeps the first entry for each Id, so ToDictionary cannot throw on a
                // repeated Id. For example, two entries with Id 5 leave only the first one in the
                // dictionary.
                var parameterEntriesDict = parameterEntries.DistinctBy(x => x.Id).ToDictionary(x => x.Id, x => x);
                var currentValueEntriesDict = currentValueEntries.DistinctBy(x => x.Id).ToDictionary(x => x.Id, x => x);

                // Generate counter type lookup table, if supported
                var counterTypes = _internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.GetInternalCounter, false) ? _internalApi.GetCurrentCounterLookupTableInformation() : null;

                // Generate new tree
                var treeGenerator = new MenuTreeUtil(_context);
                // counterTypes is null when the controller does not support the internal counter
                // command. The tree is built with the context's controller type, while the
                // component step below uses the type argument.
                rootNode = treeGenerator.GenerateFullMenuTree(menuListEntries, _context.BoilerControllerType, parameterEntriesDict, currentValueEntriesDict, stringParameterTexts, counterTypes);

                // Validate result and save to cache
                if (rootNode == null)
                {
                    _logger.Fatal("Generated value descriptors were null!");
                    return ConnectResultCode.Failed;
                }
                // Once saved, later connects take the cache-hit path above. The component step
                // also reads the tree back from the cache rather than using rootNode directly.
                if (!_cacheDao.TrySetValueDescriptors(rootNode))
                {
                    _logger.Error("Failed to save generated value descriptors!");
                    return ConnectResultCode.Failed;
                }
            }
            // Menu entries are fetched again because the earlier variable exists only inside the
            // generation branch; the plant name step below needs them on both paths.
            if (!_cacheDao.TryGetMenuEntries(out var menuListEntriesReply) || menuListEntriesReply.Count == 0)
            {
                _logger.Error("Menu entry cache was suddenly empty! (preparing to initialize name value)");
                return ConnectResultCode.Failed;
            }

            // Components are rebuilt only when their cache is missing or empty. A cached component
            // list is reused even if the tree was just regenerated.
            if (!_cacheDao.HasComponents() || !_cacheDao.TryGetComponents(out var components) || components.Count == 0)
            {
                _logger.Debug("Generating menu tree and components.");

                // Get value descriptors
                if (!_cacheDao.TryGetValueDescriptors(out var valueDescriptors) || valueDescriptors.Children.Count == 0)
                {
                    _logger.Error("Value descriptors cache was suddenly empty! (generating components)");
                    return ConnectResultCode.Failed;
                }

                // Generate components
                var componentUtil = new ComponentUtil(_context);
                // Uses the controller type passed to this method and the same string parameter
                // texts that were checked above.
                components = componentUtil.GetComponentsFromTree(valueDescriptors, type, stringParameterTexts);

                // Find (value) references (and update captions)
                ValueDescriptorUtil.UpdateFullQualifiedCaptionTextIds(components);

                // Save to cache
                if (!_cacheDao.TrySetComponents(components))
                {
                    _logger.Error("Failed to save generated components!");
                    return ConnectResultCode.Failed;
                }
            }

            // Reference resolution runs on every connect, for both cached and freshly generated
            // components.
            _context.ResolveValueReferences(components);

            // Get boiler plant name value
            InitializeBoilerPlantNameValueDescriptor(rootNode, menuListEntriesReply, stringParameterTexts);

            // Get available values
            if (!UpdateAvailableValuesList(cancellationToken))
            {
                _logger.Error("Failed to update available values list!");
                return ConnectResultCode.Failed;
            }

            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Creates one scaling record per current-value entry and one per parameter entry, each
        /// carrying its category, scale and decimal places. For example, 3 current values and 2
        /// parameters give a list of 5 records, with capacity reserved up front.
        /// </summary>
        private ConnectResultCode CreateScalingInformationCache()
        {
            // Fetch meta-data
            if (!_cacheDao.HasCurrentValuesEntries() || !_cacheDao.TryGetCurrentValueEntries(out var currentValueInformation) || currentValueInformation == null || currentValueInformation.Count == 0)
            {
                _logger.Error("Current values meta-info cache was unexpected empty, while creating scaling information.");
                return ConnectResultCode.Failed;
            }
            if (!_cacheDao.HasParameterEntries() || !_cacheDao.TryGetParameterEntries(out var parameterInformation) || parameterInformation == null || parameterInformation.Count == 0)
            {
                _logger.Error("Parameter values meta-info cache was unexpected empty, while creating scaling information.");
                return ConnectResultCode.Failed;
            }

            // Create mapping structures
            var mapped = new List<RawValueScalingInformation>(currentValueInformation.Count + parameterInformation.Count);
            // Current values are added before parameters. The category tag keeps apart a current
            // value and a parameter that share the same Id.
            mapped.AddRange(currentValueInformation.Select(tmp => new RawValueScalingInformation(tmp.Id, RawValueScalingInformation.Category.CurrentValue, tmp.Scale, tmp.DecimalPlaces)));
            mapped.AddRange(parameterInformation.Select(tmp => new RawValueScalingInformation(tmp.Id, RawValueScalingInformation.Category.Parameter, tmp.Scale, tmp.DecimalPlaces)));

            // Apply to protocol converter
            _internalApi.SetValueConversionInformation(mapped);

            if (mapped.Count == 0)
            {
                _logger.Error("Empty scaling information. Cannot proceed.");
                return ConnectResultCode.Failed;
            }

            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Returns false, with an empty result, as soon as any required cache is missing. Unit
        /// texts are required only when the context reports unit list support; otherwise an empty
        /// list stands in, so that loop adds nothing.
        /// </summary>
        private bool GetLanguageFileTexts(out Dictionary<TextId, string?> result)
        {
            result = new Dictionary<TextId, string?>();

            // Get dependencies
            if (!_cacheDao.HasMenuEntries() || !_cacheDao.TryGetMenuEntries(out var menuEntries))
            {
                _logger.Error("Menu entries cache was unexpected empty");
                return false;
            }
            if (!_cacheDao.HasInfoTexts() || !_cacheDao.TryGetInfoTexts(out var infoTexts))
            {
                _logger.Error("Info texts cache was unexpected empty");
                return false;
            }
            if (!_cacheDao.HasStringParameterTexts() || !_cacheDao.TryGetStringParameterTexts(out var stringParameterTexts))
            {
                _logger.Error("String parameter texts cache was unexpected empty");
                return false;
            }
            List<UnitTextsListEntryReply> unitTexts;
            if (_context.IsUnitListsSupported)
            {
                if (!_cacheDao.HasUnitTexts() || !_cacheDao.TryGetUnitTexts(out unitTexts))
                {
                    _logger.Error("Unit texts cache was unexpected empty");
                    return false;
                }
            }
            else
            {
                unitTexts = new List<UnitTextsListEntryReply>();
            }

            // Components are needed to decide which menu captions are kept.
            if (!_cacheDao.TryGetComponents(out var components))
            {
                _logger.Error("Components cache was unexpected empty!");
                return false;
            }

            // Insert texts
            var allowedTextIds = components.Select(x => x.Values).SelectMany(x => x.Flatten()).Select(x => x.Id);
            // Status ids are added to the value ids taken from all flattened component value
            // trees.
            var statusTextIds = components.Where(x => x.Status?.Id != null).Select(x => x.Status!.Id);
            // The merged ids are deduplicated into a list; each Contains call below scans that
            // list linearly.
            var allowedTextIdsList = allowedTextIds.Concat(statusTextIds).Distinct().ToList();

            // Setup capacity
            result.EnsureCapacity(menuEntries.Count + infoTexts.Count + stringParameterTexts.Count + unitTexts.Count);

            // Add menu caption texts
            foreach (var menuCaptionEntry in menuEntries)
            {
                // A caption id comes from the menu entry's ListIndex, so entries sharing a
                // ListIndex map to the same key.
                var captionId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.Caption, menuCaptionEntry.ListIndex);

                // The first text stored for a key wins. A later duplicate with different trimmed
                // text, compared with invariant culture, is only logged and then skipped; the same
                // rule applies in each loop below.
                if (result.ContainsKey(captionId) == true)
                {
                    // Ensure that texts are equal, if key was already present
                    if (!result[captionId]!.Trim().Equals(menuCaptionEntry.Caption.Trim(), StringComparison.InvariantCulture))
                    {
                        _logger.Warn($"Received duplicate caption text id with different values: '{result[captionId]!.Trim()}', '{menuCaptionEntry.Caption.Trim()}'");
                    }
                    continue;
                }

                // Only add, if id is/was supported
                var uniqueId = UniqueIdUtil.GetUniqueId(menuEntries.First(x => x.ListIndex == menuCaptionEntry.ListIndex));
                // A caption is stored only if the unique id of the first menu entry with this
                // ListIndex is among the component and status ids.
                if (allowedTextIdsList.Contains(uniqueId))
                {
                    result.Add(captionId, menuCaptionEntry.Caption);
                }
            }

            // Add info texts
            foreach (var infoText in infoTexts)
            {
                // Info texts are not filtered against the allowed ids; every distinct id is added.
                var infoTextId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.InfoText, infoText.Id);

                if (result.ContainsKey(infoTextId) == true)
                {
                    // Ensure that texts are equal, if key was already present
                    if (!result[infoTextId]!.Trim().Equals(infoText.Text.Trim(), StringComparison.InvariantCulture))
                    {
                        _logger.Warn($"Received duplicate info text id with different values: '{result[infoTextId]!.Trim()}', '{infoText.Text.Trim()}'");
                    }
                    continue;
                }

                result.Add(infoTextId, infoText.Text);
            }

            // Add string parameter texts
            foreach (var stringParameterText in stringParameterTexts)
            {
                // The key combines the list id and the value id, so one value id can carry
                // different texts in different lists.
                var stringParameterTextId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, stringParameterText.ListId, stringParameterText.ValueId);

                if (result.ContainsKey(stringParameterTextId) == true)
                {
                    // Ensure that texts are equal, if key was already present
                    if (!result[stringParameterTextId]!.Trim().Equals(stringParameterText.Text.Trim(), StringComparison.InvariantCulture))
                    {
                        _logger.Warn($"Received duplicate string parameter text id with different values: '{result[stringParameterTextId]!.Trim()}', '{stringParameterText.Text.Trim()}'");
                    }
                    continue;
                }

                result.Add(stringParameterTextId, stringParameterText.Text);
            }

            // Add unit texts
            foreach (var unitText in unitTexts)
            {
                // Unit text keys are built from the unit entry's Id.
                var unitTestId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.UnitText, unitText.Id);

                if (result.ContainsKey(unitTestId) == true)
                {
                    // Ensure that texts are equal, if key was already present
                    if (!result[unitTestId]!.Trim().Equals(unitText.Text.Trim(), StringComparison.InvariantCulture))
                    {
                        _logger.Warn($"Received duplicate unit text id with different values: '{result[unitTestId]!.Trim()}', '{unitText.Text.Trim()}'");
                    }
                    continue;
                }

                result.Add(unitTestId, unitText.Text);
            }

            // Add special unit texts
            if (!allowedTextIdsList.Contains("reserved_unit_percentage"))
            {
                // The fixed "%" text is added under the reserved percentage id only when that id
                // is absent from the allowed component ids.
                result.Add((TextId)"reserved_unit_percentage", "%");
            }

            // Releases the capacity reserved for entries that were skipped as duplicates or
            // filtered out as captions.
            result.TrimExcess();

            return true;
        }

        /// <summary>
        /// Creates the plant and boiler status descriptors with identical settings apart from their
        /// id and text id. Both are non-overridable, writable only by SuperUser, readable with no
        /// permission and always visible. Each uses one app resource text id for both its caption
        /// and its info text, and each is stored in its own property.
        /// </summary>
        private void InitializeBoilerStatusValueDescriptors()
        {
            IValueDescriptorWritable boilerPlantStatusValue = new IntStringPairValueDescriptor("boiler_plant_status");
            boilerPlantStatusValue.ValueCategory = ValueCategory.Status;
            boilerPlantStatusValue.IsOverridable = false;
            boilerPlantStatusValue.WritePermission = Permission.SuperUser;
            boilerPlantStatusValue.ReadPermission = Permission.None;
            var statusTextId = new AppResourceTextId("TXT_BOILER_PLANT_STATUS");
            boilerPlantStatusValue.CaptionTextId = statusTextId;
            boilerPlantStatusValue.InfoTextId = statusTextId;
            boilerPlantStatusValue.ConfigurationInfo = ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo();
            BoilerPlantStatusValue = boilerPlantStatusValue;

            IValueDescriptorWritable boilerStatusValue = new IntStringPairValueDescriptor("boiler_status");
            boilerStatusValue.ValueCategory = ValueCategory.Status;
            boilerStatusValue.IsOverridable = false;
            boilerStatusValue.WritePermission = Permission.SuperUser;
            boilerStatusValue.ReadPermission = Permission.None;
            statusTextId = new AppResourceTextId("TXT_BOILER_STATUS");
            boilerStatusValue.CaptionTextId = statusTextId;
            boilerStatusValue.InfoTextId = statusTextId;
            boilerStatusValue.ConfigurationInfo = ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo();
            BoilerStatusValue = boilerStatusValue;
        }
    }
}
