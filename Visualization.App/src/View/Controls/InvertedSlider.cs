/*
 * Adds a slider value that runs in the opposite direction, mirrored between Minimum and Maximum
 * and kept in sync both ways. Changes to Value, Minimum or Maximum recompute InvertedValue, and
 * setting InvertedValue sets Value through its change callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls
{
	internal class InvertedSlider : Slider
	{
		// Using a attached DependencyProperty as the backing store for InvertedValue.  
		// This enables animation, styling, binding, etc...
		public static readonly DependencyProperty InvertedValueProperty =
			DependencyProperty.RegisterAttached("InvertedValue",
				typeof(double),
				typeof(InvertedSlider),
				new FrameworkPropertyMetadata(OnInvertedValueChangedCallback));

		public static double GetInvertedValue(UIElement element)
		{
			return (double)element.GetValue(InvertedValueProperty);
		}
		public static void SetInvertedValue(UIElement element, double value)
		{
			element?.SetValue(InvertedValueProperty, value);
		}

		private static void OnInvertedValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is InvertedSlider slider)
			{
				// Setting Value calls back into OnValueChanged, which in exact arithmetic writes
				// the same inverted number back. WPF raises no change for an equal value, so the
				// round trip stops there.
				slider.Value = FromInvertedValue(slider.Minimum, slider.Maximum, (double)e.NewValue);
			}
		}

		public double InvertedValue
		{
			get => (double)GetValue(InvertedValueProperty);
			set => SetValue(InvertedValueProperty, value);
		}

		protected override void OnValueChanged(double oldValue, double newValue)
		{
			base.OnValueChanged(oldValue, newValue);
			InvertedValue = ToInvertedValue(Minimum, Maximum, newValue);
		}

		protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
		{
			base.OnMaximumChanged(oldMaximum, newMaximum);
			// A range change moves the inverted value even when Value stays put: with minimum 0,
			// raising Maximum from 100 to 200 turns value 30 into inverted 170.
			InvertedValue = ToInvertedValue(Minimum, Maximum, Value);
		}

		protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
		{
			base.OnMinimumChanged(oldMinimum, newMinimum);
			InvertedValue = ToInvertedValue(Minimum, Maximum, Value);
		}

		/// <summary>
		/// Calculates the inverted value of a slider.
		/// </summary>
		private static double ToInvertedValue(double min, double max, double value)
		{
			// Mirrors the value about the middle of the range: with min 0 and max 100, value 30
			// gives 70. Applied twice, the formula returns its input, so FromInvertedValue uses
			// the same expression.
			return max - value + min;
		}

		/// <summary>
		/// Calculates the slider value of an inverted value.
		/// </summary>
		private static double FromInvertedValue(double min, double max, double invertedValue)
		{
			return max - invertedValue + min;
		}
	}
}
