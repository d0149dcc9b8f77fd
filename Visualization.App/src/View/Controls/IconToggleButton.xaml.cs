/*
 * Code-behind for a toggle control that shows left, middle and right icons, each with its own SVG
 * path, brush, padding, size and tooltip held in dependency properties. The left and right icons
 * default to switch-off and switch-on images, the middle icon has no default image, and all three
 * share one grey brush. Class-level metadata overrides give each instance a 76 by 32 size and a
 * hand cursor unless these are set otherwise. The three mouse handlers feed OnIconClicked. Only in
 * three-state mode does it set IsChecked straight to false, null or true for the clicked icon and
 * stop the event there.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Logging;

namespace Visualization.App.View.Controls
{
    internal partial class IconToggleButton
    {
        /// <summary>
        /// The resource paths are compile-time constants, so RESOURCE_PATH_ICON_ON becomes
        /// /Resources/Images/Icons/UI_SwitchOn.svg and can serve as a metadata default.
        /// </summary>
        private const string BASE_PATH = @"/Resources/Images/Icons/";
        private const string RESOURCE_PATH_ICON_OFF = BASE_PATH + @"UI_SwitchOff.svg";
        private const string RESOURCE_PATH_ICON_ON = BASE_PATH + @"UI_SwitchOn.svg";

        /// <summary>
        /// This single brush, a grey with all three channels at 117, is the default for all three
        /// foreground properties. Every IconToggleButton that keeps the default therefore shares
        /// the same object, which the constructor freezes so no instance can modify it for the
        /// others.
        /// </summary>
        private static readonly Brush DEFAULT_BRUSH = new SolidColorBrush(Color.FromRgb(117, 117, 117));
        /// <summary>
        /// Thickness takes left, top, right and bottom, giving 10 units beside the icon on each
        /// side and 8 above and below it.
        /// </summary>
        private static readonly Thickness DEFAULT_ICON_PADDING = new Thickness(10.0, 8.0, 10.0, 8.0);
        /// <summary>
        /// Width and height are doubles because they become the defaults of the inherited
        /// WidthProperty and HeightProperty in the static constructor.
        /// </summary>
        private const double DEFAULT_WIDTH = 76.0;
        private const double DEFAULT_HEIGHT = 32.0;
        /// <summary>
        /// Icon sizes are int to match the int type registered for the six icon size properties; a
        /// double here would be rejected as a default at registration.
        /// </summary>
        private const int DEFAULT_ICON_HEIGHT = 12;
        private const int DEFAULT_ICON_WIDTH = 12;

        public static readonly DependencyProperty RightSvgPathProperty = DependencyProperty.Register(
            nameof(RightSvgPath),
            typeof(string),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(RESOURCE_PATH_ICON_ON));

        public static readonly DependencyProperty LeftSvgPathProperty = DependencyProperty.Register(
            nameof(LeftSvgPath),
            typeof(string),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(RESOURCE_PATH_ICON_OFF));

        /// <summary>
        /// The middle icon has no default path: the null callback leaves its default at null,
        /// unlike the left and right paths.
        /// </summary>
        public static readonly DependencyProperty MiddleSvgPathProperty = DependencyProperty.Register(
            nameof(MiddleSvgPath),
            typeof(string),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(default(PropertyChangedCallback)));

        public static readonly DependencyProperty RightForegroundBrushProperty = DependencyProperty.Register(
            nameof(RightForegroundBrush),
            typeof(Brush),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_BRUSH));

        public static readonly DependencyProperty LeftForegroundBrushProperty = DependencyProperty.Register(
            nameof(LeftForegroundBrush),
            typeof(Brush),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_BRUSH));

        public static readonly DependencyProperty MiddleForegroundBrushProperty = DependencyProperty.Register(
            nameof(MiddleForegroundBrush),
            typeof(Brush),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_BRUSH));

        public static readonly DependencyProperty RightIconPaddingProperty = DependencyProperty.Register(
            nameof(RightIconPadding),
            typeof(Thickness),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_PADDING));

        public static readonly DependencyProperty LeftIconPaddingProperty = DependencyProperty.Register(
            nameof(LeftIconPadding),
            typeof(Thickness),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_PADDING));

        public static readonly DependencyProperty MiddleIconPaddingProperty = DependencyProperty.Register(
            nameof(MiddleIconPadding),
            typeof(Thickness),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_PADDING));

        public static readonly DependencyProperty RightIconHeightProperty = DependencyProperty.Register(
            nameof(RightIconHeight),
            typeof(int),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_HEIGHT));

        public static readonly DependencyProperty LeftIconHeightProperty = DependencyProperty.Register(
            nameof(LeftIconHeight),
            typeof(int),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_HEIGHT));

        public static readonly DependencyProperty MiddleIconHeightProperty = DependencyProperty.Register(
            nameof(MiddleIconHeight),
            typeof(int),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_HEIGHT));

        public static readonly DependencyProperty RightIconWidthProperty = DependencyProperty.Register(
            nameof(RightIconWidth),
            typeof(int),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_WIDTH));

        public static readonly DependencyProperty LeftIconWidthProperty = DependencyProperty.Register(
            nameof(LeftIconWidth),
            typeof(int),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_WIDTH));

        public static readonly DependencyProperty MiddleIconWidthProperty = DependencyProperty.Register(
            nameof(MiddleIconWidth),
            typeof(int),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(DEFAULT_ICON_WIDTH));

        /// <summary>
        /// Tooltips for all three icons default to null.
        /// </summary>
        public static readonly DependencyProperty RightIconToolTipProperty = DependencyProperty.Register(
            nameof(RightIconToolTip),
            typeof(string),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(default(PropertyChangedCallback)));

        public static readonly DependencyProperty MiddleIconToolTipProperty = DependencyProperty.Register(
            nameof(MiddleIconToolTip),
            typeof(string),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(default(PropertyChangedCallback)));

        public static readonly DependencyProperty LeftIconToolTipProperty = DependencyProperty.Register(
            nameof(LeftIconToolTip),
            typeof(string),
            typeof(IconToggleButton),
            new FrameworkPropertyMetadata(default(PropertyChangedCallback)));

        static IconToggleButton()
        {
            // OverrideMetadata changes the inherited defaults for this type only, so other
            // controls keep their own Width, Height and Cursor defaults. WPF allows one override
            // per property and type, and a static constructor runs once.
            WidthProperty.OverrideMetadata(typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_WIDTH));
            HeightProperty.OverrideMetadata(typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_HEIGHT));
            CursorProperty.OverrideMetadata(typeof(IconToggleButton), new FrameworkPropertyMetadata(Cursors.Hand));
        }

        public IconToggleButton()
        {
            // The IsFrozen check skips the work for each instance after the first successful
            // freeze. Freeze throws InvalidOperationException when the brush cannot be frozen;
            // that failure is logged through the default logger, and construction goes on with the
            // brush still mutable.
            if (!DEFAULT_BRUSH.IsFrozen)
            {
                try
                {
                    DEFAULT_BRUSH.Freeze();
                }
                catch (InvalidOperationException e)
                {
                    Logger.Default().Error("Failed to freeze default brush.", e);
                }
            }

            InitializeComponent();
        }

        public string RightSvgPath
        {
            get => (string)GetValue(RightSvgPathProperty);
            set => SetValue(RightSvgPathProperty, value);
        }

        public string LeftSvgPath
        {
            get => (string)GetValue(LeftSvgPathProperty);
            set => SetValue(LeftSvgPathProperty, value);
        }

        public string MiddleSvgPath
        {
            get => (string)GetValue(MiddleSvgPathProperty);
            set => SetValue(MiddleSvgPathProperty, value);
        }

        public Brush RightForegroundBrush
        {
            get => (Brush)GetValue(RightForegroundBrushProperty);
            set => SetValue(RightForegroundBrushProperty, value);
        }

        public Brush LeftForegroundBrush
        {
            get => (Brush)GetValue(LeftForegroundBrushProperty);
            set => SetValue(LeftForegroundBrushProperty, value);
        }

        public Brush MiddleForegroundBrush
        {
            get => (Brush)GetValue(MiddleForegroundBrushProperty);
            set => SetValue(MiddleForegroundBrushProperty, value);
        }

        public Thickness RightIconPadding
        {
            get => (Thickness)GetValue(RightIconPaddingProperty);
            set => SetValue(RightIconPaddingProperty, value);
        }

        public Thickness LeftIconPadding
        {
            get => (Thickness)GetValue(LeftIconPaddingProperty);
            set => SetValue(LeftIconPaddingProperty, value);
        }

        public Thickness MiddleIconPadding
        {
            get => (Thickness)GetValue(MiddleIconPaddingProperty);
            set => SetValue(MiddleIconPaddingProperty, value);
        }

        public int RightIconHeight
        {
            get => (int)GetValue(RightIconHeightProperty);
            set => SetValue(RightIconHeightProperty, value);
        }

        public int LeftIconHeight
        {
            get => (int)GetValue(LeftIconHeightProperty);
            set => SetValue(LeftIconHeightProperty, value);
        }

        public int MiddleIconHeight
        {
            get => (int)GetValue(MiddleIconHeightProperty);
            set => SetValue(MiddleIconHeightProperty, value);
        }

        public int RightIconWidth
        {
            get => (int)GetValue(RightIconWidthProperty);
            set => SetValue(RightIconWidthProperty, value);
        }

        public int LeftIconWidth
        {
            get => (int)GetValue(LeftIconWidthProperty);
            set => SetValue(LeftIconWidthProperty, value);
        }

        public int MiddleIconWidth
        {
            get => (int)GetValue(MiddleIconWidthProperty);
            set => SetValue(MiddleIconWidthProperty, value);
        }

        public string RightIconToolTip
        {
            get => (string)GetValue(RightIconToolTipProperty);
            set => SetValue(RightIconToolTipProperty, value);
        }

        public string MiddleIconToolTip
        {
            get => (string)GetValue(MiddleIconToolTipProperty);
            set => SetValue(MiddleIconToolTipProperty, value);
        }

        public string LeftIconToolTip
        {
            get => (string)GetValue(LeftIconToolTipProperty);
            set => SetValue(LeftIconToolTipProperty, value);
        }

        private void LeftIcon_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The left icon selects the unchecked state, false.
            OnIconClicked(false, e);
        }

        private void MiddleIcon_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The middle icon selects the indeterminate state, null, which IsChecked can only hold
            // in three-state mode.
            OnIconClicked(null, e);
        }

        private void RightIcon_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The right icon selects the checked state, true.
            OnIconClicked(true, e);
        }

        private void OnIconClicked(bool? newState, RoutedEventArgs e)
        {
            // Outside three-state mode the method returns without marking the event handled, so
            // the press goes on to the button's normal handling.
            if (!IsThreeState)
            {
                return;
            }

            // IsChecked is set directly rather than advanced, so the clicked icon decides the
            // state. For example, with IsChecked true, a click on the left icon gives false, not
            // the null that a normal three-state toggle would move to next.
            IsChecked = newState;
            // Marking the mouse-down handled keeps it from reaching the button's own mouse
            // handling, which could otherwise start a click and move IsChecked on from the value
            // just set.
            e.Handled = true;
        }
    }
}
