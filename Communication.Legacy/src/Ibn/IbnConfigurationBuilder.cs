/*
 * Assembles a flat, ordered list of line entries that describes a controller's setup. It draws on
 * four inputs: a menu tree (with its permission and language texts), the configuration codes and
 * the heating-time windows. Callers chain AddMenus, AddConfigurationCodes and AddHeatingTimes,
 * then call Build, which throws if any of the four inputs is missing. Build filters the menu tree
 * once, derives per-group captions and options from it, and shares that data between two sections.
 * Sections are appended in a fixed order: a configuration summary, menu values fetched live
 * through the supplied function, a [CONFIG] code table and a [TIMES] table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;

using Communication.Legacy.Caching;
using Communication.Legacy.Ibn.Data;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using Permission = Communication.Common.Api.Requests.Permission;
using AnalogOutputValue = Communication.Common.Values.Concrete.AnalogOutputValue;
using Logging;

using log4net;

namespace Communication.Legacy.Ibn
{
    /// <summary>
    /// Each Add method replaces the earlier input rather than merging with it, so the last call of
    /// each kind wins.
    /// </summary>
    internal sealed class IbnConfigurationBuilder
    {
        #region Private fields

        /// <summary>
        /// Stored in the result and used to choose which group-name table labels the [CONFIG] rows.
        /// </summary>
        private readonly BoilerControllerType _type;

        private readonly System.Globalization.CultureInfo _processingCulture;

        /// <summary>
        /// Returns the current value for a descriptor Id. A null result is logged, and the entry is
        /// added without a value.
        /// </summary>
        private readonly Func<string, IValue> _getValueFunction;

        private readonly ILog _logger;

        private IReadOnlyList<BoilerConfigurationEntry> _configurationCodes;

        private IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> _rootNode;

        private Permission _permission;

        private IReadOnlyDictionary<TextId, string> _languageFile;

        private IReadOnlyList<HeatingTimeListEntryReply> _heatingTimes;

        #endregion

        public IbnConfigurationBuilder(BoilerControllerType type, Func<string, IValue> requestValueFunction, ILog logger)
        {
            _type = type;
            _getValueFunction = requestValueFunction ?? throw new ArgumentNullException(nameof(requestValueFunction));

            // The German culture formats decimals with a comma (12.5 becomes 12,5) and supplies
            // the day names used in window captions.
            _processingCulture = new System.Globalization.CultureInfo("de-DE");

            // A null logger falls back to the default logger, whereas the value function is
            // mandatory.
            _logger = logger ?? Logger.Default();
        }

        public IbnConfigurationBuilder AddMenus(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> rootMenuNode, Permission forPermission, IReadOnlyDictionary<TextId, string> languageFile)
        {
            // Arguments are stored unchecked. A null tree or language file is reported only when
            // Build runs.
            _rootNode = rootMenuNode;
            _permission = forPermission;
            _languageFile = languageFile;

            return this;
        }

        public IbnConfigurationBuilder AddConfigurationCodes(IReadOnlyList<BoilerConfigurationEntry> configCodes)
        {
            _configurationCodes = configCodes;
            return this;
        }

        public IbnConfigurationBuilder AddHeatingTimes(IReadOnlyList<HeatingTimeListEntryReply> heatingTimes)
        {
            _heatingTimes = heatingTimes;
            return this;
        }

        public IbnConfiguration Build()
        {
            if (_rootNode == null)
            {
                throw new InvalidOperationException("Did not provide the menu tree for generating the IBN configuration!");
            }

            if (_languageFile == null)
            {
                throw new InvalidOperationException("Did not provide the language file for generating the IBN configuration!");
            }

            if (_configurationCodes == null)
            {
                throw new InvalidOperationException("Did not provide the configuration codes for generating the IBN configuration!");
            }

            if (_heatingTimes == null)
            {
                throw new InvalidOperationException("Did not provide the heating times for generating the IBN configuration!");
            }

            var resultEntries = new List<IbnFileMenuEntry>();
            // The visible tree is computed once and shared, so the summary, the group infos and
            // the menu section all see the same filtered nodes.
            var visibleTree = GetVisibleMenuTree();

            // Group infos feed both the summary section and the [CONFIG] table.
            var configInfo = BuildConfigurationCodeInfos(visibleTree);

            // The order of these calls is the order of lines in the output.
            BuildEnvironmentConfigurationInfoSection(resultEntries, configInfo);
            BuildMenuSection(resultEntries, visibleTree);
            BuildConfigCodesSection(resultEntries, configInfo);
            BuildHeatingTimesSection(resultEntries);

            resultEntries.TrimExcess();

            var result = new IbnConfiguration(resultEntries, _type);

            return result;
        }

        #region Private Methods

        private IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> GetVisibleMenuTree()
        {
            // Visibility depends on the configuration codes as well as the permission, so the
            // codes affect which menu nodes appear.
            var visibilityCheckParams = new VisibilityCheckParams(_permission, _configurationCodes);
            var visibleTree = MenuTreeUtil.GetVisibleTree(_rootNode, visibilityCheckParams);
            return visibleTree;
        }

        /// <summary>
        /// Walks the visible tree once and collects a caption and the option captions for each
        /// configuration group. A later node overwrites a group's caption, while options accumulate
        /// in traversal order, duplicates included.
        /// </summary>
        private IReadOnlyDictionary<int, ConfigCodeInfo> BuildConfigurationCodeInfos(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> visibleTree)
        {
            var result = new Dictionary<int, ConfigCodeInfo>();

            // Creates a group on first use, so captions and options can arrive in any order.
            ConfigCodeInfo findOrCreate(byte configurationGroup)
            {
                if (!result.TryGetValue(configurationGroup, out var group))
                {
                    group = new ConfigCodeInfo();
                    result.Add(configurationGroup, group);
                }

                return group;
            }

            visibleTree.Traverse((nodeVal, _) =>
            {
                var displayType = nodeVal.MenuEntry.DisplayType;
                var configurationGroup = nodeVal.MenuEntry.ConfigurationGroup;

                if (displayType == MenuEntryDisplayType.ConfigurationMenu)
                {
                    var config = findOrCreate(configurationGroup);
                    config.Caption = nodeVal.MenuEntry.Caption ?? string.Empty;
                }

                if (displayType == MenuEntryDisplayType.SelectionMenuOptions)
                {
                    // Four specific next-level numbers map to fixed groups. Any other number
                    // yields byte.MaxValue, which marks the node as unrelated, so it is skipped.
                    byte configGroup = nodeVal.MenuEntry.NextLevel switch
                    {
                        631 => 3,
                        641 => 4,
                        651 => 6,
                        661 => 7,
                        _ => byte.MaxValue,
                    };

                    if (configGroup != byte.MaxValue)
                    {
                        var config = findOrCreate(configGroup);
                        config.Caption = nodeVal.MenuEntry.Caption ?? string.Empty;
                    }
                }

                if (displayType == MenuEntryDisplayType.OptionsMenu || displayType == MenuEntryDisplayType.OptionsMenuIfNoConfiguration)
                {
                    // Here an unmapped level falls back to the entry's own configuration group, so
                    // every options node contributes an option somewhere.
                    byte configGroup = nodeVal.MenuEntry.CurrentLevel switch
                    {
                        631 => 3,
                        641 => 4,
                        651 => 6,
                        661 => 7,
                        _ => configurationGroup,
                    };

                    var config = findOrCreate(configGroup);
                    config.Options.Add(nodeVal.MenuEntry.Caption ?? string.Empty);
                }
            });

            result.TrimExcess();
            return result;
        }

        /// <summary>
        /// Emits lines in configuration-code order: a caption line per group, then one value line
        /// per option, or a single '-----' line when the group has no options. A code whose group
        /// has no info, or only a blank caption, produces nothing. A group listed twice is emitted
        /// twice.
        /// </summary>
        private void BuildEnvironmentConfigurationInfoSection(ICollection<IbnFileMenuEntry> entries, IReadOnlyDictionary<int, ConfigCodeInfo> configurationInfos)
        {
            foreach (var entry in _configurationCodes)
            {
                var configurationGroup = entry.Group;

                if (!configurationInfos.TryGetValue(configurationGroup, out var info))
                {
                    continue;
                }

                var caption = info.Caption ?? string.Empty;

                if (caption.Trim().Length == 0)
                {
                    continue;
                }

                entries.Add(
                    new IbnFileMenuEntry
                    {
                        Caption = caption,
                    });

                if (info.Options.Count == 0)
                {
                    var ibnValue = new IbnFileValueEntry
                    {
                        Caption = string.Empty,
                        ValueCaption = "-----",
                    };

                    entries.Add(ibnValue);
                    continue;
                }

                foreach (var options in info.Options)
                {
                    var ibnValue = new IbnFileValueEntry
                    {
                        Caption = string.Empty,
                        ValueCaption = options ?? string.Empty,
                    };

                    entries.Add(ibnValue);
                }
            }
        }

        /// <summary>
        /// Emits the visible menu below the root; the root node itself produces no line. Nodes with
        /// children become heading lines, and leaves of a supported category become value lines
        /// carrying their live value. Any other leaf becomes a plain caption line.
        /// </summary>
        private void BuildMenuSection(ICollection<IbnFileMenuEntry> entries, IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> visibleMenuTree)
        {
            foreach (var entry in visibleMenuTree.Children)
            {
                entry.Traverse((node, level) =>
                {
                    var valueDescriptor = node.Value.ValueDescriptor;
                    var menuEntry = node.Value.MenuEntry;

                    var caption = string.Empty;
                    
                    if (!string.IsNullOrEmpty(menuEntry.Caption))
                    {
                        caption = menuEntry.Caption;
                    }

                    if (node.Children.Count > 0)
                    {
                        // Dashes mark depth: a node reported at level 2 gets '---' before its
                        // caption.
                        var indents = new string('-', level + 1);
                        entries.Add(
                            new IbnFileMenuEntry
                            {
                                Caption = indents + " " + caption,
                            });

                        return true;
                    }

                    // ParamId is shown only as the internal id of module configuration entries;
                    // the value itself is fetched by the descriptor Id.
                    var valueId = menuEntry.ParamId;
                    
                    if (!TryGetMenuEntryWithoutValue(valueDescriptor, caption, valueId, out var newEntry))
                    {
                        var indents = new string('-', level + 1);
                        entries.Add(
                            new IbnFileMenuEntry
                            {
                                Caption = indents + " " + caption,
                            });

                        return false;
                    }

                    // Makes one value request per supported leaf. A null result still adds the
                    // entry, just without a value.
                    var value = _getValueFunction.Invoke(valueDescriptor.Id);
                    if (value != null)
                    {
                        AddValueToEntry(valueDescriptor, value, ref newEntry);
                    }
                    else
                    {
                        _logger.Warn("Failed to fetch value while generating IBN configuration.");
                    }

                    entries.Add(newEntry);

                    return true;
                });
            }
        }

        /// <summary>
        /// Creates the value-line skeleton for supported categories, with the unit text resolved
        /// from the language file; AddValueToEntry fills the value fields later. Returns false with
        /// a null entry for Undefined and for any category not listed.
        /// </summary>
        private bool TryGetMenuEntryWithoutValue(IValueDescriptor descriptor, string caption, ushort internalId, out IbnFileValueEntry newEntry)
        {
            var unit = string.Empty;
            if (descriptor.UnitTextId != null)
            {
                unit = descriptor.UnitTextId.ResolveText(_languageFile);
            }

            switch (descriptor.ValueCategory)
            {
                case ValueCategory.Temperature:
                case ValueCategory.Concentration:
                case ValueCategory.Pressure:
                case ValueCategory.Percentage:
                case ValueCategory.Voltage:
                case ValueCategory.YesNo:
                case ValueCategory.Time:
                    newEntry = new IbnFileValueEntry()
                    {
                        ValueCaption = caption,
                        Unit = unit,
                    };
                    break;

                // Only module configuration entries carry the internal id, which is formatted
                // independently of culture.
                case ValueCategory.ModuleConfiguration:
                    newEntry = new IbnFileValueEntry()
                    {
                        ValueCaption = caption,
                        Unit = unit,
                        InternalId = internalId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    };
                    break;

                case ValueCategory.Undefined: // Do not handle/skip
                default: // do not handle/skip all non-specified
                    newEntry = null;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Fills Value, and for some types Unit, using a format specific to the concrete value
        /// type. Unsupported types are logged, and the entry keeps whatever value it already had.
        /// </summary>
        private void AddValueToEntry(IValueDescriptor valueDescriptor, IValue value, ref IbnFileValueEntry entry)
        {
            // Looks up the option for a raw number and writes its language text into the Unit
            // field. A missing option or text is logged and leaves Unit unchanged.
            void AddStringSelectionValueIfPossible(StringSelectionValueDescriptor selectionDesc, int rawValue, IbnFileValueEntry ibnEntry)
            {
                if (!selectionDesc.PossibleValues.TryGetValue(rawValue, out var selectionOption))
                {
                    _logger.Warn("Did not find string selection option for the given raw value (out of range) while creating IBN configuration.");
                    return;
                }

                var textId = selectionOption.TextId as TextId;
                if (textId != null && _languageFile.TryGetValue(textId, out var str))
                {
                    ibnEntry.Unit = str;
                    return;
                }

                _logger.Warn("Did not find string selection option text while creating IBN configuration.");
            }

            if (value == null)
            {
                return;
            }

            switch (value)
            {
                case AnalogOutputValue analogValue:
                    // Formatted in the German culture, so 12.5 becomes '12,5' with the unit '%'.
                    entry.Value = analogValue.Value.ToString(_processingCulture);
                    entry.Unit = "%";
                    break;
                case BooleanValue boolValue:
                    // Value holds the digit and Unit the word, so true gives '1' and 'JA'.
                    entry.Value = boolValue.Value ? "1" : "0";
                    entry.Unit = boolValue.Value ? "JA" : "NEIN";
                    break;
                case DigitalValue digitalValue:
                    // Only the first tuple component decides the text.
                    entry.Value = digitalValue.Value.Item1 ? "EIN" : "AUS";
                    break;
                case ManualOperationValue manualOp:
                    entry.Value = manualOp.Value ? "EIN" : "AUS";
                    break;
                case FloatValue floatValue:
                    entry.Value = floatValue.Value.ToString(_processingCulture);
                    break;
                case IntValue intValue:
                    entry.Value = intValue.Value.ToString(_processingCulture);
                    if (valueDescriptor is StringSelectionValueDescriptor signedSelectionDesc)
                    {
                        // Values outside int range cannot be keys in the option table. They are
                        // logged, and the entry keeps only the numeric text.
                        if (intValue.Value < int.MinValue || intValue.Value > int.MaxValue)
                        {
                            _logger.Error($"[{nameof(IbnConfigurationBuilder)}.{nameof(AddValueToEntry)}] Cannot fit long value into int value: {intValue.Value}.");
                            break;
                        }

                        AddStringSelectionValueIfPossible(signedSelectionDesc, (int)intValue.Value, entry);
                    }

                    break;
                case UnsignedIntValue uIntValue:
                    entry.Value = uIntValue.Value.ToString(_processingCulture);
                    if (valueDescriptor is StringSelectionValueDescriptor unsignedSelectionDesc)
                    {
                        // Anything above int.MaxValue, such as 3000000000, is logged and left as a
                        // plain number.
                        if (uIntValue.Value > (ulong)int.MaxValue)
                        {
                            _logger.Error($"[{nameof(IbnConfigurationBuilder)}.{nameof(AddValueToEntry)}] Cannot fit uint value into int value: {uIntValue.Value}.");
                            break;
                        }

                        AddStringSelectionValueIfPossible(unsignedSelectionDesc, (int)uIntValue.Value, entry);
                    }

                    break;
                case IntTupleValue intTupleValue:
                    // Value shows the encoded number. Unit gets both option texts as 'first,
                    // second', but only when both components and both texts are found.
                    entry.Value = intTupleValue.EncodedValue.ToString(_processingCulture);

                    if (valueDescriptor is DoubleStringSelectionValueDescriptor doubleSelectionDesc)
                    {
                        var primaryValues = doubleSelectionDesc.PossibleValues;
                        var secondaryValues = doubleSelectionDesc.SecondPossibleValues;

                        var primaryValue = intTupleValue.Value.Item1;
                        var secondaryValue = intTupleValue.Value.Item2;

                        if (primaryValues.TryGetValue(primaryValue, out var primaryOption) && secondaryValues.TryGetValue(secondaryValue, out var secondaryOption))
                        {
                            const string separator = ", ";

                            var primaryOptionTextId = primaryOption.TextId as TextId;
                            var secondaryOptionTextId = secondaryOption.TextId as TextId;

                            if (primaryOptionTextId != null && secondaryOptionTextId != null && _languageFile.TryGetValue(primaryOptionTextId, out var firstText) && _languageFile.TryGetValue(secondaryOptionTextId, out var secondText))
                            {
                                entry.Unit = firstText + separator + secondText;
                                break;
                            }

                            _logger.Warn("Did not find string selection option (double string selection) text while creating IBN configuration.");
                            break;
                        }

                        _logger.Warn("Did not find string selection option (double string selection) for the given raw value (out of range) while creating IBN configuration.");
                    }

                    break;
                case ModuleConfigurationValue moduleValue:
                    // Module and port are joined by a dot, so module 2 and port 5 give '2.5'.
                    entry.Value = $"{moduleValue.Value.Module}.{moduleValue.Value.Port}";
                    entry.Unit = moduleValue.Value.ResolveSpecialCaseText();
                    break;
                case StringValue stringValue:
                    entry.Value = stringValue.Value;
                    break;
                case PointOfTimeValue time:
                    // The value is split by 60 into two zero-padded parts, so 125 becomes '02:05'.
                    var totalMin = time.Value;
                    var min = totalMin / 60;
                    var sec = totalMin % 60;
                    entry.Value = $"{min:D2}:{sec:D2}";
                    break;
                case TimeScheduleValue _:
                    // do not handle the value right now.
                    break;
                default:
                    _logger.Error($"[{nameof(IbnConfigurationBuilder)}.{nameof(AddValueToEntry)}] Value of type {value.GetType().Name} not supported.");
                    break;
            }
        }

        /// <summary>
        /// Appends two blank lines, the [CONFIG] marker and a header row whose fields carry the
        /// column titles. It then adds one row per configuration code, in input order. Unlike the
        /// summary section, every code gets a row, and InfoText stays null when the code's group
        /// has no collected info.
        /// </summary>
        private void BuildConfigCodesSection(ICollection<IbnFileMenuEntry> entries, IReadOnlyDictionary<int, ConfigCodeInfo> configurationInfos)
        {
            var headerEntry = new IbnFileValueEntry
            {
                Caption = "",
                InternalId = "Group",
                ValueCaption = "Configuration",
                Value = "Option",
            };

            entries.Add(new IbnFileMenuEntry { Caption = string.Empty });
            entries.Add(new IbnFileMenuEntry { Caption = string.Empty });
            entries.Add(new IbnFileMenuEntry { Caption = "[CONFIG]" });
            entries.Add(headerEntry);

            foreach (var entry in _configurationCodes)
            {
                var configGroup = entry.Group;
                // Produces a two-digit group label, so group 3 becomes 'Group03'.
                var groupText = configGroup.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);

                configurationInfos.TryGetValue(configGroup, out var info);

                // Code and options are widened to long for the hex formatting in the row.
                var ibnEntry = new IbnFileConfigurationCodeEntry
                {
                    Caption = GetConfigGroupName(entry.Group),
                    ConfigurationGroup = "Group" + groupText,
                    ConfigurationCode = Convert.ToInt64(entry.Code),
                    OptionCode = Convert.ToInt64(entry.Options),
                };

                if (info != null)
                {
                    var infoCaption = info.Caption ?? string.Empty;
                    ibnEntry.InfoText = infoCaption;
                }

                entries.Add(ibnEntry);
            }
        }

        /// <summary>
        /// Picks the name table by controller type: InstallerPcService uses one table and every
        /// other type uses the other. Groups missing from the chosen table are shown as 'N.V.'.
        /// </summary>
        private string GetConfigGroupName(int groupId)
        {
            var groupDefs = _type == BoilerControllerType.InstallerPcService
                                ? IbnConfigurationDefinitions.ConfigCodesSection.GroupNames.Sps4000GroupNames()
                                : IbnConfigurationDefinitions.ConfigCodesSection.GroupNames.Ltc3200GroupNames();

            if (!groupDefs.TryGetValue(groupId, out var groupName))
            {
                return "N.V.";
            }

            return groupName;
        }

        /// <summary>
        /// Appends a blank line, the [TIMES] marker and a header row, then one row per heating-time
        /// window in input order. Each row gets a three-digit id, so window 7 becomes 'Window007'.
        /// </summary>
        private void BuildHeatingTimesSection(ICollection<IbnFileMenuEntry> entries)
        {
            var headerEntry = new IbnFileHeatingTimeEntry
            {
                Caption = "",
                WindowId = "Window",
                Phase1 = "Phase1",
                Phase2 = "Phase2",
                Phase3 = "Phase3",
                Phase4 = "Phase4",
            };

            entries.Add(new IbnFileMenuEntry { Caption = string.Empty });
            entries.Add(new IbnFileMenuEntry { Caption = "[TIMES]" });
            entries.Add(headerEntry);

            foreach (var heatingTimeEntry in _heatingTimes)
            {
                var time = heatingTimeEntry;

                entries.Add(
                    new IbnFileHeatingTimeEntry
                    {
                        Caption = GetHeatingTimesWindowCaption(time.Id),
                        WindowId = "Window" + time.Id.ToString("D3", System.Globalization.CultureInfo.InvariantCulture),
                        Phase1 = GetHeatingTimePhaseString(time.Phase1),
                        Phase2 = GetHeatingTimePhaseString(time.Phase2),
                        Phase3 = GetHeatingTimePhaseString(time.Phase3),
                        Phase4 = GetHeatingTimePhaseString(time.Phase4),
                    });
            }
        }

        /// <summary>
        /// Builds a caption from the window id. Ids come in runs of seven days, and only the first
        /// id of each run (an id divisible by 7) carries a description; the others keep eight
        /// spaces.
        /// </summary>
        private string GetHeatingTimesWindowCaption(int windowId)
        {
            var description = "        ";
            // Each run of seven ids forms one group, and the ranges below renumber groups within
            // each category. For example, id 56 is group 8 and gives 'Heizkreis 1', while id 182
            // is group 26 and gives 'Puffer 1'.
            var groupId = windowId / 7;

            // Id 49 is group 7 and gives 'Boiler 8'. Ids divisible by 7 above 224 match no range
            // and keep the blank description.
            if (windowId % 7 == 0)
            {
                if (windowId <= 49)
                {
                    description = "Boiler " + (groupId + 1);
                }
                else if (windowId <= 175)
                {
                    description = "Heizkreis " + (groupId - 7);
                }
                else if (windowId <= 203)
                {
                    description = "Puffer " + (groupId - 25);
                }
                else if (windowId <= 210)
                {
                    description = "Kessel " + (groupId - 29);
                }
                else if (windowId <= 217)
                {
                    description = "Zirkulation " + (groupId - 30);
                }
                else if (windowId <= 224)
                {
                    description = "Differenzregler " + (groupId - 31);
                }
            }

            // Shifts the remainder so that 0 maps to Monday and 6 to Sunday, since DayOfWeek
            // numbers Sunday as 0. For example, id 13 has remainder 6 and gives Sunday.
            var dayType = (DayOfWeek)(((windowId % 7) + 1) % 7);

            // The day name is the German culture's shortest form, upper-cased.
            var dayName = this._processingCulture.DateTimeFormat.GetShortestDayName(dayType).ToUpperInvariant();
            var res = description + " " + dayName;
            return res;
        }

        /// <summary>
        /// A disabled phase shows a fixed dashed placeholder. An enabled phase is split by 60 into
        /// zero-padded parts, so start 390 and end 1320 give '06:30 - 22:00'.
        /// </summary>
        private string GetHeatingTimePhaseString(HeatingTimePhase phase)
        {
            if (!phase.IsEnabled)
                return "--:-- - --:--";

            var times = phase.StartTotalMinutes;
            var min1 = times / 60;
            var sec1 = times % 60;
            var min2 = phase.EndTotalMinutes / 60;
            var sec2 = phase.EndTotalMinutes % 60;

            return string.Format(this._processingCulture, "{0:D2}:{1:D2} - {2:D2}:{3:D2}", min1, sec1, min2, sec2);
        }

        #endregion

        /// <summary>
        /// Per-group accumulator filled by BuildConfigurationCodeInfos. Caption starts empty, and
        /// Options keeps every option caption in traversal order. ToString renders it as 'Caption:
        /// a, b'.
        /// </summary>
        private class ConfigCodeInfo
        {
            public string Caption { get; set; } = string.Empty;

            public List<string> Options { get; } = new();

            public override string ToString()
            {
                var result = new StringBuilder();
                result.Append(Caption);
                result.Append(": ");
                result.Append(string.Join(", ", Options));

                return result.ToString();
            }
        }
    }
}
