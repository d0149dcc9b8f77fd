/*
 * Classifies menu entry display types by whether the entry shows a list of strings.
 */
using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.Util;

internal static class Extensions
{
	/// <summary>
	/// Returns true for exactly the sixteen display types listed and false for every other value,
	/// including numbers the enum does not name. A new string-list type is only recognised once it
	/// is added to these cases.
	/// </summary>
	public static bool IsStringListDisplayType(this MenuEntryDisplayType type)
	{
		switch (type)
		{
			case MenuEntryDisplayType.StringParameterSecondaryBoiler:
			case MenuEntryDisplayType.WeekdayParameter:
			case MenuEntryDisplayType.ShowOperationalState:
			case MenuEntryDisplayType.SwitchingTimesWeekdayParameter:
			case MenuEntryDisplayType.StringSelectionOperationMode:
			case MenuEntryDisplayType.SelectionMenuControlDevices:
			case MenuEntryDisplayType.StringReadonlyRemoteAdjuster:
			case MenuEntryDisplayType.SelectionMaterial:
			case MenuEntryDisplayType.SelectionIgnitionMode:
			case MenuEntryDisplayType.AssignHeatingCircuitToADisplay:
			case MenuEntryDisplayType.AssignDhwTankToADisplay:
			case MenuEntryDisplayType.BoilerSelection:
			case MenuEntryDisplayType.BoilerSelectionP4:
			case MenuEntryDisplayType.StringListSelectionParameter:
			case MenuEntryDisplayType.StringListSelectionReadonly:
			case MenuEntryDisplayType.HeatingCircuitOperationMode:
				return true;
			default:
				return false;
		}
	}
}
