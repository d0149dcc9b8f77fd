using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
	/// <summary> defines a converter that converts a list into a visibility. If the string form of any item equals the parameter
	/// "Visible" is returned, otherwise "Collapsed". </summary>
	[ValueConversion(typeof(int), typeof(bool))]
	public class CollectionContainsToVisibilityConverter : IValueConverter
	{
		#region Interface IValueConverter

		/// <summary>
		/// Compares the ToString form of each item with the parameter, so a parameter of "3"
		/// matches an int item 3. A null item throws here.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is IList collection)
			{
				List<object> list = new List<object>();
				foreach (object item in collection)
				{
					list.Add(item);
				}
				return list.Select(x => x.ToString()).Contains(parameter) ? Visibility.Visible : Visibility.Collapsed;
			}
			// Anything that is not an IList, null included, hides the element.
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}

		#endregion
	}
}
