using System.Windows;

namespace Visualization.App.View.Controls
{
	/// <summary>
	/// Integer up-down control. Its value cannot exceed int.MaxValue (2147483647).
	/// </summary>
	[TemplatePartAttribute(Name = "PART_InputTextBox", Type = typeof(System.Windows.Controls.TextBox))]
	[TemplatePartAttribute(Name = "PART_CaretUp", Type = typeof(System.Windows.Controls.Primitives.RepeatButton))]
	[TemplatePartAttribute(Name = "PART_CaretDown", Type = typeof(System.Windows.Controls.Primitives.RepeatButton))]
	public class NumericUpDownInt : AbstractNumericUpDown<int>
	{
		/// <summary>
		/// Runs once before the first instance is created, so every instance sees the overridden
		/// style key.
		/// </summary>
		static NumericUpDownInt()
		{
			// The default style is looked up by this type's own key; without it, an inherited
			// base-type key is used.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDownInt), new FrameworkPropertyMetadata(typeof(NumericUpDownInt)));
		}

		/// <summary>
		/// Integers have no decimal precision
		/// </summary>
		public override int DecimalsToShow { get { return 0; } set { } }
	}
}
