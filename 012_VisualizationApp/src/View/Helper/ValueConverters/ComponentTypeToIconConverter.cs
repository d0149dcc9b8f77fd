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
				case ComponentType.Kessel:
					return "SYS_Kessel";

				case ComponentType.VL:
					return "SYS_Buffer";

				case ComponentType.RL:
					return "SYS_Buffer";

				case ComponentType.Absperrklappe:
					return "SYS_ToggleMultiple";

				case ComponentType.Pumpe:
					return "SYS_CircPump";

				case ComponentType.HydraulikModul:
					return "SYS_Module";

				case ComponentType.DiffRegler:
					return "SYS_DiffRegulator";

				case ComponentType.Endschalter:
					return "SYS_Austragung";

				case ComponentType.PWT:
					return "SYS_PumpCtrl";

				case ComponentType.Heat:
					return "SYS_Heat";

				case ComponentType.Warmwasser:
					return "SYS_Water";

				case ComponentType.SA:
					return "SYS_SparkPlug";

				case ComponentType.BIO:
					return "SYS_Kessel";

				case ComponentType.OemRegelung:
					return "SYS_Solar";

				case ComponentType.Sk1:
				case ComponentType.Sk2:
					return "SYS_Solar";

				// Status, signal and manual-control types all share the single toggle icon.
				case ComponentType.Störung:
				case ComponentType.Globalmeldung:
				case ComponentType.Tuer:
				case ComponentType.KesselBereit:
				case ComponentType.KanRegler:
				case ComponentType.KesselWarnmeldung:
				case ComponentType.KesselStoermeldung:
				case ComponentType.RaumBetrieb:
				case ComponentType.SolarBetrieb:
				case ComponentType.PufferBetrieb:
				case ComponentType.FreigabeZubringer:
				case ComponentType.HandKesselStart:
				case ComponentType.HandPuPuStart:
				case ComponentType.HandSoPuStart:
				case ComponentType.HandStart:
				case ComponentType.HandStoppNurKessel:
				case ComponentType.HandStoppPuPu:
				case ComponentType.HandStoppSoPu:
				case ComponentType.PufferkreisPumpeL:
				case ComponentType.RaumkreisPumpeL:
				case ComponentType.ReglerFreigabe:
				case ComponentType.SolarkreisPumpeL:
				case ComponentType.StbWw:
				case ComponentType.UmlaufpumpeL:
				case ComponentType.WarmwasserkreisPumpeL:
				case ComponentType.Nachlaufpumpe:
				case ComponentType.Nachlaufpumpe2:
				case ComponentType.Nachlaufpumpe3:
				case ComponentType.Nachlaufpumpe4:
				case ComponentType.Nachlaufpumpe5:
				case ComponentType.Nachlaufpumpe6:
				case ComponentType.KesselUeLastTemp:
				case ComponentType.KesselUeLastZeit:
				case ComponentType.Solarautomatikbetrieb:
				case ComponentType.StaticValue:
				case ComponentType.KritischeKomponente:
				case ComponentType.Texteingabe:
					return "SYS_ToggleSingle";

				case ComponentType.Thermostat:
					return "SYS_Thermostat";

				case ComponentType.AutonomerVerbraucher:
					return "SYS_AutonomicLoad";

				case ComponentType.BHQ:
					return "SYS_HeatSource";

				case ComponentType.Ablademodul:
					return "SYS_Austragung";

				case ComponentType.Pelletsilo:
					return "SYS_FillLevel";

				case ComponentType.Druck:
					return "SYS_Display";

				case ComponentType.PR:
					return "SYS_Display";

				case ComponentType.Systemtrennung:
					return "SYS_SystemSeparation";

				case ComponentType.DrehzahlgeregelteHydraulikModul:
				case ComponentType.ExterneHydraulikModul:
				case ComponentType.PwmGeregelteHydraulikModul:
				case ComponentType.SpwHydraulikmodul:
				case ComponentType.SsHydraulikModul:
				case ComponentType.StellmotorHydraulikModul:
				case ComponentType.VithHydraulikmodul:
				case ComponentType.ZirkulationsmodulThermostat:
					return "SYS_Module";

				case ComponentType.SPS:
					return "SYS_SPS";

				case ComponentType.Invalid:
				case ComponentType.UNDEFINED:
				// Types without a case here, new enum members included, get the single toggle icon
				// and not the error icon.
				default:
					return "SYS_ToggleSingle";
			}
		}

		#endregion
	}
}
