/*
 * Builds and maintains the value-descriptor state that the client shares with its data service,
 * and reacts to messages pushed by the connected boiler. The plant name is resolved per controller
 * type from menu entries or the descriptor tree and stored in BoilerPlantName; for Cnc40 its
 * current value is then read once to refine BoilerType. UpdateAvailableValuesList gathers the
 * descriptors of visible components, plus the plant name and status values, into
 * _availableValueDescriptors under _availableValuesDescriptorsLock, and CreateDataService hands
 * that list to the data service as its second initialization stage. Incoming parameter and heating
 * time updates are mapped back to a display type through that list or the cached tree, converted,
 * and forwarded to the data service, while error logs are deduplicated in the cache. Connection
 * and status flag callbacks update ConnectionStatus and IsForcingEnabled and raise the matching
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api;
using Communication.Legacy.Caching;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Service;
using Communication.Legacy.State;
using log4net;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Service;
using Communication.Common.Connection.Proxy;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Util;
using Permission = Communication.Common.Api.Requests.Permission;

namespace Communication.Legacy.Client
{
    internal sealed partial class ApiClient : IApiClient, IBoilerApi, IBoilerTriggeredMessageCallback, IDisposable
    {
        /// <summary>
        /// Sets BoilerPlantName to a descriptor, a plain string, or null, depending on the
        /// controller type and on what the menu data yields; when a descriptor is found it also
        /// tries to derive BoilerType from its current value. descriptors is used only for Cnc40,
        /// menuEntries only for P4, and stringSelectionParamTexts only for the Cnc40 selection
        /// cases.
        /// </summary>
        private void InitializeBoilerPlantNameValueDescriptor(
            IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> descriptors,
            IReadOnlyList<MenuListEntryReply> menuEntries,
            IReadOnlyList<StringParameterTextsListEntryReply> stringSelectionParamTexts)
        {
            // Stays null unless one of the branches below builds a descriptor; null leads to the
            // warning and a null BoilerPlantName at the end.
            IValueDescriptor boilerPlantNameValueDescriptor = null;

            switch (_context.BoilerControllerType)
            {
                case global::Common.BoilerControllerType.P4:
                    Communication.Common.Data.Version connectedBoilerVersion = _context.ConnectedBoilerVersion;
                    // -1 marks that no parameter number is known; it stays -1 for versions below
                    // the PP65 minimum, and the menu lookup is then skipped.
                    int rawParamId = -1;
                    if (connectedBoilerVersion >=
                        LegacySoftwareVersionDeviceTypesMapping.VERSION_C70_MIN)
                    {
                        // Versions are checked from newest threshold to oldest, so a controller at
                        // or above the C70 minimum never reaches the PP65 branch; for those
                        // controllers the number depends on whether the id-based protocol is
                        // active.
                        rawParamId = _context.IsIdBasedProtocolEnabled ? 9004 : 36;
                    }
                    else
                    {
                        if (connectedBoilerVersion >=
                            LegacySoftwareVersionDeviceTypesMapping.VERSION_PP65_MIN)
                        {
                            rawParamId = 1203;
                        }
                    }

                    if (rawParamId != -1)
                    {
                        // Picks the first entry of the parameter category whose ParamId equals the
                        // chosen number; entries of other categories with the same number are
                        // ignored.
                        MenuListEntryReply menuListEntryReply = menuEntries.FirstOrDefault((MenuListEntryReply x) =>
                        {
                            if (Communication.Legacy.Util.UniqueIdUtil.GetCategory(x.DisplayType) !=
                                ValueCategory.Parameter)
                            {
                                return false;
                            }

                            return rawParamId == x.ParamId;
                        });
                        // FirstOrDefault yields the default value when nothing matched, so
                        // equality with default means the parameter is not in the menu and no
                        // descriptor is built.
                        if (!object.Equals(menuListEntryReply, default(MenuListEntryReply)))
                        {
                            // The descriptor id is derived from the whole menu entry, so it
                            // carries the entry's display type as well as its parameter number.
                            boilerPlantNameValueDescriptor =
                                new StringValueDescriptor(
                                    Communication.Legacy.Util.UniqueIdUtil.GetUniqueId(menuListEntryReply));
                        }
                    }
                    break;
                case global::Common.BoilerControllerType.Cnc40:
                    // Holds the caption of the matching configuration menu, used as a fallback
                    // plain-text name when no selection parameter can be built.
                    string boilerName = string.Empty;
                    ushort? boilerNameParamId = null;
                    // Level reached from the configuration menu; -1 matches no entry's
                    // CurrentLevel until that menu has been seen, so a selection entry is only
                    // taken if it is visited after the configuration menu.
                    int valueNextLevel = -1;
                    bool isRootSkipped = false;
                    // Search the boiler plant name in the menu.
                    descriptors.Traverse((ValueDescriptorLegacyWrapper nodeValue, int _) =>
                    {
                        // The first node visited is the root; it is skipped and only sets the
                        // flag.
                        if (isRootSkipped)
                        {
                            // Entries hidden even at Developer permission return false; every
                            // visible entry returns true whether or not it matched.
                            if (IsValueVisible(nodeValue.ValueDescriptor, Permission.Developer))
                            {
                                MenuListEntryReply menuEntry = nodeValue.MenuEntry;
                                // A configuration menu at level 610 records the level where its
                                // child entries live (NextLevel) and its caption.
                                if (menuEntry.DisplayType == MenuEntryDisplayType.ConfigurationMenu &&
                                    menuEntry.CurrentLevel == 610)
                                {
                                    valueNextLevel = menuEntry.NextLevel;
                                    boilerName = menuEntry.Caption;
                                    return true;
                                }

                                // Either selection type at the recorded level supplies the
                                // parameter id; if several match, the last one visited wins
                                // because each match overwrites boilerNameParamId.
                                if (menuEntry.DisplayType == MenuEntryDisplayType.BoilerSelection &&
                                    menuEntry.CurrentLevel == valueNextLevel)
                                {
                                    boilerNameParamId = menuEntry.ParamId;
                                    return true;
                                }

                                if (menuEntry.DisplayType == MenuEntryDisplayType.BoilerSelectionP4 &&
                                    menuEntry.CurrentLevel == valueNextLevel)
                                {
                                    boilerNameParamId = menuEntry.ParamId;
                                    return true;
                                }

                                return true;
                            }

                            return false;
                        }

                        isRootSkipped = true;
                        return true;
                    });
                    // The branch is chosen by the base type of the current BoilerType; the
                    // selection cases also require that a selection parameter id was found,
                    // otherwise control goes to default.
                    BoilerType boilerType = BoilerType.BaseType;
                    switch (boilerType)
                    {
                        // DC, TC and GC build a two-list selection from string lists 0 and 2; each
                        // ValueId must occur only once per list, because ToDictionary throws on
                        // duplicate keys.
                        case Communication.Common.Data.BoilerType.DC or Communication.Common.Data.BoilerType.TC
                            or Communication.Common.Data.BoilerType.GC when boilerNameParamId.HasValue:
                            // Both id 1 and 2 string parameters together are needed to create the device name.
                            Dictionary<int, StringSelectionOption> firstListOptions = stringSelectionParamTexts
                                .Where((StringParameterTextsListEntryReply x) => x.ListId == 0)
                                .Select((StringParameterTextsListEntryReply x) => x.ValueId).ToDictionary(
                                    (ushort x) => (int)x, (ushort x) =>
                                    {
                                        // Each option is keyed by its ValueId and points to the
                                        // text of that value in list 0, so option 4 refers to the
                                        // list-0 text id for value 4.
                                        TextId textId =
                                            Communication.Legacy.Util.UniqueIdUtil.GetTextId(
                                                Communication.Legacy.Util.UniqueIdUtil.TextType.StringParameterText,
                                                0, x);
                                        return new StringSelectionOption(x, textId);
                                    });
                            Dictionary<int, StringSelectionOption> secondListOptions = stringSelectionParamTexts
                                .Where((StringParameterTextsListEntryReply x) => x.ListId == 2)
                                .Select((StringParameterTextsListEntryReply x) => x.ValueId).ToDictionary(
                                    (ushort x) => (int)x,
                                    (ushort x) =>
                                    {
                                        TextId textId =
                                            Communication.Legacy.Util.UniqueIdUtil.GetTextId(
                                                Communication.Legacy.Util.UniqueIdUtil.TextType.StringParameterText,
                                                2, x);
                                        return new StringSelectionOption(x, textId);
                                    });
                            // If either list is empty no descriptor is made; break leaves
                            // boilerPlantNameValueDescriptor null, so the final block logs the
                            // not-found warning and clears BoilerPlantName.
                            if (firstListOptions.Count == 0 || secondListOptions.Count == 0)
                            {
                                _logger.Warn(
                                    "Could not find the required string list texts (double string list) for the device name.");
                                break;
                            }

                            // The id is built with the BoilerSelection display type, whichever
                            // selection type the traversal matched.
                            boilerPlantNameValueDescriptor =
                                new DoubleStringSelectionValueDescriptor(
                                    Communication.Legacy.Util.UniqueIdUtil.ToUniqueId(boilerNameParamId.Value,
                                        MenuEntryDisplayType.BoilerSelection), firstListOptions, secondListOptions);
                            ((IValueDescriptorWritable)boilerPlantNameValueDescriptor).ValueCategory =
                                ValueCategory.Parameter;
                            break;
                        // Simple2, Simple3, Simple_Pro and Plus use a single selection from string
                        // list 1, with the id built from the BoilerSelectionP4 display type.
                        case Communication.Common.Data.BoilerType.Simple2 or Communication.Common.Data.BoilerType.Simple3
                            or Communication.Common.Data.BoilerType.Simple_Pro
                            or Communication.Common.Data.BoilerType.Plus when boilerNameParamId.HasValue:
                            Dictionary<int, StringSelectionOption> options = stringSelectionParamTexts
                                .Where((StringParameterTextsListEntryReply x) => x.ListId == 1)
                                .Select((StringParameterTextsListEntryReply x) => x.ValueId).ToDictionary(
                                    (ushort x) => (int)x,
                                    (ushort x) =>
                                    {
                                        TextId textId =
                                            Communication.Legacy.Util.UniqueIdUtil.GetTextId(
                                                Communication.Legacy.Util.UniqueIdUtil.TextType.StringParameterText,
                                                1, x);
                                        return new StringSelectionOption(x, textId);
                                    });
                            // An empty list again ends with no descriptor and a null
                            // BoilerPlantName.
                            if (options.Count == 0)
                            {
                                _logger.Warn("Could not find the required string list texts for the device name.");
                                break;
                            }

                            boilerPlantNameValueDescriptor =
                                new StringSelectionValueDescriptor(
                                    Communication.Legacy.Util.UniqueIdUtil.ToUniqueId(boilerNameParamId.Value,
                                        MenuEntryDisplayType.BoilerSelectionP4), options);
                            ((IValueDescriptorWritable)boilerPlantNameValueDescriptor).ValueCategory =
                                ValueCategory.Parameter;
                            break;
                        default:
                        {
                            // Reached for other base types or when no selection id was found; the
                            // caption becomes both the name and the BoilerType name, and the
                            // method returns at once, so the final block does not run: no
                            // permissions are set, no warning is logged, and with a blank caption
                            // BoilerPlantName keeps its previous value.
                            if (!string.IsNullOrWhiteSpace(boilerName))
                            {
                                BoilerPlantName = new Variant<IValueDescriptor, string>(boilerName);
                                BoilerType = new BoilerTypeInfo(BoilerType.BaseType, boilerName);
                            }

                            return;
                        }
                    }

                    break;
                default:
                    // Controllers other than P4 and Cnc40 get no descriptor, which also ends in
                    // the not-found warning below.
                    _logger.Warn("Invalid controller type " + _context.BoilerControllerType +
                                 ". Cannot fetch boiler plant name.");
                    break;
            }

            if (boilerPlantNameValueDescriptor != null)
            {
                // The name can be read from Guest upward, can be written by nobody, and cannot be
                // overridden.
                IValueDescriptorWritable valueDescriptorWritable =
                    (IValueDescriptorWritable)boilerPlantNameValueDescriptor;
                valueDescriptorWritable.ReadPermission = Permission.Guest;
                valueDescriptorWritable.WritePermission = Permission.Nobody;
                valueDescriptorWritable.IsOverridable = false;
                BoilerPlantName = new Variant<IValueDescriptor, string>(boilerPlantNameValueDescriptor);
                // Only acts for Cnc40, where it performs a synchronous read of the value.
                UpdateBoilerTypeWithNameValueDescriptor(boilerPlantNameValueDescriptor);
            }
            else
            {
                _logger.Warn(
                    $"Boiler plant name was not found / could not be resolved for this connection. Controller={_context.BoilerControllerType}, Software Version={_context.ConnectedBoilerVersion}");
                BoilerPlantName = null;
            }
        }

        /// <summary>
        /// Reads the current value of the plant name descriptor and, when it can be turned into
        /// text, replaces BoilerType with the same base type and that text as its name. Any failure
        /// along the way returns without a change, leaving BoilerType as it was.
        /// </summary>
        private void UpdateBoilerTypeWithNameValueDescriptor(IValueDescriptor plantNameValueDescriptor)
        {
            if (_context.BoilerControllerType != global::Common.BoilerControllerType.Cnc40)
            {
                return;
            }

            // A result from GetValues other than its default is treated as failure.
            if (_internalApi.GetValues(new List<string> { plantNameValueDescriptor.Id },
                    out IReadOnlyList<IValue> values, CancellationToken.None) != default)
            {
                return;
            }

            // Safeguard: Only update boiler type when the retrieval was successful (no invalid state or errors).
            if (values.All((IValue x) => x.Id != plantNameValueDescriptor.Id))
            {
                return;
            }

            // Three value shapes are handled: a string is used directly, an int is resolved
            // through a single selection's options, and a tuple through a double selection; any
            // other shape leaves BoilerType untouched.
            IValue value = values.First((IValue x) => x.Id == plantNameValueDescriptor.Id);
            if (value is StringValue stringValue)
            {
                BoilerType = new BoilerTypeInfo(BoilerType.BaseType, stringValue.Value);
                return;
            }

            // A DoubleStringSelectionValueDescriptor is assignable to
            // StringSelectionValueDescriptor, so an IntValue for a double selection also enters
            // this branch and uses only the first list.
            if (value is IntValue intValue)
            {
                StringSelectionValueDescriptor stringSelectionValueDescriptor =
                    plantNameValueDescriptor as StringSelectionValueDescriptor;
                if (stringSelectionValueDescriptor != null)
                {
                    // The int is the key of the selected option, and the name is the language text
                    // of that option's TextId, e.g. value 5 gives option 5, then its TextId, then
                    // the translated text. A missing option, a missing language file, a text
                    // reference that is not a TextId, or a missing translation each leaves
                    // BoilerType unchanged.
                    if (!stringSelectionValueDescriptor.PossibleValues.TryGetValue((int)intValue.Value,
                            out StringSelectionOption selectedOption) ||
                        !GetLanguageFileTexts(out Dictionary<TextId, string> languageTexts))
                    {
                        return;
                    }

                    TextId textId = selectedOption.TextId as TextId;
                    if (textId == null || !languageTexts.TryGetValue(textId, out string boilerTypeName))
                    {
                        return;
                    }

                    BoilerType = new BoilerTypeInfo(BoilerType.BaseType, boilerTypeName);
                    return;
                }
            }

            // A double selection reports both choices as an IntTupleValue. The first item is looked
            // up in PossibleValues of the descriptor, the second in SecondPossibleValues. The name
            // is built as "first, second", so options 3 and 7 with texts "A" and "B" give "A, B".
            if (value is IntTupleValue tupleValue &&
                plantNameValueDescriptor is DoubleStringSelectionValueDescriptor doubleStringSelectionValueDescriptor)
            {
                StringSelectionValueDescriptor stringSelectionValueDescriptor2 =
                    doubleStringSelectionValueDescriptor;
                if (!stringSelectionValueDescriptor2.PossibleValues.TryGetValue(tupleValue.Value.Item1,
                        out StringSelectionOption firstOption) ||
                    !doubleStringSelectionValueDescriptor.SecondPossibleValues.TryGetValue(tupleValue.Value.Item2,
                        out StringSelectionOption secondOption) ||
                    !GetLanguageFileTexts(out Dictionary<TextId, string> tupleLanguageTexts))
                {
                    return;
                }

                TextId textId2 = firstOption.TextId as TextId;
                TextId textId3 = secondOption.TextId as TextId;
                if (textId2 != null && textId3 != null &&
                    tupleLanguageTexts.TryGetValue(textId2, out string firstText) &&
                    tupleLanguageTexts.TryGetValue(textId3, out string secondText))
                {
                    BoilerType = new BoilerTypeInfo(BoilerType.BaseType, firstText + ", " + secondText);
                }
            }
        }

        /// <summary>
        /// Rebuilds _availableValueDescriptors from the cached components and pushes it to the data
        /// service. Returns false without touching the list when cancelled, or when configuration
        /// codes or components are unavailable; cancellation is checked between the costly steps.
        /// </summary>
        private bool UpdateAvailableValuesList(CancellationToken cancellationToken)
        {
            lock (_availableValuesDescriptorsLock)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                IReadOnlyList<BoilerConfigurationEntry> boilerConfigurationCodes = GetBoilerConfigurationCodes();
                if (boilerConfigurationCodes == null || boilerConfigurationCodes.Count == 0)
                {
                    _logger.Error(
                        "Failed to load boiler configuration codes (UpdateAvailableValuesList). Controller Type=" +
                        _context.BoilerControllerType);
                    return false;
                }

                if (!_cacheDao.TryGetComponents(out List<Component> components))
                {
                    _logger.Error("Components were unexpectedly not available anymore (UpdateAvailableValuesList).");
                    return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                IReadOnlyList<Component> visibleComponents = ComponentUtil.GetVisibleComponents(components,
                    new VisibilityCheckParams(
                        (_backingFieldCurrentPermission < Permission.Service)
                            ? Permission.Service
                            : _backingFieldCurrentPermission, boilerConfigurationCodes));
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                List<IValueDescriptor> list = new List<IValueDescriptor>();
                foreach (Component item in visibleComponents)
                {
                    // EEPROM values are left out; each component contributes its flattened value
                    // tree plus its status descriptor when one is present.
                    IEnumerable<IValueDescriptor> collection = from x in item.Values.Flatten()
                        where x.ValueCategory != ValueCategory.Eeprom
                        select x;
                    list.AddRange(collection);
                    if (item.Status != null)
                    {
                        list.Add(item.Status);
                    }
                }

                // Removes duplicates by Id and keeps the first descriptor seen for each Id, since
                // the same value can appear under several components.
                list = (from x in list
                    group x by x.Id
                    into x
                    select x.First()).ToList();
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // The plant name and status descriptors are appended when the list does not
                // already contain them, so they are present even when no visible component lists
                // them.
                if (BoilerPlantName != null && BoilerPlantName.TryGet(out IValueDescriptor value) &&
                    !list.Contains(value))
                {
                    list.Add(value);
                }

                if (BoilerPlantStatusValue != null && !list.Contains(BoilerPlantStatusValue))
                {
                    list.Add(BoilerPlantStatusValue);
                }

                if (BoilerStatusValue != null && !list.Contains(BoilerStatusValue))
                {
                    list.Add(BoilerStatusValue);
                }

                lock (_availableValuesDescriptorsLock)
                {
                    _availableValueDescriptors = list;
                }

                // The data service may not exist yet; CreateDataService later passes it the stored
                // list instead.
                _dataService?.UpdateAvailableValues(list);
                return true;
            }
        }

        /// <summary>
        /// Second initialization stage. It expects _dataService to have been created already and
        /// throws InvalidOperationException otherwise. After Initialize, the current descriptor
        /// list is passed under the lock, so a concurrent UpdateAvailableValuesList cannot swap the
        /// list during the hand-over.
        /// </summary>
        IValueDataService IApiClient.CreateDataService(TimeSpan initialInterval, string connectionId)
        {
            if (_dataService == null)
            {
                _logger.Warn("Data service need to be partly initialized here!");
                throw new InvalidOperationException("Invalid state of data service!");
            }

            _logger.Debug("Initializing (second stage) the legacy data service.");
            _dataService.Initialize(initialInterval);
            lock (_availableValuesDescriptorsLock)
            {
                _dataService.UpdateAvailableValues(_availableValueDescriptors);
            }

            return _dataService;
        }

        /// <summary>
        /// Records the new status, raises OnConnectionStatusChanged, and forwards the event to the
        /// context handler for every event after the initial connect.
        /// </summary>
        private void OnInternalApiConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // The previous status is read before it is overwritten, because the reconnect check
            // below compares it with the new one.
            ConnectionStatus before = ConnectionStatus;
            ConnectionStatus = args.Status;
            this.OnConnectionStatusChanged?.Invoke(sender, args);
            if (!_isInitialConnectedEvent)
            {
                _context.OnConnectionStatusChangedHandler(sender, args);
            }

            // Only a move from Disconnected or Connecting to Connected counts as a reconnect. The
            // first such move just clears the initial flag. Later ones schedule a configuration
            // and software version check.
            if ((before == ConnectionStatus.Disconnected || before == ConnectionStatus.Connecting) &&
                args.Status == ConnectionStatus.Connected)
            {
                if (_isInitialConnectedEvent)
                {
                    _isInitialConnectedEvent = false;
                    return;
                }

                _logger.Debug("Checking configuration and software version after a reconnect.");
                ScheduleCheckForUpdatedConfiguration(true, true);
            }
        }

        /// <summary>
        /// Schedules a configuration check unless the initial connect is still running, then
        /// converts the raw parameter and forwards it to the data service.
        /// </summary>
        void IBoilerTriggeredMessageCallback.OnParameterUpdateReceived(ParameterChangedReply parameterValue)
        {
            bool checkConfiguration = true;
            // Checked once without the lock as a fast path, then read again under SyncRoot before
            // the state is changed.
            if (_context.InitialConnectStatus != InitialConnectStates.Finished)
            {
                lock (_context.SyncRoot)
                {
                    switch (_context.InitialConnectStatus)
                    {
                        // Stopped suppresses the check; unfinished states not listed here leave
                        // checkConfiguration true.
                        case InitialConnectStates.Stopped:
                            checkConfiguration = false;
                            break;
                        case InitialConnectStates.Unconnected:
                        case InitialConnectStates.AfterInitialize:
                            _logger.Info(
                                "[ApiClient.OnParameterUpdateReceived] Received a parameter update during the initial connect procedure. The configuration will be checked after finishing the connect procedure.");
                            // The state is moved on so the received update is recorded, and no
                            // check is scheduled now.
                            _context.InitialConnectStatus = InitialConnectStates.StartedReceivedParameterUpdate;
                            checkConfiguration = false;
                            break;
                    }
                }
            }

            if (checkConfiguration)
            {
                ScheduleCheckForUpdatedConfiguration(true, false);
            }

            if (_cacheDao == null)
            {
                return;
            }

            MenuEntryDisplayType displayType;
            // The update carries only a raw parameter number; the display type needed for
            // conversion is taken from the matching descriptor.
            if (!TryGetMenuEntryDisplayTypeForUpdate(ValueCategory.Parameter, parameterValue.ParamId, out displayType))
            {
                _logger.Warn(
                    "[ApiClient.OnParameterUpdateReceived] Did not find matching value descriptor for parameter update!");
            }
            else if (_internalApi.ConvertRawValue(displayType, parameterValue.RawValue, parameterValue.ParamId) is
                     { } value)
            {
                _dataService?.OnValueUpdateReceived(value);
            }
            else
            {
                _logger.Warn(
                    "[ApiClient.OnParameterUpdateReceived] Failed to convert received parameter update!");
            }
        }

        /// <summary>
        /// Heating time updates are converted with a fixed display type and their own id, so no
        /// descriptor lookup is needed.
        /// </summary>
        void IBoilerTriggeredMessageCallback.OnHeatingTimeUpdateReceived(
            HeatingTimeListEntryReply parameterValue)
        {
            if (_internalApi.ConvertRawValue(parameterValue.Id, MenuEntryDisplayType.TimeScheduleWindowReserved,
                    parameterValue) is not { } value)
            {
                _logger.Warn("Failed to convert received heating time update!");
            }
            else
            {
                _dataService?.OnValueUpdateReceived(value);
            }
        }

        /// <summary>
        /// Finds the display type of the descriptor in the given category whose unique id decodes
        /// to rawId. The current available list is searched first, then the full cached descriptor
        /// tree, which is not filtered by component visibility.
        /// </summary>
        private bool TryGetMenuEntryDisplayTypeForUpdate(ValueCategory category, ushort rawId,
            out MenuEntryDisplayType displayType)
        {
            displayType = MenuEntryDisplayType.Unknown;
            MenuEntryDisplayType tmpDisplayType = MenuEntryDisplayType.Unknown;
            IValueDescriptor matchFromMenu;
            lock (_availableValuesDescriptorsLock)
            {
                matchFromMenu =
                    _availableValueDescriptors?.FirstOrDefault(x =>
                    {
                        if (x.ValueCategory != category)
                        {
                            return false;
                        }

                        // tmpDisplayType is overwritten for each descriptor of the right category,
                        // so once FirstOrDefault stops it holds the match's display type. With no
                        // match it holds the last one decoded, which is why matchFromMenu is
                        // tested as well.
                        ushort id = Communication.Legacy.Util.UniqueIdUtil.FromUniqueId(x.Id, out tmpDisplayType);
                        return rawId == id;
                    });
            }

            if (matchFromMenu != null && tmpDisplayType != MenuEntryDisplayType.Unknown)
            {
                displayType = tmpDisplayType;
                return true;
            }

            // The tree lookup reuses matchFromMenu and tmpDisplayType and overwrites both.
            if (_cacheDao.TryGetValueDescriptors(out var descriptorTree))
            {
                matchFromMenu = descriptorTree.Flatten().FirstOrDefault((ValueDescriptorLegacyWrapper x) =>
                {
                    if (x.ValueDescriptor.ValueCategory != category)
                    {
                        return false;
                    }

                    ushort rawId2 =
                        Communication.Legacy.Util.UniqueIdUtil.FromUniqueId(x.ValueDescriptor.Id, out tmpDisplayType);
                    return rawId == rawId2;
                })?.ValueDescriptor;
            }
            else
            {
                // An unavailable cache ends the search with false, even though the list search
                // already ran.
                _logger.Error(
                    "Needed to access the cached value descriptors, to correctly interpret a received parameter update. Cache was suddenly not available anymore.");
                return false;
            }

            if (matchFromMenu != null && tmpDisplayType != MenuEntryDisplayType.Unknown)
            {
                displayType = tmpDisplayType;
                return true;
            }

            _logger.Error("Did not find matching value descriptor for parameter update!");
            return false;
        }

        /// <summary>
        /// Converts a pushed error log entry, stores it in the cache, and raises
        /// OnNewErrorLogEventHandler only for entries the cache accepted as new.
        /// </summary>
        void IBoilerTriggeredMessageCallback.OnErrorLogReceived(ErrorListEntryReply errorListEntryReply)
        {
            string logTag = "[ApiClient.OnErrorLogReceived]";
            ErrorLogEntry errorLogEntry =
                GetLogsEntries(new List<ErrorListEntryReply> { errorListEntryReply })?.FirstOrDefault();
            if (errorLogEntry == null)
            {
                _logger.Error(
                    $"{logTag} Error log entry conversion failed. Payload:\n{errorListEntryReply}");
                return;
            }

            // A false result is treated as a duplicate entry.
            if (_cacheDao.TryAddLogEntry(errorLogEntry))
            {
                _logger.Debug(logTag + " Received error log: " + errorListEntryReply);
                this.OnNewErrorLogEventHandler?.Invoke(this, new NewErrorLogEventArgs(errorLogEntry));
                return;
            }

            _logger.Warn(
                $"{logTag} Ignoring received error log entry since it was a duplicate:\n{errorListEntryReply}");
            // For P4 controllers a duplicate triggers an internal task on the connection proxy.
            // The task runs in the background without being awaited, so the callback returns at
            // once, and any exception is only logged.
            if (ConnectedControllerType == global::Common.BoilerControllerType.P4)
            {
                InternalTaskRequest internalTaskRequest =
                    new InternalTaskRequest(2);
                Task.Run(async delegate
                {
                    try
                    {
                        await ((IConnectionProxy)_connectionProxy).ExecuteInternalTaskAsync(internalTaskRequest)
                            .ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(
                            "[" + logTag + "] An error occurred for the scheduled task to notify about error log duplicates.",
                            exception);
                    }
                });
            }
        }

        /// <summary>
        /// Compares the forcing flag with the stored state and raises OnForcingEnabledChanged only
        /// when it changes. Forced values are reset on every response where forcing is off, not
        /// just on the transition.
        /// </summary>
        public void OnStatusFlagRequestResponse(VisualizationStatusFlagReply response)
        {
            var forcingEnabled = response.Status.HasFlag(VisualizationStatusFlag.ForcingIsEnabled);
            if (forcingEnabled != IsForcingEnabled)
            {
                _logger.Debug("IsForcingEnabled status changed to " + forcingEnabled);
                IsForcingEnabled = forcingEnabled;
                this.OnForcingEnabledChanged?.Invoke(this, new ForcingEnabledChangedEventArgs(forcingEnabled));
            }

            if (!forcingEnabled)
            {
                ResetForcedValues();
            }
        }
    }
}
