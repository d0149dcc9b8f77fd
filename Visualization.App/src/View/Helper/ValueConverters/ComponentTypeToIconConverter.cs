using System;
using System.Windows.Data;
using Communication.Common.Api.Requests.Components;
using System.Globalization;
using System.Windows;

namespace Visualization.App.View.Helper.ValueConverters
{
	/// <summary>
	/// Defines a converter that converts a Component it's ComponentType into a ressource Key.
	/// If you want to have a different Icon depending on the ComponentType you have to add a row in the application resources.
	/// e.g. "SYS_Kessel01"
	/// If there is no special icon that matches the ComponentType the converter looks if there is a non type counter specific Icon e.g. "SYS_Kessel"
	/// If there is nothing the method returs a fallbackvalue for an error icon.
	/// </summary>
	public class ComponentTypeToIconConverter : IValueConverter
	{
		#region Interface IValueConverter

		/// <summary>
		/// Looks up icons in three steps: a key with the two-digit type counter, e.g. "SYS_Pump"
		/// with counter 1 gives "SYS_Pump01", then the base key, then the fire icon.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is not Component component)
			{
				return GetFallbackValue();
			}

			ComponentType componentType = component.Type;
			int typeCounter = component.TypeCounter;

			string baseKey = MapComponentType(in componentType);
			
			// e.g.: "SYS_Pump01"
			string typeSpecificKey = $"{baseKey}{typeCounter:D2}";

			// Application.Current must be set; TryFindResource returns null instead of throwing
			// when a key is missing.
			object? typeSpecificValue = Application.Current.TryFindResource(typeSpecificKey);
			if (typeSpecificValue is not null)
			{
				return typeSpecificValue;
			}

			// fallback wenn type specific resource nicht existiert.
			object? baseValue = Application.Current.TryFindResource(baseKey ?? string.Empty);
			if (baseValue is not null)
			{
				return baseValue;
			}

			return GetFallbackValue();
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}

		/// <summary>
		/// When even "MODE_Fire" is missing, DoNothing leaves the bound icon unchanged.
		/// </summary>
		private static object GetFallbackValue()
		{
			object? fallback = Application.Current.TryFindResource("MODE_Fire");
			return fallback ?? Binding.DoNothing;
		}

		/// <summary>
		/// Each returned string must match a resource key exactly. Several types share one key, so
		/// a counter-specific resource under a shared key applies to all of those types.
		/// </summary>
		private static string MapComponentType(in ComponentType componentType)
		{
			// Iconnames in ResourceKey.

			switch (componentType)
			{
				case ComponentType.Boiler:
				case ComponentType.SecondaryBoiler:
					return "SYS_Kessel";

				case ComponentType.Buffer:
				case ComponentType.BufferDual:
					return "SYS_Buffer";

				case ComponentType.SwitchingValve:
				case ComponentType.SwitchingValve3200:
					return "SYS_ToggleMultiple";

				case ComponentType.CirculationPump:
				case ComponentType.NetworkPump:
					return "SYS_CircPump";

				case ComponentType.DifferentialRegulator:
					return "SYS_DiffRegulator";

				case ComponentType.Discharge:
					return "SYS_Austragung";

				case ComponentType.HeatingCircuit:
					return "SYS_Heat";

				case ComponentType.HotWaterTank:
					return "SYS_Water";

				case ComponentType.Ignition:
					return "SYS_SparkPlug";

				case ComponentType.Solar:
				case ComponentType.SolarCircuit:
					return "SYS_Solar";

				case ComponentType.ThermostatController:
					return "SYS_Thermostat";

				case ComponentType.AutonomousConsumer:
					return "SYS_AutonomicLoad";

				case ComponentType.ExternalEnergySource:
					return "SYS_HeatSource";

				case ComponentType.MaterialStorage:
				case ComponentType.FeedTank:
					return "SYS_FillLevel";

				case ComponentType.Display:
				case ComponentType.RoomDisplay:
					return "SYS_Display";

				case ComponentType.SystemSeparation:
					return "SYS_SystemSeparation";

				case ComponentType.HydraulicModule:
				case ComponentType.AnalogModule:
				case ComponentType.CoreModule:
				case ComponentType.DigitalModule:
				case ComponentType.HeatingCircuitModule:
				case ComponentType.PelletModule:
				case ComponentType.ReturnFlowMixingValveModule:
				case ComponentType.RoomControlModule:
					return "SYS_Module";

				case ComponentType.None:
				case ComponentType.Undefined:
				// Types without a case here (status, signal and manual-control types among them),
				// new enum members included, get the single toggle icon and not the error icon.
				default:
					return "SYS_ToggleSingle";
			}
		}

		#endregion
	}
}
