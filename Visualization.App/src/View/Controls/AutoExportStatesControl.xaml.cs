/*
 * Defines a WPF user control that holds auto-export state as four dependency properties: two
 * flags, a collection of AutoExportStateItemViewModel items and an expanded flag. Each property
 * has an instance wrapper and a static Get/Set pair that read or write the same property on any
 * DependencyObject passed in. The static pairs tolerate a null object: bool getters return false,
 * the collection getter returns null, and setters do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.TitleBar;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for AutoExportStatesControl.xaml
    /// </summary>
    internal partial class AutoExportStatesControl : UserControl
    {
        /// <summary>
        /// Loads the control's XAML layout; the properties below carry state only and play no part
        /// in construction.
        /// </summary>
        public AutoExportStatesControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The cast is safe because the registered default is false, so GetValue never yields null
        /// for this property.
        /// </summary>
        public bool IsAutoExportEnabled
        {
            get { return (bool)GetValue(IsAutoExportEnabledProperty); }
            set { SetValue(IsAutoExportEnabledProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsAutoExportEnabled.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsAutoExportEnabledProperty =
            DependencyProperty.Register(nameof(IsAutoExportEnabled), typeof(bool), typeof(AutoExportStatesControl), new FrameworkPropertyMetadata(default(bool), FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Works on any DependencyObject, not just this control, and returns false for null instead
        /// of throwing.
        /// </summary>
        public static bool GetIsAutoExportEnabled(DependencyObject obj)
        {
            if (obj == null)
                return false;

            return (bool)obj.GetValue(IsAutoExportEnabledProperty);
        }

        /// <summary>
        /// A null object is ignored through the null-conditional call, so nothing is written and no
        /// exception is raised.
        /// </summary>
        public static void SetIsAutoExportEnabled(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsAutoExportEnabledProperty, value);
        }

        /// <summary>
        /// Kept separate from IsAutoExportEnabled; no coercion or callback links the two, so each
        /// must be set on its own.
        /// </summary>
        public bool IsAutoExportEnabledByUser
        {
            get { return (bool)GetValue(IsAutoExportEnabledByUserProperty); }
            set { SetValue(IsAutoExportEnabledByUserProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsAutoExportEnabledByUser.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsAutoExportEnabledByUserProperty =
            DependencyProperty.Register(nameof(IsAutoExportEnabledByUser), typeof(bool), typeof(AutoExportStatesControl), new FrameworkPropertyMetadata(default(bool), FrameworkPropertyMetadataOptions.AffectsRender));

        public static bool GetIsAutoExportEnabledByUser(DependencyObject obj)
        {
            if (obj == null)
                return false;

            return (bool)obj.GetValue(IsAutoExportEnabledByUserProperty);
        }

        public static void SetIsAutoExportEnabledByUser(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsAutoExportEnabledByUserProperty, value);
        }

        // Using a DependencyProperty as the backing store for AutoExportStates.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AutoExportStatesProperty =
            DependencyProperty.Register(nameof(AutoExportStates), typeof(System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel>), typeof(AutoExportStatesControl), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Defaults to null, so no collection instance is shared between controls; the owner must
        /// supply one. A property change is raised only when the instance is replaced, while item
        /// changes come from the collection's own CollectionChanged.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel> AutoExportStates
        {
            get { return (System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel>)GetValue(AutoExportStatesProperty); }
            set { SetValue(AutoExportStatesProperty, value); }
        }

        /// <summary>
        /// Returns null both for a null object and when no collection has been set.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel> GetAutoExportStates(DependencyObject obj)
        {
            return (System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel>)obj?.GetValue(AutoExportStatesProperty);
        }

        public static void SetAutoExportStates(DependencyObject obj, System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel> value)
        {
            obj?.SetValue(AutoExportStatesProperty, value);
        }

        // Using a DependencyProperty as the backing store for IsExpanded.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(AutoExportStatesControl), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Registered without AffectsRender, unlike the two flags, so a change does not by itself
        /// force a re-render.
        /// </summary>
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        public static bool GetIsExpanded(DependencyObject obj)
        {
            if (obj == null)
                return false;

            return (bool)obj.GetValue(IsExpandedProperty);
        }

        /// <summary>
        /// Like the other static setters, a null object leaves everything unchanged.
        /// </summary>
        public static void SetIsExpanded(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsExpandedProperty, value);
        }
    }
}
