using System.Windows;
using System;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for ComponentsListView.xaml
    /// </summary>
    internal partial class ComponentsListView : UserControl
    {
        /// <summary>
        /// Default style of the menu tree view.
        /// </summary>
        private static readonly Style DEFAULT_MENU_TREE_VIEW_STYLE = Application.Current.Resources["NonSelectableTreeStyle"] as Style;
        /// <summary>
        /// Default style of the flat list view.
        /// </summary>
        private static readonly Style DEFAULT_FLAT_LIST_VIEW_STYLE = Application.Current.Resources["FlatComponentValuesListViewStyle"] as Style;
        /// <summary>
        /// Default item container style of the component list.
        /// </summary>
        private static readonly Style DEFAULT_COMPONENTS_ITEM_CONTAINER_STYLE = Application.Current.Resources["ComponentListViewItemContainerStyle"] as Style;
        /// <summary>
        /// Component list view label dependency property definition
        /// </summary>
        public static readonly DependencyProperty ViewLabelProperty = DependencyProperty.Register(
                                                                                                   "ViewLabel",
                                                                                                   typeof(String),
                                                                                                   typeof(ComponentsListView),
                                                                                                   new FrameworkPropertyMetadata(null, OnViewLabelChanged)
                                                                                                  );
        /// <summary>
        /// Scroll viewer padding dependency property definition.
        /// </summary>
        public static readonly DependencyProperty ScrollViewerPaddingProperty = DependencyProperty.Register(
                                                                                                            "ScrollViewerPadding",
                                                                                                            typeof(Thickness),
                                                                                                            typeof(ComponentsListView),
                                                                                                            new FrameworkPropertyMetadata(
                                                                                                                                          new Thickness(20, 0, 20, 0),
                                                                                                                                          OnScrollViewerPaddingChanged
                                                                                                                                         )
                                                                                                            );
        /// <summary>
        /// VerticalScrollBarVisibility dependency property definition
        /// </summary>
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register(
                                                                                                                    "VerticalScrollBarVisibility",
                                                                                                                    typeof(ScrollBarVisibility),
                                                                                                                    typeof(ComponentsListView),
                                                                                                                    new FrameworkPropertyMetadata(
                                                                                                                                                  ScrollBarVisibility.Visible,
                                                                                                                                                  OnVerticalScrollBarVisibilityChanged
                                                                                                                                                 )
                                                                                                                   );
        /// <summary>
        /// Is loading dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
                                                                                                    "IsLoading",
                                                                                                    typeof(Boolean),
                                                                                                    typeof(ComponentsListView),
                                                                                                    new FrameworkPropertyMetadata(false, OnIsLoadingChanged)
                                                                                                  );
        /// <summary>
        /// ItemsSource dependency property
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
                                                                                                    "ItemsSource",
                                                                                                    typeof(IEnumerable),
                                                                                                    typeof(ComponentsListView),
                                                                                                    new FrameworkPropertyMetadata(null)
                                                                                                   );
        /// <summary>
        /// HasNoItemsText dependenct property.
        /// </summary>
        public static readonly DependencyProperty HasNoItemsTextProperty = DependencyProperty.Register(
                                                                                                        "HasNoItemsText",
                                                                                                        typeof(String),
                                                                                                        typeof(ComponentsListView),
                                                                                                        new FrameworkPropertyMetadata(
                                                                                                                                      Visualization.App.Model.Common.Localization.ViewLocalizationManager.Instance.TXT_NO_COMPONENTS_AVAILABLE,
                                                                                                                                      OnHasNoItemsTextPropertyChanged
                                                                                                                                     )
                                                                                                       );
        /// <summary>
        /// SelectedComponent dependency property
        /// </summary>
        public static readonly DependencyProperty SelectedComponentProperty = DependencyProperty.Register(
                                                                                                            "SelectedComponent",
                                                                                                            typeof(ComponentRootItemViewModel),
                                                                                                            typeof(ComponentsListView),
                                                                                                            new FrameworkPropertyMetadata(null)
                                                                                                         );
        /// <summary>
        /// SelectedComponentMenuEntry dependency property
        /// </summary>
        public static readonly DependencyProperty SelectedComponentMenuEntryProperty = DependencyProperty.Register(
                                                                                                                    "SelectedComponentMenuEntry",
                                                                                                                    typeof(IComponentValueViewModel),
                                                                                                                    typeof(ComponentsListView),
                                                                                                                    new FrameworkPropertyMetadata(null)
                                                                                                                   );
        /// <summary>
        /// EnableMenuTreeSelectionBehavior dependency property.
        /// </summary>
        public static readonly DependencyProperty EnableMenuTreeSelectionBehaviorProperty = DependencyProperty.Register(
                                                                                                                        "EnableMenuTreeSelectionBehavior",
                                                                                                                        typeof(Boolean),
                                                                                                                        typeof(ComponentsListView),
                                                                                                                        new FrameworkPropertyMetadata(false)
                                                                                                                       );
        /// <summary>
        /// ShowComponentMenus dependency property
        /// </summary>
        public static readonly DependencyProperty ShowComponentMenusProperty = DependencyProperty.Register(
                                                                                                            "ShowComponentMenus",
                                                                                                            typeof(Boolean),
                                                                                                            typeof(ComponentsListView),
                                                                                                            new FrameworkPropertyMetadata(true)
                                                                                                         );
        /// <summary>
        /// MenuTreeViewStyle dependency property
        /// </summary>
        public static readonly DependencyProperty MenuTreeViewStyleProperty = DependencyProperty.Register(
                                                                                                            "MenuTreeViewStyle",
                                                                                                            typeof(Style),
                                                                                                            typeof(ComponentsListView),
                                                                                                            new FrameworkPropertyMetadata(DEFAULT_MENU_TREE_VIEW_STYLE)
                                                                                                         );
        /// <summary>
        /// FlatListViewStyle dependency property
        /// </summary>
        public static readonly DependencyProperty FlatListViewStyleProperty = DependencyProperty.Register(
                                                                                                           "FlatListViewStyle",
                                                                                                           typeof(Style),
                                                                                                           typeof(ComponentsListView),
                                                                                                           new FrameworkPropertyMetadata(DEFAULT_FLAT_LIST_VIEW_STYLE)
                                                                                                          );
        /// <summary>
        /// ComponentListViewItemContainerStyle dependency property
        /// </summary>
        public static readonly DependencyProperty ComponentListViewItemContainerStyleProperty = DependencyProperty.Register(
                                                                                                                            "ComponentListViewItemContainerStyle",
                                                                                                                            typeof(Style),
                                                                                                                            typeof(ComponentsListView),
                                                                                                                            new FrameworkPropertyMetadata(
                                                                                                                                                          DEFAULT_COMPONENTS_ITEM_CONTAINER_STYLE,
                                                                                                                                                          OnComponentsListViewItemContainerPropertyChanged
                                                                                                                                                         )
                                                                                                                           );

        /// <summary>
        /// Initializes static members of the <see cref="ComponentsListView"/> class.
        /// </summary>
        static ComponentsListView()
        {
            // The styles are looked up once, in the field initializers above the dependency
            // properties that take them as defaults, when the type is first used, so replacing these
            // resources later does not change the fields. This requires Application.Current:
            // without an Application instance the type initializer throws and no
            // ComponentsListView can be created. A missing key, or a resource that is not a Style,
            // gives null through the as cast instead of an exception.
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentsListView"/> class.
        /// </summary>
        public ComponentsListView()
        {
            // Must run first: the named parts used below are null until InitializeComponent
            // creates them.
            InitializeComponent();

            // Change callbacks do not run for registered defaults. Because of that, the defaults
            // are pushed to the inner ScrollViewer here: a padding of 20 left and right and 0 top
            // and bottom, and a Visible vertical scroll bar. Later changes arrive through the
            // callbacks.
            ComponentsScrollViewer.Padding                        = ScrollViewerPadding;
            ComponentsScrollViewer.VerticalScrollBarVisibility    = VerticalScrollBarVisibility;

            // For the same reason, the default container style is applied here by hand. A value
            // set later through ComponentListViewItemContainerStyle replaces it through its
            // callback. If the resource was missing this is null and the ListView uses its default
            // containers.
            InnerComponentsListView.ItemContainerStyle            = DEFAULT_COMPONENTS_ITEM_CONTAINER_STYLE;
        }
        /// <summary>
        /// Gets or sets the component list view label.
        /// </summary>
        public String ViewLabel
        {
            // Null is the default and means no label is shown.
            get => (String)GetValue(ViewLabelProperty);
            set => SetValue(ViewLabelProperty, value);
        }
        /// <summary>
        /// Callback function which is informed when the view label has changed.
        /// </summary>
        /// <param name="d">Dependency object raising this function.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnViewLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A sender that is not this control is ignored instead of throwing; the other
            // callbacks follow the same pattern.
            if (d is not ComponentsListView elem)
                return;

            var labelText = elem.ViewLabel;

            // The text is written even when the label will be hidden, so the block never keeps an
            // older label.
            elem.ViewLabelTextBlock.Text   = labelText;
            // The label takes up space only when it has visible text. Null, empty or whitespace
            // collapses it, and the progress bar moves to the top. The XAML starts it collapsed to
            // match the null default, since this callback does not run for the default.
            elem.ViewLabelTextBlock.Visibility      = String.IsNullOrWhiteSpace(labelText) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Gets or sets the padding which is set for the inner ComponentsScrollViewer.
        /// </summary>
        public Thickness ScrollViewerPadding
        {
            get => (Thickness)GetValue(ScrollViewerPaddingProperty);
            set => SetValue(ScrollViewerPaddingProperty, value);
        }
        /// <summary>
        /// Ccallback method which is informed when scroll viewer padding has been changed.
        /// </summary>
        /// <param name="d">Dependency object raising this function.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnScrollViewerPaddingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComponentsListView elem)
                return;

             // The padding belongs to the outer ScrollViewer, so it applies around the whole stack
             // of label, bar, list and hint, not to each item.
             elem.ComponentsScrollViewer.Padding  = elem.ScrollViewerPadding;
        }
        /// <summary>
        /// Gets or sets the vertical scroll bar visibility of the internal scroll viewer.
        /// </summary>
        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            // The property is registered as ScrollBarVisibility with a default of Visible, so the
            // unboxing cast always has a value.
            get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
            set => SetValue(VerticalScrollBarVisibilityProperty, value);
        }
        /// <summary>
        /// Callback method which is informed when the vertical scroll bar visibility has been changed.
        /// </summary>
        /// <param name="d">Dependency object raising this callback.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnVerticalScrollBarVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComponentsListView elem)
                return;

            // With Visible the bar's width stays reserved even when nothing scrolls. Auto shows
            // the bar only when the content is taller than the viewport, which changes the content
            // width.
            elem.ComponentsScrollViewer.VerticalScrollBarVisibility = elem.VerticalScrollBarVisibility;
        }
        /// <summary>
        /// Gets or sets a value indicating whether the component list is being loaded initially or its content is updated.
        /// </summary>
        public Boolean IsLoading
        {
            // The cast cannot fail: the property is registered as Boolean with a default of false,
            // so it never holds null.
            get => (Boolean)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }
        /// <summary>
        /// Callback function which is informed when isloading has changed.
        /// </summary>
        /// <param name="d">Dependency object raising this function.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComponentsListView elem)
                return;

            var isLoading = elem.IsLoading;

            elem.LoadingProgressBar.IsEnabled   = isLoading;
            // Collapsed rather than Hidden, so the bar takes no space in the StackPanel while not
            // loading. The XAML starts it collapsed and disabled to match the default of false.
            elem.LoadingProgressBar.Visibility  = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Gets or sets the component list.
        /// </summary>
        internal IEnumerable ItemsSource
        {
            // Registered without a change callback and with a default of null; the inner list
            // view reads it through a binding in the XAML.
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
        /// <summary>
        /// Gets or sets text which is displayed when component menu list is empty.
        /// </summary>
        internal String HasNoItemsText
        {
            get => (String)GetValue(HasNoItemsTextProperty);
            set => SetValue(HasNoItemsTextProperty, value);
        }
        /// <summary>
        /// Callback method which is informed when HasNoItemesText has been changed.
        /// </summary>
        /// <param name="d">Dependency object raising this method.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnHasNoItemsTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComponentsListView elem)
                return;

            // Copied as given; null or empty text leaves the hint block blank.
            elem.EmptyListHintTextBlock.Text = elem.HasNoItemsText;
        }
        /// <summary>
        /// Gets or sets the selected component menu item.
        /// </summary>
        internal ComponentRootItemViewModel SelectedComponent
        {
            // Registered without BindsTwoWayByDefault, so a binding on this property is one-way
            // unless the binding itself asks for TwoWay. No change callback reacts to it.
            get => (ComponentRootItemViewModel)GetValue(SelectedComponentProperty);
            set => SetValue(SelectedComponentProperty, value);
        }
        /// <summary>
        /// Gets or sets the selected component menu child entry.
        /// </summary>
        internal IComponentValueViewModel SelectedComponentMenuEntry
        {
            // Same as SelectedComponent: one-way by default and no change callback.
            get => (IComponentValueViewModel)GetValue(SelectedComponentMenuEntryProperty);
            set => SetValue(SelectedComponentMenuEntryProperty, value);
        }
        /// <summary>
        /// Gets or sets a value indicating whether the input behavior treats click input on
        /// header elements as normal menu entry.
        /// </summary>
        internal Boolean EnableMenuTreeSelectionBehavior
        {
            // Defaults to false and is only stored; no change callback reacts to it here.
            get => (Boolean)GetValue(EnableMenuTreeSelectionBehaviorProperty);
            set => SetValue(EnableMenuTreeSelectionBehaviorProperty, value);
        }
        /// <summary>
        /// Gets or sets a value indicating whether the component menu structure should be visualized.
        /// </summary>
        internal Boolean ShowComponentMenus
        {
            // Defaults to true and is only stored; no change callback reacts to it here.
            get => (Boolean)GetValue(ShowComponentMenusProperty);
            set => SetValue(ShowComponentMenusProperty, value);
        }
        /// <summary>
        /// Gets or sets the style which is used when this ComponentsListView is rendered as a tree view.
        /// </summary>
        internal Style MenuTreeViewStyle
        {
            // May return null when no style is available; callers have to allow for that.
            get => (Style)GetValue(MenuTreeViewStyleProperty);
            set => SetValue(MenuTreeViewStyleProperty, value);
        }
        /// <summary>
        /// Gets or sets the style which is used when ComponentsListView is rendered as a list view.
        /// </summary>
        internal Style FlatListViewStyle
        {
            // May return null; callers have to allow for that.
            get => (Style)GetValue(FlatListViewStyleProperty);
            set => SetValue(FlatListViewStyleProperty, value);
        }
        /// <summary>
        /// Gets or sets the component item container style.
        /// </summary>
        internal Style ComponentListViewItemContainerStyle
        {
            get => (Style)GetValue(ComponentListViewItemContainerStyleProperty);
            set => SetValue(ComponentListViewItemContainerStyleProperty, value);
        }
        /// <summary>
        /// Callback method which is informed when the ComponentListViewItemContainerStyleProperty has changed.
        /// </summary>
        /// <param name="d">Dependency object raising this method.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnComponentsListViewItemContainerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComponentsListView elem)
                return;

            // Null is passed through and returns the ListView to its default item containers. The
            // bring-into-view handler is attached to the ListView itself, not set in this style.
            // Replacing the style therefore still keeps focused items from scrolling the view.
            elem.InnerComponentsListView.ItemContainerStyle = elem.ComponentListViewItemContainerStyle;
        }
        /// <summary>
        /// Callback method which is informed when this view finished loading.
        /// Will be referenced thru XAML code.
        /// Registers mouse wheel callback handler at component list.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Event arguments.</param>
        private void ComponentsScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the view is loaded anew, for example on a tab switch.
            // The handler from an earlier Loaded is removed first, so it is registered only once.
            InnerComponentsListView.RemoveHandler(MouseWheelEvent, new RoutedEventHandler(MyMouseWheelH));
            InnerComponentsListView.AddHandler(MouseWheelEvent, new RoutedEventHandler(MyMouseWheelH), true);
        }
        /// <summary>
        /// Will be informed when mouse wheel has been rolled inside the ComponentsListView.
        /// This callback will not be called if wheel has been rolled over list items.
        /// (Only if wheel scrolling rund on the empty area of the ListView)
        /// Scrolls to the destination of the ScrollViewer.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Event arguments.</param>
        private void MyMouseWheelH(object sender, RoutedEventArgs e)
        {
            // Added with handledEventsToo set, so this runs even for wheel events the ListView has
            // already marked handled. Because it is typed as RoutedEventHandler, the arguments are
            // checked and any other type is ignored.
            if (e is not MouseWheelEventArgs args)
                return;

            var delta = args.Delta;

            // The outer ScrollViewer is moved, not the one inside the ListView, so the label, bar,
            // list and hint scroll as one block.
            var currentOffset = ComponentsScrollViewer.VerticalOffset;

            // Delta is positive when the wheel turns away from the user, so subtracting it scrolls
            // up. Example: offset 300 with delta 120 goes to 180, and with delta -120 it goes to
            // 420. A target below 0 or past the end is clamped by the ScrollViewer, so turning up
            // at the top stays at 0.
            ComponentsScrollViewer.ScrollToVerticalOffset(currentOffset - delta);
        }
        /// <summary>
        /// Handle a RequestBringIntoView routed event. This callback avoids auto scrolling on
        /// focused items of the list view.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Event arguments.</param>
        private void ComponentListViewItem_BringIntoViewHandler(object sender, RequestBringIntoViewEventArgs e) => e.Handled = true;
    }
}
