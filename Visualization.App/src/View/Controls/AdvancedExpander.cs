/*
 * Expander whose template header element can be hidden through the ShowHeader property. The header
 * is found by part name when the template is applied, and its visibility is set there and in the
 * property-changed callback, so a value set before the template exists still takes effect once the
 * template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using Logging;

namespace Visualization.App.View.Controls
{
    [TemplatePart(Name = "PART_ExpanderHeader", Type = typeof(FrameworkElement))]
    internal class AdvancedExpander : Expander
    {
        static AdvancedExpander()
        {
            // ShowHeader defaults to true, so the header stays visible unless it is turned off.
            ShowHeaderProperty = DependencyProperty.Register("ShowHeader", typeof(bool), typeof(AdvancedExpander),
                new FrameworkPropertyMetadata(true, OnShowHeaderChanged));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvancedExpander), new FrameworkPropertyMetadata(typeof(AdvancedExpander)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _expanderHeader = GetTemplateChild("PART_ExpanderHeader") as FrameworkElement;
            if (_expanderHeader is null)
            {
                // Without the named part the header cannot be toggled, and later ShowHeader
                // changes also do nothing because the callback skips a null header.
                Logger.Default().Warn("Did not resolved all parts for AdvancedExpander control!");
                return;
            }

            // Collapsed rather than Hidden, so a hidden header takes no layout space.
            _expanderHeader.Visibility = ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        }

        private FrameworkElement _expanderHeader;
        public bool ShowHeader
        {
            get => (bool)GetValue(ShowHeaderProperty);
            set => SetValue(ShowHeaderProperty, value);
        }

        public static readonly DependencyProperty ShowHeaderProperty;

        private static void OnShowHeaderChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not AdvancedExpander expander)
            {
                return;
            }

            // Before OnApplyTemplate runs this field is still null and the change is skipped;
            // OnApplyTemplate then applies the current value.
            FrameworkElement header = expander._expanderHeader;
            if (header is not null)
            {
                header.Visibility = expander.ShowHeader ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
