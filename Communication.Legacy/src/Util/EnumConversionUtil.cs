/*
 * Translates between the legacy protocol's enum types and the common API enums through extension
 * methods, each one a switch expression that maps named members in pairs. Seven conversions come
 * as ToCommonType and ToLegacyType inverses, while ToResponseCode and the Permission and
 * ErrorEvent conversions go only one way. A member with no arm falls to a numeric cast, so it
 * keeps its number and may come out as a value the target enum does not name. Several mappings
 * merge inputs, so a round trip does not always give back the starting value.
 */
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using static Communication.Common.Api.Requests.HeatingCircuitStates;
using Communication.Common.Api.Requests.Reset;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Api.Requests.System;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl;
using BoilerReleaseCode = Communication.Common.Api.Requests.System.BoilerReleaseCode;
using BoilerState = Communication.Common.Api.Requests.BoilerStates.State;
using Permission = Communication.Common.Api.Requests.Permission;
using ResetMethod = Communication.Common.Api.Requests.Reset.ResetMethod;

namespace Communication.Legacy.Util;

using State = Communication.Common.Api.Requests.HeatingCircuitStates.State;

/// <summary>
/// Holds no state; every method reads only its argument and returns a new enum value.
/// </summary>
internal static class EnumConversionUtil
{
	/// <summary>
	/// Format, checksum, early-end and unknown errors all become StatusCode.Error, so callers
	/// cannot tell them apart. Only FormatErrorRequest becomes WrongState. Any unlisted code also
	/// yields Error rather than a numeric cast.
	/// </summary>
	internal static StatusCode ToResponseCode(this ErrorCode errorCode)
	{
		return errorCode switch
		{
			ErrorCode.Success => StatusCode.Success, 
			ErrorCode.FormatError => StatusCode.Error, 
			ErrorCode.ChecksumError => StatusCode.Error, 
			ErrorCode.Timeout => StatusCode.Timeout, 
			ErrorCode.Cancellation => StatusCode.OperationAborted, 
			ErrorCode.EarlyEnd => StatusCode.Error, 
			ErrorCode.UnknownError => StatusCode.Error, 
			ErrorCode.FormatErrorRequest => StatusCode.WrongState, 
			_ => StatusCode.Error, 
		};
	}

	/// <summary>
	/// Converts in one direction only. DeveloperOption1 and DeveloperOption2 both become
	/// DeveloperOption, and some members change name, e.g. Expert to GasHeatingOperator and Service
	/// to GasHeatingContractor. Any other value is cast by number into the common Permission enum.
	/// </summary>
	internal static Permission ToCommonType(this ProtocolImpl.Permission permission)
	{
		return permission switch
		{
			ProtocolImpl.Permission.All => Permission.All, 
			ProtocolImpl.Permission.Customer => Permission.Customer, 
			ProtocolImpl.Permission.CustomerInfo => Permission.HeatingContractor, 
			ProtocolImpl.Permission.DeveloperOption1 => Permission.DeveloperOption, 
			ProtocolImpl.Permission.DeveloperOption2 => Permission.DeveloperOption, 
			ProtocolImpl.Permission.Expert => Permission.GasHeatingOperator, 
			ProtocolImpl.Permission.Nobody => Permission.Nobody, 
			ProtocolImpl.Permission.Service => Permission.GasHeatingContractor, 
			ProtocolImpl.Permission.ServicePlus => Permission.ServicePlus, 
			_ => (Permission)permission, 
		};
	}

	/// <summary>
	/// Maps the three named events to their matching flag; any other value keeps its numeric bits
	/// through a direct cast into ErrorLogEventFlags.
	/// </summary>
	internal static ErrorLogEventFlags ToCommonType(this ErrorEvent eventVal)
	{
		return eventVal switch
		{
			ErrorEvent.Ack => ErrorLogEventFlags.Acknowledged, 
			ErrorEvent.Arrived => ErrorLogEventFlags.Arrived, 
			ErrorEvent.Gone => ErrorLogEventFlags.Resolved, 
			_ => (ErrorLogEventFlags)eventVal, 
		};
	}

	/// <summary>
	/// Inverse of ToLegacyType below for the four named methods. The fallback casts through ushort,
	/// so only the low 16 bits of an unnamed value carry over.
	/// </summary>
	internal static ResetMethod ToCommonType(this ProtocolImpl.ResetMethod mode)
	{
		return mode switch
		{
			ProtocolImpl.ResetMethod.BoilerDefaultValues => ResetMethod.BoilerDefaultValues, 
			ProtocolImpl.ResetMethod.EepromReset => ResetMethod.EepromReset, 
			ProtocolImpl.ResetMethod.FactoryReset => ResetMethod.FactoryReset, 
			ProtocolImpl.ResetMethod.MaterialDefaultValues => ResetMethod.MaterialDefaultValues, 
			_ => (ResetMethod)(ushort)mode, 
		};
	}

	/// <summary>
	/// Holds the same four pairs as ToCommonType in reverse, so named methods round-trip. An
	/// unnamed common value is passed through ushort and reaches the legacy side as its raw low 16
	/// bits.
	/// </summary>
	internal static ProtocolImpl.ResetMethod ToLegacyType(this ResetMethod mode)
	{
		return mode switch
		{
			ResetMethod.BoilerDefaultValues => ProtocolImpl.ResetMethod.BoilerDefaultValues, 
			ResetMethod.EepromReset => ProtocolImpl.ResetMethod.EepromReset, 
			ResetMethod.FactoryReset => ProtocolImpl.ResetMethod.FactoryReset, 
			ResetMethod.MaterialDefaultValues => ProtocolImpl.ResetMethod.MaterialDefaultValues, 
			_ => (ProtocolImpl.ResetMethod)(ushort)mode, 
		};
	}

	/// <summary>
	/// All seventeen named languages map by name. The fallback narrows through byte and keeps only
	/// the low 8 bits, so a numeric value of 300 would arrive as 44 (300 - 256).
	/// </summary>
	internal static LanguageIndex ToLegacyType(this Language lang)
	{
		return lang switch
		{
			Language.German => LanguageIndex.German, 
			Language.English => LanguageIndex.English, 
			Language.French => LanguageIndex.French, 
			Language.Italian => LanguageIndex.Italian, 
			Language.Slovenian => LanguageIndex.Slovenian, 
			Language.Czech => LanguageIndex.Czech, 
			Language.Polish => LanguageIndex.Polish, 
			Language.Swedish => LanguageIndex.Swedish, 
			Language.Spanish => LanguageIndex.Spanish, 
			Language.Hungarian => LanguageIndex.Hungarian, 
			Language.Finnish => LanguageIndex.Finnish, 
			Language.Danish => LanguageIndex.Danish, 
			Language.Dutch => LanguageIndex.Dutch, 
			Language.Russian => LanguageIndex.Russian, 
			Language.Serbian => LanguageIndex.Serbian, 
			Language.Croatian => LanguageIndex.Croatian, 
			Language.Slovak => LanguageIndex.Slovak, 
			_ => (LanguageIndex)(byte)lang, 
		};
	}

	/// <summary>
	/// Reverse of the language table above. Unnamed indexes are cast straight across with no
	/// narrowing.
	/// </summary>
	internal static Language ToCommonType(this LanguageIndex lang)
	{
		return lang switch
		{
			LanguageIndex.German => Language.German, 
			LanguageIndex.English => Language.English, 
			LanguageIndex.French => Language.French, 
			LanguageIndex.Italian => Language.Italian, 
			LanguageIndex.Slovenian => Language.Slovenian, 
			LanguageIndex.Czech => Language.Czech, 
			LanguageIndex.Polish => Language.Polish, 
			LanguageIndex.Swedish => Language.Swedish, 
			LanguageIndex.Spanish => Language.Spanish, 
			LanguageIndex.Hungarian => Language.Hungarian, 
			LanguageIndex.Finnish => Language.Finnish, 
			LanguageIndex.Danish => Language.Danish, 
			LanguageIndex.Dutch => Language.Dutch, 
			LanguageIndex.Russian => Language.Russian, 
			LanguageIndex.Serbian => Language.Serbian, 
			LanguageIndex.Croatian => Language.Croatian, 
			LanguageIndex.Slovak => Language.Slovak, 
			_ => (Language)lang, 
		};
	}

	/// <summary>
	/// Only Automatic and Off have arms, with Automatic becoming Auto; any other BoilerOnOff value
	/// is cast by number into PowerState.
	/// </summary>
	internal static PowerState ToCommonType(this BoilerOnOff state)
	{
		return state switch
		{
			BoilerOnOff.Automatic => PowerState.Auto, 
			BoilerOnOff.Off => PowerState.Off, 
			_ => (PowerState)state, 
		};
	}

	/// <summary>
	/// Inverse of the mapping above; an unnamed PowerState is narrowed through ushort before the
	/// cast.
	/// </summary>
	internal static BoilerOnOff ToLegacyType(this PowerState state)
	{
		return state switch
		{
			PowerState.Auto => BoilerOnOff.Automatic, 
			PowerState.Off => BoilerOnOff.Off, 
			_ => (BoilerOnOff)(ushort)state, 
		};
	}

	/// <summary>
	/// Pairs legacy states with differently named common states, e.g. ExtraHeating to EcoTemporär
	/// and Lowering to EcoTemporärMitTimer. ToLegacyType below holds the same thirteen pairs in
	/// reverse, so named states round-trip, and any other value is cast by number.
	/// </summary>
	internal static State ToCommonType(this HeatingCircuitState state)
	{
		return state switch
		{
			HeatingCircuitState.Off => State.Off, 
			HeatingCircuitState.Automatic => State.Auto, 
			HeatingCircuitState.ExtraHeating => State.EcoTemporär, 
			HeatingCircuitState.Lowering => State.EcoTemporärMitTimer, 
			HeatingCircuitState.PermaLowering => State.EcoDauerhaft, 
			HeatingCircuitState.Party => State.Party, 
			HeatingCircuitState.PermaPartyViaFra => State.PartyDauerhaft, 
			HeatingCircuitState.HolidayProgram => State.Urlaub, 
			HeatingCircuitState.WarmUpProgramActive => State.Vorheizen, 
			HeatingCircuitState.External => State.External, 
			HeatingCircuitState.ChimneySweepActive => State.KaminAKTIV, 
			HeatingCircuitState.OffViaFra => State.OffViaFRA, 
			HeatingCircuitState.AutoViaThermostat => State.AutoMitRaumthermostat, 
			_ => (State)state, 
		};
	}

	/// <summary>
	/// Reverse of the table above; both tables must change together for round trips to hold. The
	/// fallback narrows through byte, keeping the low 8 bits.
	/// </summary>
	internal static HeatingCircuitState ToLegacyType(this State state)
	{
		return state switch
		{
			State.Off => HeatingCircuitState.Off, 
			State.Auto => HeatingCircuitState.Automatic, 
			State.EcoTemporär => HeatingCircuitState.ExtraHeating, 
			State.EcoTemporärMitTimer => HeatingCircuitState.Lowering, 
			State.EcoDauerhaft => HeatingCircuitState.PermaLowering, 
			State.Party => HeatingCircuitState.Party, 
			State.PartyDauerhaft => HeatingCircuitState.PermaPartyViaFra, 
			State.Urlaub => HeatingCircuitState.HolidayProgram, 
			State.Vorheizen => HeatingCircuitState.WarmUpProgramActive, 
			State.External => HeatingCircuitState.External, 
			State.KaminAKTIV => HeatingCircuitState.ChimneySweepActive, 
			State.OffViaFRA => HeatingCircuitState.OffViaFra, 
			State.AutoMitRaumthermostat => HeatingCircuitState.AutoViaThermostat, 
			_ => (HeatingCircuitState)(byte)state, 
		};
	}

	/// <summary>
	/// The pairing crosses names: EcoTemporär goes to ExtraLoading and EcoDauerhaft goes to
	/// ExtraHeating. Any other state narrows through byte before the cast.
	/// </summary>
	internal static WaterBoilerState ToLegacyType(this BoilerState state)
	{
		return state switch
		{
			BoilerState.Auto => WaterBoilerState.Automatic, 
			BoilerState.EcoTemporär => WaterBoilerState.ExtraLoading, 
			BoilerState.EcoDauerhaft => WaterBoilerState.ExtraHeating, 
			BoilerState.Urlaub => WaterBoilerState.HolidayProgram, 
			_ => (WaterBoilerState)(byte)state, 
		};
	}

	/// <summary>
	/// Reverse of the four pairs above, so the named hot-water states round-trip; other values are
	/// cast directly.
	/// </summary>
	internal static BoilerState ToCommonType(this WaterBoilerState state)
	{
		return state switch
		{
			WaterBoilerState.Automatic => BoilerState.Auto, 
			WaterBoilerState.ExtraLoading => BoilerState.EcoTemporär, 
			WaterBoilerState.ExtraHeating => BoilerState.EcoDauerhaft, 
			WaterBoilerState.HolidayProgram => BoilerState.Urlaub, 
			_ => (BoilerState)state, 
		};
	}

	/// <summary>
	/// Unknown becomes ReleaseInactive1. ToCommonType below turns both inactive codes into Unknown,
	/// so a legacy ReleaseInactive2 that goes to common and back comes out as ReleaseInactive1.
	/// </summary>
	internal static ProtocolImpl.BoilerReleaseCode ToLegacyType(this BoilerReleaseCode state)
	{
		return state switch
		{
			BoilerReleaseCode.ReleaseActiveBoilerNotReleased => ProtocolImpl.BoilerReleaseCode.ReleaseActiveBoilerNotReleased, 
			BoilerReleaseCode.ReleaseActiveBoilerReleased => ProtocolImpl.BoilerReleaseCode.ReleaseActiveBoilerReleased, 
			BoilerReleaseCode.Unknown => ProtocolImpl.BoilerReleaseCode.ReleaseInactive1, 
			_ => (ProtocolImpl.BoilerReleaseCode)(ushort)state, 
		};
	}

	/// <summary>
	/// ReleaseInactive1 and ReleaseInactive2 both become Unknown, so the common side cannot tell
	/// them apart; the two active codes map by name.
	/// </summary>
	internal static BoilerReleaseCode ToCommonType(this ProtocolImpl.BoilerReleaseCode state)
	{
		return state switch
		{
			ProtocolImpl.BoilerReleaseCode.ReleaseActiveBoilerNotReleased => BoilerReleaseCode.ReleaseActiveBoilerNotReleased, 
			ProtocolImpl.BoilerReleaseCode.ReleaseActiveBoilerReleased => BoilerReleaseCode.ReleaseActiveBoilerReleased, 
			ProtocolImpl.BoilerReleaseCode.ReleaseInactive1 => BoilerReleaseCode.Unknown, 
			ProtocolImpl.BoilerReleaseCode.ReleaseInactive2 => BoilerReleaseCode.Unknown, 
			_ => (BoilerReleaseCode)state, 
		};
	}

	/// <summary>
	/// Maps six named button functions; Automatic becomes Auto and the others keep their names. Any
	/// other id is cast by number into Function.
	/// </summary>
	internal static Function ToCommonType(this ButtonFunctionId func)
	{
		return func switch
		{
			ButtonFunctionId.ExtraHeating => Function.ExtraHeating, 
			ButtonFunctionId.ChimneySweeperNominalLoad => Function.ChimneySweeperNominalLoad, 
			ButtonFunctionId.ChimneySweeperPartialLoad => Function.ChimneySweeperPartialLoad, 
			ButtonFunctionId.ServiceFunction => Function.ServiceFunction, 
			ButtonFunctionId.Automatic => Function.Auto, 
			ButtonFunctionId.Off => Function.Off, 
			_ => (Function)func, 
		};
	}

	/// <summary>
	/// Inverse of the six pairs above; an unnamed Function is narrowed through ushort before it
	/// becomes a ButtonFunctionId.
	/// </summary>
	internal static ButtonFunctionId ToLegacyType(this Function func)
	{
		return func switch
		{
			Function.ExtraHeating => ButtonFunctionId.ExtraHeating, 
			Function.ChimneySweeperNominalLoad => ButtonFunctionId.ChimneySweeperNominalLoad, 
			Function.ChimneySweeperPartialLoad => ButtonFunctionId.ChimneySweeperPartialLoad, 
			Function.ServiceFunction => ButtonFunctionId.ServiceFunction, 
			Function.Auto => ButtonFunctionId.Automatic, 
			Function.Off => ButtonFunctionId.Off, 
			_ => (ButtonFunctionId)(ushort)func, 
		};
	}
}
