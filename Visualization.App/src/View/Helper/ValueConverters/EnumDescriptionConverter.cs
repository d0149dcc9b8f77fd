using System;
using System.Windows.Data;
using System.Globalization;
using Visualization.App;
using System.ComponentModel;

namespace Visualization.App.View.Helper.ValueConverters
{
	/// <summary>
	/// Converter class that converts an enum value into the text of its description attribute, or into its name if it has no attributes
	/// </summary>
	public class EnumDescriptionConverter : IValueConverter
	{
		#region Functions

		#region Private Functions

		/// <summary>
		/// returns a description from Enum values
		/// </summary>
		/// <param name="enumObj">enumvalue</param>
		/// <returns></returns>
		private string GetEnumDescription(System.Enum enumObj)
		{
			// Combined flag values or undefined numbers have no field of their own, so fieldInfo
			// is null and the catch returns an empty string.
			System.Reflection.FieldInfo fieldInfo = enumObj.GetType().GetField(enumObj.ToString());

			object[] attribArray = fieldInfo.GetCustomAttributes(false);

			if (attribArray.Length == 0)
			{
				return enumObj.ToString();
			}
			else
			{
				// Only the first attribute is read; if it is not a DescriptionAttribute the null
				// dereference ends in the catch.
				DescriptionAttribute attrib = attribArray[0] as DescriptionAttribute;
				return attrib!.Description;
			}
		}

		#endregion

		#endregion

		#region Interface IValueConverter

		//Convert our enum to string
		object IValueConverter.Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				System.Enum myEnum = (System.Enum)value;
				string description = GetEnumDescription(myEnum);
				return description;
			}
			catch (Exception ex)
			{
				// Failures go to the console, not the app logger, and show as an empty string.
				System.Console.WriteLine(ex);
			}

			return string.Empty;
		}

		//Required to avoid exeception
		object IValueConverter.ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Empty string is returned instead of throwing, so a two-way binding writes "" back to
			// the source.
			return string.Empty;
		}

		#endregion


	}

}
