using System;
using System.Windows;

namespace Visualization.App.View.Controls
{
	/// <summary>
	/// 128-bit integer up-down control. Its value cannot exceed Int128.MaxValue.
	/// </summary>
	[TemplatePartAttribute(Name = "PART_InputTextBox", Type = typeof(System.Windows.Controls.TextBox))]
	[TemplatePartAttribute(Name = "PART_CaretUp", Type = typeof(System.Windows.Controls.Primitives.RepeatButton))]
	[TemplatePartAttribute(Name = "PART_CaretDown", Type = typeof(System.Windows.Controls.Primitives.RepeatButton))]
	public class NumericUpDownInt128 : AbstractNumericUpDown<Int128>
	{
		/// <summary>
		/// Runs once before the first instance is created, so every instance sees the overridden
		/// style key.
		/// </summary>
		static NumericUpDownInt128()
		{
			// The default style is looked up by this type's own key; without it, an inherited
			// base-type key is used.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDownInt128), new FrameworkPropertyMetadata(typeof(NumericUpDownInt128)));
		}

		/// <summary>
		/// Integers have no decimal precision
		/// </summary>
		public override int DecimalsToShow { get { return 0; } set { } }
	}
}
