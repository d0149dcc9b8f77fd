/*
 * Declares WPF buttons that carry icon settings as dependency properties, so styles, templates and
 * bindings can set them. IconButtonBase holds the shared visibility, size and margin values.
 * SvgIconButton adds a string SVG path, and IconButton adds a Material Design PackIconKind.
 * SvgIconRepeatButton derives from RepeatButton instead of Button, so it cannot inherit
 * IconButtonBase and registers its own copies of all five properties. The classes only store these
 * values; none of them reads its own icon properties.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Provides common icon properties for buttons.
    /// </summary>
    internal abstract class IconButtonBase : Button
    {
        /// <summary>
        /// Icons count as visible by default: the registered default is true, so a button that
        /// never sets this property still reports a visible icon.
        /// </summary>
        public static readonly DependencyProperty IsIconVisibleProperty = DependencyProperty.Register(
            nameof(IsIconVisible),
            typeof(bool),
            typeof(IconButtonBase),
            new FrameworkPropertyMetadata(true));

        /// <summary>
        /// The default is written as 0.0 rather than 0 because WPF checks the default against the
        /// registered double type. It rejects an int at registration, which would make the type's
        /// static initialization fail.
        /// </summary>
        public static readonly DependencyProperty IconHeightProperty = DependencyProperty.Register(
            nameof(IconHeight),
            typeof(double),
            typeof(IconButtonBase),
            new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// Like IconHeight, the width stays zero until a style or caller sets it.
        /// </summary>
        public static readonly DependencyProperty IconWidthProperty = DependencyProperty.Register(
            nameof(IconWidth),
            typeof(double),
            typeof(IconButtonBase),
            new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// new Thickness() is a zero margin on all four sides.
        /// </summary>
        public static readonly DependencyProperty IconMarginProperty = DependencyProperty.Register(
            nameof(IconMargin),
            typeof(Thickness),
            typeof(IconButtonBase),
            new FrameworkPropertyMetadata(new Thickness()));

        public bool IsIconVisible
        {
            // The CLR wrappers only forward to GetValue and SetValue. XAML, bindings and styles
            // set the dependency property directly, so any logic added to these accessors would be
            // skipped for them.
            get => (bool)GetValue(IsIconVisibleProperty);
            set => SetValue(IsIconVisibleProperty, value);
        }

        public double IconHeight
        {
            get => (double)GetValue(IconHeightProperty);
            set => SetValue(IconHeightProperty, value);
        }

        public double IconWidth
        {
            get => (double)GetValue(IconWidthProperty);
            set => SetValue(IconWidthProperty, value);
        }

        public Thickness IconMargin
        {
            get => (Thickness)GetValue(IconMarginProperty);
            set => SetValue(IconMarginProperty, value);
        }
    }

    /// <summary>
    /// Represents a button with a configurable SVG icon.
    /// </summary>
    internal class SvgIconButton : IconButtonBase
    {
        /// <summary>
        /// A null change callback leaves the default at the string type's default, so a button with
        /// no path set reports null rather than an empty string.
        /// </summary>
        public static readonly DependencyProperty SvgPathProperty = DependencyProperty.Register(
            nameof(SvgPath),
            typeof(string),
            typeof(SvgIconButton),
            new FrameworkPropertyMetadata(default(PropertyChangedCallback)));

        public string SvgPath
        {
            get => (string)GetValue(SvgPathProperty);
            set => SetValue(SvgPathProperty, value);
        }
    }

    /// <summary>
    /// Represents a Button with a configurable icon.
    /// </summary>
    internal class IconButton : IconButtonBase
    {
        /// <summary>
        /// The default is default(PackIconKind), the enum's zero value, because the property is a
        /// non-nullable enum and cannot start out null.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty = DependencyProperty.Register(
            nameof(IconKind),
            typeof(PackIconKind),
            typeof(IconButton),
            new FrameworkPropertyMetadata(
                default(PackIconKind)));

        public PackIconKind IconKind
        {
            get => (PackIconKind)GetValue(IconKindProperty);
            set => SetValue(IconKindProperty, value);
        }
    }

    /// <summary>
    /// Represents a RepeatButton with a configurable SVG icon.
    /// </summary>
    internal class SvgIconRepeatButton : System.Windows.Controls.Primitives.RepeatButton
    {
        // Define dependency properties for icon visibility, size, and position
        public static readonly DependencyProperty SvgPathProperty = DependencyProperty.Register(
            nameof(SvgPath),
            typeof(string),
            typeof(SvgIconRepeatButton),
            new FrameworkPropertyMetadata(default(PropertyChangedCallback)));

        /// <summary>
        /// The defaults match IconButtonBase: visible, zero height and width, and a zero margin.
        /// These properties are owned by SvgIconRepeatButton, so values set through
        /// IconButtonBase's properties do not reach this control.
        /// </summary>
        public static readonly DependencyProperty IsIconVisibleProperty = DependencyProperty.Register(
            nameof(IsIconVisible),
            typeof(bool),
            typeof(SvgIconRepeatButton),
            new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty IconHeightProperty = DependencyProperty.Register(
            nameof(IconHeight),
            typeof(double),
            typeof(SvgIconRepeatButton),
            new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty IconWidthProperty = DependencyProperty.Register(
            nameof(IconWidth),
            typeof(double),
            typeof(SvgIconRepeatButton),
            new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty IconMarginProperty = DependencyProperty.Register(
            nameof(IconMargin),
            typeof(Thickness),
            typeof(SvgIconRepeatButton),
            new FrameworkPropertyMetadata(new Thickness()));

        // Provide properties for setting and getting the dependency properties
        public string SvgPath
        {
            get => (string)GetValue(SvgPathProperty);
            set => SetValue(SvgPathProperty, value);
        }

        public bool IsIconVisible
        {
            get => (bool)GetValue(IsIconVisibleProperty);
            set => SetValue(IsIconVisibleProperty, value);
        }

        public double IconHeight
        {
            get => (double)GetValue(IconHeightProperty);
            set => SetValue(IconHeightProperty, value);
        }

        public double IconWidth
        {
            get => (double)GetValue(IconWidthProperty);
            set => SetValue(IconWidthProperty, value);
        }

        public Thickness IconMargin
        {
            get => (Thickness)GetValue(IconMarginProperty);
            set => SetValue(IconMarginProperty, value);
        }
    }
}
