using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for ComponentsCollectionListView.xaml
    /// </summary>
    public partial class ComponentsCollectionListView : UserControl
    {
        /// <summary>
        /// Is loading dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
                                                                                                    "IsLoading",
                                                                                                    typeof(Boolean),
                                                                                                    typeof(ComponentsCollectionListView),
                                                                                                    new FrameworkPropertyMetadata(false, OnIsLoadingChanged)
                                                                                                  );
        /// <summary>
        /// ItemsSource dependency property
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
                                                                                                    "ItemsSource",
                                                                                                    typeof(IEnumerable<ComponentsCollectionViewModel>),
                                                                                                    typeof(ComponentsCollectionListView),
                                                                                                    new FrameworkPropertyMetadata(null, OnItemsSourcePropertyChanged)
                                                                                                   );
        /// <summary>
        /// HasNoItemsText dependenct property.
        /// </summary>
        public static readonly DependencyProperty HasNoItemsTextProperty = DependencyProperty.Register(
                                                                                                        "HasNoItemsText",
                                                                                                        typeof(String),
                                                                                                        typeof(ComponentsCollectionListView),
                                                                                                        new FrameworkPropertyMetadata(
                                                                                                                                      Visualization.App.Model.Common.Localization.ViewLocalizationManager.Instance.TXT_NO_COMPONENTS_AVAILABLE,
                                                                                                                                      OnHasNoItemsTextPropertyChanged
                                                                                                                                     )
                                                                                                       );
        /// <summary>
        /// GroupBySourceName dependency property
        /// </summary>
        public static readonly DependencyProperty GroupBySourceNameProperty = DependencyProperty.Register(
                                                                                                            "GroupBySourceName",
                                                                                                            typeof(Boolean),
                                                                                                            typeof(ComponentsCollectionListView),
                                                                                                            new FrameworkPropertyMetadata(false)
                                                                                                         );
        /// <summary>
        /// ComponensListViewStyle dependency property
        /// </summary>
        public static readonly DependencyProperty ComponentsListViewStyleProperty = DependencyProperty.Register(
                                                                                                                "ComponentsListViewStyle",
                                                                                                                typeof(Style),
                                                                                                                typeof(ComponentsCollectionListView),
                                                                                                                new FrameworkPropertyMetadata(null)
                                                                                                               );

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentsCollectionListView"/> class.
        /// </summary>
        public ComponentsCollectionListView() => InitializeComponent();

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
            // A sender that is not this control is ignored instead of throwing.
            if (d is not ComponentsCollectionListView elem)
                return;

            var isLoading = elem.IsLoading;

            elem.LoadingProgressBar.IsEnabled = isLoading;
            // Collapsed rather than Hidden, so the bar takes no space in the StackPanel while not
            // loading. The XAML starts it collapsed and disabled to match the default of false,
            // because this callback does not run for the default.
            elem.LoadingProgressBar.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Gets or sets the component list.
        /// </summary>
        internal IEnumerable<ComponentsCollectionViewModel> ItemsSource
        {
            // Registered with a default of null, so the getter returns null until a source is set.
            get => (IEnumerable<ComponentsCollectionViewModel>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
        /// <summary>
        /// Callback method which is informed when ItemsSource has been changed.
        /// </summary>
        /// <param name="d">Dependency object raising this method.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComponentsCollectionListView elem)
                return;

            // Passed through as is; null leaves the inner ListView without a source. This callback
            // runs only on a change, so the inner list has no source until a value is set.
            elem.InnerComponentsCollectionListView.ItemsSource = elem.ItemsSource;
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
            if (d is not ComponentsCollectionListView elem)
                return;

            // Copied as given; null or empty text leaves the hint block blank.
            elem.EmptyListHintTextBlock.Text = elem.HasNoItemsText;
        }
        /// <summary>
        /// Gets or sets a value indicating whether the components should be grouped by its source name.
        /// </summary>
        internal Boolean GroupBySourceName
        {
            // Registered without a change callback, so setting this only stores the value.
            get => (Boolean)GetValue(GroupBySourceNameProperty);
            set => SetValue(GroupBySourceNameProperty, value);
        }
        /// <summary>
        /// Gets or sets the style which is used when ComponentsGroupListView is rendered as a list view.
        /// </summary>
        internal Style ComponentsListViewStyle
        {
            // Stored without a change callback; may be null, which is the default.
            get => (Style)GetValue(ComponentsListViewStyleProperty);
            set => SetValue(ComponentsListViewStyleProperty, value);
        }
        /// <summary>
        /// Callback method which is informed when this view finished loading.
        /// Will be referenced thru XAML code.
        /// Registers mouse wheel callback handler at component list.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Event arguments.</param>
        private void ComponentsCollectionScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the view is loaded anew, for example on a tab switch.
            // The handler from an earlier Loaded is removed first, so it is registered only once.
            InnerComponentsCollectionListView.RemoveHandler(MouseWheelEvent, new RoutedEventHandler(MyMouseWheelH));
            InnerComponentsCollectionListView.AddHandler(MouseWheelEvent, new RoutedEventHandler(MyMouseWheelH), true);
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
            // This handler is added with handledEventsToo set, so it still runs for wheel events
            // that the ListView has already marked handled. It is typed as RoutedEventHandler,
            // which is why the arguments are checked here; any other argument type is ignored.
            if (e is not MouseWheelEventArgs args)
                return;

            var delta = args.Delta;

            // The outer ScrollViewer is moved, not the one inside the ListView, so the progress
            // bar, the list and the hint scroll as one block.
            var currentOffset = ComponentsCollectionScrollViewer.VerticalOffset;

            // Delta is positive when the wheel turns away from the user, so subtracting it scrolls
            // up. Example: offset 300 with delta 120 goes to 180, and with delta -120 it goes to
            // 420. Delta is applied one to one. A target below 0 or past the end is clamped by the
            // ScrollViewer, so turning up at the top stays at 0.
            ComponentsCollectionScrollViewer.ScrollToVerticalOffset(currentOffset - delta);
        }
        /// <summary>
        /// Handle a RequestBringIntoView routed event. This callback avoids auto scrolling on
        /// focused items of the list view.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Event arguments.</param>
        private void ComponentCollectionListViewItem_BringIntoViewHandler(object sender, RequestBringIntoViewEventArgs e) => e.Handled = true;
    }
}
