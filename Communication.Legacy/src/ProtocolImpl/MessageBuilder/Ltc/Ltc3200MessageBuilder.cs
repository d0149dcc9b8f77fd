/*
 * Decides, for the LTC 3200 controller, which commands the connected boiler's software version can
 * handle, and adds a version warning when building the customer and boiler id message. Support is
 * judged by comparing ConnectedBoilerVersion against minimum versions in
 * Ltc3200MessageBuilderDefs.VersionRestrictions. Both sides first pass through
 * Ltc3200MessageParser.IgnoreMajorAndMinor, so only the version parts left after that call decide
 * the result. GetSystemTimeAndVersion is the only command accepted while the version is still
 * ZeroVersion. That request has to run first and set a real version before any other command can
 * be checked or sent. The Build override only logs a warning and then hands the payload to the
 * base builder unchanged.
 */
using System;
using System.Collections.Generic;
using Common.Util;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageParser.Ltc;
using Communication.Legacy.State;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Ltc;

/// <summary>
/// Only IsCommandSupported and the customer/boiler id Build are overridden; every other message
/// layout comes from AbstractMessageBuilder, sharing the Context passed in.
/// </summary>
internal class Ltc3200MessageBuilder : Common.AbstractMessageBuilder
{

    public Ltc3200MessageBuilder(Context context) : base(context)
    {
    }

    /// <summary>
    /// Returns true for commands that every known LTC 3200 version accepts, and does a
    /// minimum-version comparison for the rest. Throws InvalidOperationException while the version
    /// is unknown, and ArgumentOutOfRangeException for command ids that are not listed.
    /// </summary>
    public override bool IsCommandSupported(MessageBuilderDefs.CommandId cmd)
    {
        // ZeroVersion means no version reply has been stored yet. Letting a gated command through
        // here would compare against zero and wrongly report it unsupported, so the method fails
        // loudly instead, with the command id in hex and by name in the log.
        if (cmd != MessageBuilderDefs.CommandId.GetSystemTimeAndVersion &&
            ConnectedBoilerVersion == Version.ZeroVersion)
        {
            var message =
                $"Tried to send command {StringUtils.ToHexString((byte)cmd)} ({cmd}) with unknown boiler software version! Call GetVersion first!";
            Logger.Error(message);
            throw new InvalidOperationException(message);
        }

        // The connected version is normalized once here, and every threshold below gets the same
        // normalization, so the >= comparisons stay like for like.
        var version = Ltc3200MessageParser.IgnoreMajorAndMinor(ConnectedBoilerVersion);
        bool messageSupported;

        // Each case sets messageSupported either to a constant true or to "normalized version >=
        // normalized minimum". Several cases share a threshold constant, so raising one constant
        // changes the result for all of them.
        switch (cmd)
        {
            // Ping and Echo carry no version gate, so they can check the link as soon as a version
            // is known.
            case MessageBuilderDefs.CommandId.Ping:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.Echo:
                messageSupported = true;
                break;
            // The list-walk commands come in pairs: a first-entry request and a NextOrSameAgain
            // continuation. Both halves of each pair here are unconditionally supported, so a walk
            // never stops halfway on version grounds.
            case MessageBuilderDefs.CommandId.GetMenuListEntry:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetMenuListEntryNextOrSameAgain:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetParameterListEntry:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetParameterListNextOrSameAgain:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetParameterTextsListEntry:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetParameterTextsListEntryNextOrSameAgain:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.SetParameterValue:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetParameterValue:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetCurrentValuesListEntry:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetCurrentValuesListEntryNextOrSameAgain:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetHeatingTimesListEntry:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetHeatingTimesListEntryNextOrSameAgain:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetHeatingTimeById:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.SetHeatingTime:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetInfoTextsListEntry:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetInfoTextsListEntryNextOrSameAgain:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetErrorsListEntry:
                messageSupported = true;
                break;
            // The errors-list continuation is spelled NextOrSameOrNotifyDuplicates, but it is
            // still unconditionally supported like the other continuations.
            case MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameOrNotifyDuplicates:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetErrorsNew:
                messageSupported = true;
                break;
            // Reading and writing the boiler configuration have separate minimums,
            // MIN_VERSION_CONFIGURATION_CODES and MIN_VERSION_SET_BOILER_CONFIGURATION_CODE. A
            // version can therefore allow reading while still refusing writes.
            case MessageBuilderDefs.CommandId.GetBoilerConfiguration:
                messageSupported =
                    version >= Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                            .MIN_VERSION_CONFIGURATION_CODES);
                break;
            case MessageBuilderDefs.CommandId.SetBoilerConfiguration:
                messageSupported =
                    version >= Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                            .MIN_VERSION_SET_BOILER_CONFIGURATION_CODE);
                break;
            // Both unit-text list requests use MIN_VERSION_UNITS_LIST, so the first-entry and
            // continuation requests are always allowed or refused together.
            case MessageBuilderDefs.CommandId.GetUnitTextsListEntry:
                messageSupported =
                    version >= Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                            .MIN_VERSION_UNITS_LIST);
                break;
            case MessageBuilderDefs.CommandId.GetUnitTextsListEntryNextOrSameAgain:
                messageSupported =
                    version >= Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                            .MIN_VERSION_UNITS_LIST);
                break;
            // The by-id value reads (current values, analog outputs, digital outputs, digital
            // inputs) are unconditional. The digital manual-operation read below is the only one
            // with a minimum version.
            case MessageBuilderDefs.CommandId.GetCurrentValuesById:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetAnalogOutputsById:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetDigitalOutputsById:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetDigitalInputsById:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetDigitalManualOperationVariablesById:
                messageSupported = version >=
                                   Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES);
                break;
            case MessageBuilderDefs.CommandId.ResetToDefaultValues:
                messageSupported =
                    version >= Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                            .MIN_VERSION_RESET_TO_DEFAULT_VALUES);
                break;
            case MessageBuilderDefs.CommandId.GetBoilerAndSystemCondition:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.SetSystemTime:
                messageSupported = true;
                break;
            // The one case reachable while the version is still ZeroVersion, because the guard
            // above exempts it. It must stay unconditional, or no version could ever be learned.
            case MessageBuilderDefs.CommandId.GetSystemTimeAndVersion:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetTouchVersion:
                messageSupported =
                    version >=
                    Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                 .MIN_VERSION_TOUCH_VERSION);
                break;
            case MessageBuilderDefs.CommandId.GetVisualizationStatusByte:
                messageSupported = version >= Ltc3200MessageParser.IgnoreMajorAndMinor(
                    Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG);
                break;
            case MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds:
                messageSupported = version >=
                                   Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                                .MIN_VERSION_CUSTOMER_AND_BOILER_DATA);
                break;
            case MessageBuilderDefs.CommandId.SetRequestedTextsLanguage:
                messageSupported = version >= Ltc3200MessageParser.IgnoreMajorAndMinor(
                    Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE);
                break;
            case MessageBuilderDefs.CommandId.SetControllerLanguage:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetAccessLevel:
                messageSupported = version >= Ltc3200MessageParser.IgnoreMajorAndMinor(
                    Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS);
                break;
            // GetInternalCounter is compared against MIN_VERSION_SET_INTERNAL_COUNTER.
            case MessageBuilderDefs.CommandId.GetInternalCounter:
                messageSupported = version >= Ltc3200MessageParser.IgnoreMajorAndMinor(
                    Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_INTERNAL_COUNTER);
                break;
            case MessageBuilderDefs.CommandId.BoilerRemoteControl:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList:
                messageSupported = version >= Ltc3200MessageParser.IgnoreMajorAndMinor(
                    Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE);
                break;
            case MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain:
                messageSupported = version >= Ltc3200MessageParser.IgnoreMajorAndMinor(
                    Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE);
                break;
            // SetForcing and the four Set*Value / SetDigitalManualOperationVariable writes each
            // have their own minimum constant in VersionRestrictions.
            case MessageBuilderDefs.CommandId.SetForcing:
                messageSupported =
                    version >= Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                                            .MIN_VERSION_SET_FORCING);
                break;
            case MessageBuilderDefs.CommandId.SetDigitalOutputValue:
                messageSupported = version >=
                                   Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT);
                break;
            case MessageBuilderDefs.CommandId.SetDigitalInputValue:
                messageSupported = version >=
                                   Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT);
                break;
            case MessageBuilderDefs.CommandId.SetAnalogOutputValue:
                messageSupported = version >=
                                   Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT);
                break;
            case MessageBuilderDefs.CommandId.SetDigitalManualOperationVariable:
                messageSupported = version >=
                                   Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE);
                break;
            // ExternalCommand and its three sub-commands (ack error, trigger button, boiler
            // release code) are not version gated.
            case MessageBuilderDefs.CommandId.ExternalCommand:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.ExternalSubCommandAckError:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.ExternalSubCommandAckTriggerButton:
                messageSupported = true;
                break;
            case MessageBuilderDefs.CommandId.ExternalSubCommandBoilerReleaseCode:
                messageSupported = true;
                break;
            // Any CommandId without a case lands here, so a new enum member must get a case or
            // this method throws for it.
            default:
                throw new ArgumentOutOfRangeException(nameof(cmd), cmd, null);
        }

        return messageSupported;
    }

    /// <summary>
    /// Builds the set-customer-and-boiler-ids message. The version only affects logging, never the
    /// bytes sent.
    /// </summary>
    public override IReadOnlyList<byte> Build(SetCustomerAndBoilerIdsCall payload)
    {
        // The warning needs all three conditions together: a normalized version below
        // MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP, Context reporting SAP equipment numbers as
        // supported, and a non-default EquipmentNumberSap. If EquipmentNumberSap is left at its
        // default, no warning is logged.
        if (Ltc3200MessageParser.IgnoreMajorAndMinor(ConnectedBoilerVersion) <
            Ltc3200MessageParser.IgnoreMajorAndMinor(Ltc3200MessageBuilderDefs.VersionRestrictions
                                                         .MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP)
            && Context.IsSapEquipmentNumberSupported
            && payload.EquipmentNumberSap != default)
        {
            Logger.Warn(
                $"Manufacturer ID (SAP equipment number) for command 'Set Customer and Boiler Date' was not expected. Minimum required version: {Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP}, actual: {ConnectedBoilerVersion}");
        }

        // The SAP number is not removed or zeroed after the warning. The base builder decides the
        // payload exactly as it would without this override.
        return base.Build(payload);
    }
}
