/*
 * Turns value descriptors into Opc.UaFx nodes. A component becomes an object or folder node, and
 * every other value becomes a typed variable node picked by the descriptor's runtime type. Each
 * created node gets a localized display name and description, an OpcNodeMetaInfo tag and no write
 * access. Node names come from the language resolver and fall back to the descriptor id, and every
 * lookup uses the cache key given at construction. The factory also lists the custom data type
 * nodes that the node manager registers, and it builds numbered placeholder nodes that stay out of
 * service until they are mapped.
 */
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Plugin;
using Logging;
using Opc.UaFx;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.EventTypes;
using Plugin.OPC.Server.Util;

namespace Plugin.OPC.Server.Nodes
{
    internal class OpcNodeFactory
    {
        private readonly IValueConversionUtil _valueConversionUtil;
        private readonly ILanguageFileResolver _languageFile;
        /// <summary>
        /// This key is passed on every language file lookup together with the text id.
        /// </summary>
        private readonly CacheKey _cacheKey;

        public OpcNodeFactory(ILanguageFileResolver languageFile, CacheKey cacheKey,
            IValueConversionUtil valueConversionUtil)
        {
            _languageFile = languageFile ?? throw new ArgumentNullException(nameof(languageFile));
            _valueConversionUtil = valueConversionUtil ?? throw new ArgumentNullException(nameof(valueConversionUtil));
            _cacheKey = cacheKey;
        }

        /// <summary>
        /// Lazily yields new data type node instances on each enumeration, grouped as module
        /// configuration, time schedule, error and error log, then machine event types. The node
        /// manager yields these before its root folder.
        /// </summary>
        public static IEnumerable<IOpcNode> GetCustomDataTypeNodes()
        {
            #region $ModuleConfiguration

            yield return new OpcDataTypeNode<ModuleConfiguration>();
            yield return new OpcDataTypeNode<DataTypes.ValueMode>();
            yield return new OpcDataTypeNode<Digital>();

            #endregion

            #region $TimeSchedule

            yield return new OpcDataTypeNode<TimeScheduleFrame>();
            yield return new OpcDataTypeNode<DayTimeSchedule>();
            yield return new OpcDataTypeNode<PointOfTime>();

            #endregion

            #region $Error + $ErrorLog

            yield return new OpcDataTypeNode<ErrorGroup>();
            yield return new OpcDataTypeNode<ErrorSeverity>();
            yield return new OpcDataTypeNode<Error>();

            yield return new OpcDataTypeNode<ErrorLogEventFlags>();
            yield return new OpcDataTypeNode<ErrorLogEventNode>();

            #endregion

            #region $MachineEvent

            yield return new OpcDataTypeNode<MachineEventCode>();
            yield return new OpcDataTypeNode<MachineEventNode>();

            #endregion
        }

        /// <summary>
        /// A component descriptor gives an object node when it is a Component, otherwise a folder.
        /// Any other descriptor goes through the type switch in CreateOpcValueNode.
        /// </summary>
        public IOpcNode? CreateOpcNode(IValueDescriptor descriptor, IOpcNode parent)
        {
            var name = GetNodeName(descriptor);

            IOpcNode? componentNode;
            if (descriptor.ValueCategory == ValueCategory.Component)
            {
                if (descriptor is Component)
                {
                    componentNode = new OpcObjectNode(parent, name);
                }
                else
                {
                    componentNode = new OpcFolderNode(parent, name);
                }
            }
            else
            {
                componentNode = CreateOpcValueNode(parent, name, descriptor);
            }

            // A null result from an unsupported descriptor type skips the property setup and is
            // returned to the caller unchanged.
            if (componentNode != null)
            {
                SetCommonNodeProperties(componentNode, descriptor);
            }

            return componentNode;
        }

        /// <summary>
        /// Builds a read-only folder with amount child placeholders named by prefix plus a 1-based
        /// index. For example, prefix "Value" and amount 3 give Value1, Value2 and Value3 with
        /// positions 1, 2 and 3. Invalid arguments throw before any node is created.
        /// </summary>
        public IOpcNode CreateStaticNodes(string rootNodeName, string subNodePrefix, int amount, IOpcNode parent)
        {
            if (string.IsNullOrEmpty(rootNodeName))
            {
                throw new ArgumentException("Empty root node name is not allowed.", nameof(rootNodeName));
            }

            if (string.IsNullOrEmpty(subNodePrefix))
            {
                throw new ArgumentException("Empty sub node prefix is not allowed.", nameof(subNodePrefix));
            }

            if (amount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "Only values greater 0 are allowed!");
            }

            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            var rootNode = new OpcFolderNode(parent, rootNodeName)
            {
                WriteAccess = OpcAttributeWriteAccess.None,
                UserWriteAccess = OpcAttributeWriteAccess.None
            };

            // The loop starts at 1 so the same index serves as the name suffix and as the node's
            // Position.
            for (var i = 1; i <= amount; ++i)
            {
                var itemNodeName = subNodePrefix + i;

                // not allowed to write to such nodes
                var variableNode = new OpcStaticMappedValueNode(rootNode, itemNodeName, i)
                {
                    WriteAccess = OpcAttributeWriteAccess.None,
                    UserWriteAccess = OpcAttributeWriteAccess.None,
                    Tag = new StaticOpcNodeMetaInfo(),
                };

                // Each placeholder is attached under rootNode through the parent passed to its
                // constructor. It starts as BadOutOfService, and its StaticOpcNodeMetaInfo tag is
                // the one that ApplyAssignment and Reset later cast to.
                variableNode.Status.Update(OpcStatusCode.BadOutOfService);
            }

            return rootNode;
        }

        #region Helper Methods

        /// <summary>
        /// Prefers the localized caption. When that is null, empty or whitespace, the descriptor Id
        /// is used instead. Both paths go through FixInvalidCharacters with the same arguments and
        /// then Trim. Here the lookup runs even when CaptionTextId is null, unlike in
        /// SetCommonNodeProperties.
        /// </summary>
        private string GetNodeName(IValueDescriptor descriptor)
        {
            var text = _languageFile.GetString(descriptor.CaptionTextId, _cacheKey);
            if (string.IsNullOrWhiteSpace(text))
            {
                text = OpcPathUtil.FixInvalidCharacters(descriptor.Id, false, 50);
            }
            else
            {
                text = OpcPathUtil.FixInvalidCharacters(text, false, 50);
            }

            return text.Trim();
        }

        /// <summary>
        /// Display name and description are replaced only when the localized text is non-empty;
        /// otherwise the node keeps the values it got at construction. The Tag is always replaced,
        /// overwriting any tag set before this call.
        /// </summary>
        private void SetCommonNodeProperties(IOpcNode node, IValueDescriptor descriptor)
        {
            var displayName = string.Empty;
            if (descriptor.CaptionTextId != null)
            {
                displayName = _languageFile.GetString(descriptor.CaptionTextId, _cacheKey);
            }

            if (!string.IsNullOrEmpty(displayName))
            {
                node.DisplayName = displayName;
            }

            var description = string.Empty;
            if (descriptor.InfoTextId != null)
            {
                description = _languageFile.GetString(descriptor.InfoTextId, _cacheKey);
            }

            if (!string.IsNullOrEmpty(description))
            {
                node.Description = description;
            }

            // NodeManager.IsNodeAccessible reads this tag for visibility, and ApplyAssignment
            // reads it to find the descriptor of a mapped node.
            node.Tag = new OpcNodeMetaInfo(descriptor);
            node.WriteAccess = OpcAttributeWriteAccess.None;
            node.UserWriteAccess = OpcAttributeWriteAccess.None;
        }


        private IOpcNode? CreateOpcValueNode(IOpcNode parent, string name, IValueDescriptor descriptor)
        {
            // Switch arms are tested top to bottom, so a descriptor matching more than one type
            // pattern takes the first arm that matches. Any type not listed yields null.
            var target = descriptor switch
            {
                IntValueDescriptor intValueDescriptor => CreateIntegerValueNode(parent, name, intValueDescriptor),
                UnsignedIntValueDescriptor unsignedIntValueDescriptor => CreateUnsignedIntegerValueNode(parent, name,
                    unsignedIntValueDescriptor),
                FloatValueDescriptor floatValueDescriptor => CreateFloatValueNode(parent, name, floatValueDescriptor),
                AnalogOutputValueDescriptor floatValueDescriptor => CreateAnalogOutputValueNode(parent, name,
                    floatValueDescriptor),
                ManualOperationValueDescriptor digitalValueDescriptor =>
                    CreateDigitalValueNode(parent, name, digitalValueDescriptor),
                DigitalValueDescriptor digitalValueDescriptor => CreateDigitalValueNode(parent, name,
                    digitalValueDescriptor),
                BooleanValueDescriptor booleanValueDescriptor => CreateBooleanValueNode(parent, name,
                    booleanValueDescriptor),
                ModuleConfigurationValueDescriptor moduleConfigurationValueDescriptor =>
                    CreateModuleConfigurationValueNode(parent, name, moduleConfigurationValueDescriptor),
                StringSelectionValueDescriptor stringSelectionValueDescriptor => CreateStringSelectionValueNode(parent,
                    name, stringSelectionValueDescriptor),
                StringValueDescriptor stringValueDescriptor =>
                    CreateStringValueNode(parent, name, stringValueDescriptor),
                TimeScheduleValueDescriptor timeScheduleValueDescriptor => CreateTimeScheduleValueNode(parent, name,
                    timeScheduleValueDescriptor),
                PointOfTimeValueDescriptor pointOfTimeValueDescriptor => CreatePointOfTimeValueNode(parent, name,
                    pointOfTimeValueDescriptor),
                IntStringPairValueDescriptor stringValueDescriptor =>
                    CreateStringValueNode(parent, name, stringValueDescriptor),
                DateTimeValueDescriptor dateTimeValueDescriptor => CreateDateTimeValueNode(parent, name,
                    dateTimeValueDescriptor),
                _ => null
            };
            return target;
        }

        private IOpcNode CreateIntegerValueNode(IOpcNode parent, string name,
            IntValueDescriptor intValueDescriptor)
        {
            // Signed integers are held as long with OpcDataType.Integer, plus an engineering unit
            // when the descriptor has a unit text id.
            var itemNode = new OpcAnalogItemNode<long>(parent, name)
            {
                DataType = OpcDataType.Integer,
                EngineeringUnit = GetEngineeringUnit(intValueDescriptor)
            };

            return itemNode;
        }

        private IOpcNode CreateUnsignedIntegerValueNode(IOpcNode parent, string name,
            UnsignedIntValueDescriptor unsignedIntValueDescriptor)
        {
            // Unsigned integers also use long as the value type, but advertise
            // OpcDataType.UInteger.
            var itemNode = new OpcAnalogItemNode<long>(parent, name)
            {
                DataType = OpcDataType.UInteger,
                EngineeringUnit = GetEngineeringUnit(unsignedIntValueDescriptor)
            };

            return itemNode;
        }

        private IOpcNode CreateFloatValueNode(IOpcNode parent, string name,
            FloatValueDescriptor floatValueDescriptor)
        {
            // ValuePrecision comes from the descriptor's Decimals, and ApplyAssignment copies it
            // to any static node mapped onto this one.
            var floatNode = new OpcAnalogItemNode<float>(parent, name)
            {
                DataType = OpcDataType.Float,
                EngineeringUnit = GetEngineeringUnit(floatValueDescriptor),
                ValuePrecision = floatValueDescriptor.Decimals,
            };

            return floatNode;
        }

        private IOpcNode CreateAnalogOutputValueNode(IOpcNode parent, string name,
            AnalogOutputValueDescriptor floatValueDescriptor)
        {
            // Analog outputs are exposed as long values with OpcDataType.Integer, like signed
            // integers.
            var itemNode = new OpcAnalogItemNode<long>(parent, name)
            {
                DataType = OpcDataType.Integer,
                EngineeringUnit = GetEngineeringUnit(floatValueDescriptor)
            };

            return itemNode;
        }

        private IOpcNode CreateBooleanValueNode(IOpcNode parent, string name,
            BooleanValueDescriptor booleanValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<bool>(parent, name)
            {
                DataType = OpcDataType.Bool
            };

            return variableNode;
        }

        private IOpcNode CreateDigitalValueNode(IOpcNode parent, string name,
            DigitalValueDescriptor digitalValueDescriptor)
        {
            // Digital and manual operation descriptors both produce a Digital variable typed as
            // DigitalState.
            var variableNode = new OpcDataVariableNode<Digital>(parent, name)
            {
                DataType = OpcDataType.DigitalState
            };

            return variableNode;
        }

        private IOpcNode CreateDigitalValueNode(IOpcNode parent, string name,
            ManualOperationValueDescriptor digitalValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<Digital>(parent, name)
            {
                DataType = OpcDataType.DigitalState
            };

            return variableNode;
        }

        private IOpcNode CreateModuleConfigurationValueNode(IOpcNode parent, string name,
            ModuleConfigurationValueDescriptor moduleConfigurationValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<ModuleConfiguration>(parent, name)
            {
                DataType = OpcDataType.DigitalState
            };

            return variableNode;
        }

        private IOpcNode CreateStringSelectionValueNode(IOpcNode parent, string name,
            StringSelectionValueDescriptor stringSelectionValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<string>(parent, name)
            {
                DataType = OpcDataType.String
            };

            return variableNode;
        }

        private IOpcNode CreateStringValueNode(IOpcNode parent, string name,
            StringValueDescriptor stringValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<string>(parent, name)
            {
                DataType = OpcDataType.String
            };

            return variableNode;
        }

        private IOpcNode CreateStringValueNode(IOpcNode parent, string name,
            IntStringPairValueDescriptor stringValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<string>(parent, name)
            {
                DataType = OpcDataType.String
            };

            return variableNode;
        }

        private IOpcNode CreateDateTimeValueNode(IOpcNode parent, string name,
            DateTimeValueDescriptor dateTimeValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<DateTime>(parent, name)
            {
                DataType = OpcDataType.DateTime
            };

            return variableNode;
        }

        private IOpcNode CreateTimeScheduleValueNode(IOpcNode parent, string name,
            TimeScheduleValueDescriptor timeScheduleValueDescriptor)
        {
            // A time schedule becomes a folder with one DayTimeSchedule child per day. A legacy
            // descriptor gets one child for each entry in its TimeWindows, tagged with a
            // descriptor built from that window. Any other schedule descriptor gets one child for
            // each weekday value the helper returns, tagged with the whole descriptor and the
            // target day.
            var folderNode = new OpcFolderNode(parent, name);

            if (timeScheduleValueDescriptor is TimeScheduleValueDescriptorLegacy legacyDescriptor)
            {
                foreach (var window in legacyDescriptor.TimeWindows)
                {
                    // The child's name is the day converted to text by the value conversion util,
                    // so it depends on that util's formatting.
                    var dayAsString = _valueConversionUtil.ToString(window.Day);
                    var variableNode = new OpcDataVariableNode<DayTimeSchedule>(folderNode, dayAsString)
                    {
                        Tag = new OpcNodeMetaInfoTimeSchedule(legacyDescriptor.GetTimeWindowAsDescriptor(window),
                            window.Day),
                        DataType = OpcDataType.DigitalState
                    };
                }
            }
            else
            {
                // The weekday children are created in the order the helper returns, starting from
                // Monday as requested.
                var weekDays = EnumExtensions.GetEnumValuesStartingWith(DayOfWeek.Monday);
                foreach (var targetDay in weekDays)
                {
                    var dayAsString = _valueConversionUtil.ToString(targetDay);
                    var variableNode = new OpcDataVariableNode<DayTimeSchedule>(folderNode, dayAsString)
                    {
                        Tag = new OpcNodeMetaInfoTimeSchedule(timeScheduleValueDescriptor, targetDay),
                        DataType = OpcDataType.DigitalState
                    };
                }
            }

            return folderNode;
        }

        private IOpcNode CreatePointOfTimeValueNode(IOpcNode parent, string name,
            PointOfTimeValueDescriptor pointOfTimeValueDescriptor)
        {
            var variableNode = new OpcDataVariableNode<PointOfTime>(parent, name)
            {
                DataType = OpcDataType.DigitalState
            };

            return variableNode;
        }

        #endregion

        #region Helper

        /// <summary>
        /// Returns null when there is no descriptor or no unit text id. A null lookup result
        /// becomes an empty unit name. A negative UnitId creates a name-only unit; otherwise the id
        /// is included. For example, UnitId -1 gives a name-only unit, and UnitId 0 gives unit 0
        /// with the name.
        /// </summary>
        private OpcEngineeringUnitInfo? GetEngineeringUnit(IValueDescriptor? valueDescriptor)
        {
            if (valueDescriptor?.UnitTextId == null)
            {
                return null;
            }

            var engineeringUnitTextId = valueDescriptor.UnitTextId;
            var unitName = _languageFile.GetString(engineeringUnitTextId, _cacheKey) ?? string.Empty;

            var engineeringUnitId = valueDescriptor.UnitId;
            if (engineeringUnitId < 0)
            {
                return new OpcEngineeringUnitInfo(unitName);
            }

            return new OpcEngineeringUnitInfo(engineeringUnitId, unitName);
        }

        #endregion
    }
}
