/*
 * Behaviors for WPF controls that keep a bound property and a control in step, or that adjust how
 * the control responds to input. BindableTreeViewSelectedItemBehavior mirrors the tree's selection
 * into a two-way SelectedItem property and pushes bound values back by searching for realized
 * TreeViewItem containers. The two password behaviors carry a SecureString between the box and a
 * binding, and recolor the box by whether it holds text. The remaining types scroll a list box's
 * selection into view, snap horizontal scrolling to steps, swallow right-clicks or clicks, and
 * move a text box caret to the end on focus. Most of the Behavior subclasses subscribe to control
 * events in OnAttached and remove those handlers in OnDetaching.
 */
namespace Visualization.App.View.Helper.Behaviors
{
    using System;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Security;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    using Common.Util;

    using Logging;

    using Microsoft.Xaml.Behaviors;

    using Visualization.App.View.Controls;

    /// <summary>
    ///     Makes the selected item of a treeview bindable
    /// </summary>
    public class BindableTreeViewSelectedItemBehavior : Behavior<TreeView>
    {
        /// <summary>
        /// Defaults to true and is read in OnAttached and in the SelectedItem callback. If it is
        /// false when the behavior attaches, no SelectedItemChanged handler is added, and setting
        /// it to true later does not add one.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
            "IsEnabled",
            typeof(bool),
            typeof(BindableTreeViewSelectedItemBehavior),
            new FrameworkPropertyMetadata(true)
        );

        public bool IsEnabled
        {
            get => (bool)this.GetValue(IsEnabledProperty);
            set => this.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        ///     Gets or sets the selected item in the treeview
        /// </summary>
        public object SelectedItem
        {
            get => this.GetValue(SelectedItemProperty);
            set => this.SetValue(SelectedItemProperty, value);
        }


        /// <summary>
        /// BindsTwoWayByDefault lets a binding without an explicit Mode carry tree selections out
        /// to the source and source changes in.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem",
            typeof(object),
            typeof(BindableTreeViewSelectedItemBehavior),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemPropertyChanged
            )
        );

        /// <summary>
        /// Statically connected to the <see cref="SelectedItemProperty"/> 
        /// and applies changes of the property to the associated <see cref="TreeView"/>.
        /// </summary>
        /// <param name="d">The <see cref="TreeView"/>.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnSelectedItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A disabled behavior ignores bound changes completely, so neither selection nor
            // deselection reaches the tree.
            if (d is not BindableTreeViewSelectedItemBehavior behavior ||
                !behavior.IsEnabled)
            {
                return;
            }

            TreeView target = behavior.AssociatedObject;
            if (target is null)
            {
                return;
            }

            object newValue = e.NewValue;
            // This is null both for a null value and for a value whose container has not been
            // generated, for example one under a collapsed node.
            var treeViewItem = GetTreeViewItem(target, newValue);
            // If the new value has no realized container (this includes null), the tree's current
            // selection is cleared. The view then no longer highlights an item the bound value
            // doesn't name. A value whose container is found is marked selected here.
            if (treeViewItem is null)
            {
                // The tree's current selection is looked up by its own container so it can be
                // deselected; if that container is also unrealized, the tree keeps its selection.
                treeViewItem = GetTreeViewItem(target, target.SelectedItem);
                if (treeViewItem is not null)
                {
                    treeViewItem.IsSelected = false;
                }
            }
            else
            {
                // Selecting raises SelectedItemChanged, which writes the same value back into
                // SelectedItem; the property system raises no change callback for an equal value,
                // so this does not loop.
                treeViewItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Called when attached.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            // If there is no associated object, we can't do anything... go back.
            if (this.AssociatedObject is null || !this.IsEnabled)
            {
                return;
            }

            // Set our property to the associated object "SelectedItem" property value.
            this.SelectedItem = this.AssociatedObject.SelectedItem;

            // Register for the selection changed event for the associated object.
            this.AssociatedObject.SelectedItemChanged += this.OnTreeViewSelectedItemChanged;
        }

        /// <summary>
        /// Called when detaching.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();

            // If there is no associated object, we can't do anything... go back.
            if (this.AssociatedObject is null)
            {
                return;
            }

            this.AssociatedObject.SelectedItemChanged -= this.OnTreeViewSelectedItemChanged;
        }

        /// <summary>
        /// Called when [treeview selected item changed].
        /// </summary>
        private void OnTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selections made in the tree flow out here; the resulting callback finds the already
            // selected container and sets IsSelected to true again, which changes nothing.
            this.SelectedItem = e.NewValue;
        }

        /// <summary>
        /// Gets the tree view item.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="item">The item.</param>
        private static TreeViewItem GetTreeViewItem(TreeView treeView, object item)
        {
            if (item is null)
            {
                return null;
            }

            // When the tree is filled with TreeViewItem objects directly, an item is its own
            // container and no search is needed.
            if (item is TreeViewItem treeViewItem)
            {
                return treeViewItem;
            }

            // Any exception from the container search is logged and treated the same as not
            // finding a container.
            try
            {
                return ContainerFromItem(treeView, item);
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[GetTreeViewItem]", ex);
            }

            return null;
        }
        /// <summary>
        /// Containers for item.
        /// </summary>
        /// <param name="treeView">The tree view.</param>
        /// <param name="item">The item.</param>
        private static TreeViewItem ContainerFromItem(TreeView treeView, object item)
        {
            // The top-level generator only knows root items; a null result starts the depth-first
            // search through nested generators.
            var containerThatMightBeTheParent = (TreeViewItem)treeView.ItemContainerGenerator.ContainerFromItem(item);
            return (containerThatMightBeTheParent is null)
                ? ContainerFromItem(treeView.ItemContainerGenerator, treeView.Items, item)
                : containerThatMightBeTheParent;
        }

        private static TreeViewItem ContainerFromItem(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, object item)
        {
            // Depth-first over the items at one level: for each child, its direct children are
            // checked first, then its subtree.
            foreach (object curChildItem in itemCollection)
            {
                var parentContainer = (TreeViewItem)parentItemContainerGenerator.ContainerFromItem(curChildItem);
                if (parentContainer == null)
                {
                    // A child without a container ends the search of this whole level with null,
                    // so later siblings are not searched. With roots A and B where A is
                    // unrealized, an item under B is not found.
                    return null;
                }

                // Each TreeViewItem has its own generator, so the item is looked for among this
                // container's direct children before descending.
                var containerThatMightBeTheParent = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(item);
                if (containerThatMightBeTheParent != null)
                {
                    return containerThatMightBeTheParent;
                }

                // Passes the child container's generator and items so the next level is searched
                // the same way.
                var recursionResult = ContainerFromItem(parentContainer.ItemContainerGenerator, parentContainer.Items, item);
                if (recursionResult != null)
                {
                    return recursionResult;
                }
            }

            return null;
        }


    }

    /// <summary>
    /// Copies the box's SecurePassword into BoundPassword on each PasswordChanged. Values from the
    /// binding reach the box only as the first non-null value or as an empty value.
    /// </summary>
    public class PasswordBoxBindingBehavior : Behavior<PasswordBox>
    {
        public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.Register(
            "BoundPassword",
            typeof(SecureString),
            typeof(PasswordBoxBindingBehavior),
            new FrameworkPropertyMetadata(OnBoundPasswordChanged)
        );

        public SecureString BoundPassword
        {
            get => (SecureString)this.GetValue(BoundPasswordProperty);
            set => this.SetValue(BoundPasswordProperty, value);
        }

        protected override void OnAttached()
        {
            this.AssociatedObject.PasswordChanged += this.AssociatedObjectOnPasswordChanged;
            base.OnAttached();
        }

        private void AssociatedObjectOnPasswordChanged(object s, RoutedEventArgs e)
        {
            // Setting Password from OnBoundPasswordChanged also raises PasswordChanged, so the
            // box's value is written back here.
            this.BoundPassword = this.AssociatedObject.SecurePassword;
        }

        private static void OnBoundPasswordChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only on this type's property, so the sender is always
            // this behavior; AssociatedObject is null before attachment, which the check below
            // handles.
            PasswordBox passwordBox = ((PasswordBoxBindingBehavior)s).AssociatedObject;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BoundPassword value has changed
            if (passwordBox is null || 
                e.NewValue is null)
            {
                return;
            }

            // On binding initialization take over the value into the view
            if (e.OldValue is null)
            {
                // Whenever the VM override the value in View
                string clearString = ((SecureString) e.NewValue).ToPlainString();
                // Skipping an equal assignment avoids a redundant PasswordChanged round trip back
                // into BoundPassword.
                if (passwordBox.Password != clearString)
                {
                    passwordBox.Password = clearString;
                }

                return;
            }

            // Clear the field
            if (((SecureString)e.NewValue).Length == 0)
            {
                passwordBox.Password = string.Empty;                
            }
        }
    }

    /// <summary>
    /// Chooses the box's Background from two brushes depending on whether Password is null or
    /// empty, updating at attach time and on every PasswordChanged.
    /// </summary>
    public class PasswordBoxHasPasswordBehavior : Behavior<PasswordBox>
    {
        /// <summary>
        /// The default is opaque white (alpha 255).
        /// </summary>
        public static readonly DependencyProperty HasPasswordBackgroundProperty = DependencyProperty.Register(
            "HasPasswordBackground",
            typeof(Brush),
            typeof(PasswordBoxHasPasswordBehavior),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)))
        );

        public Brush HasPasswordBackground
        {
            get => (Brush)this.GetValue(HasPasswordBackgroundProperty);
            set => this.SetValue(HasPasswordBackgroundProperty, value);
        }

        /// <summary>
        /// The default is white with alpha 0, so an empty box shows whatever lies behind it.
        /// </summary>
        public static readonly DependencyProperty NoPasswordBackgroundProperty = DependencyProperty.Register(
            "NoPasswordBackground",
            typeof(Brush),
            typeof(PasswordBoxHasPasswordBehavior),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)))
        );

        public Brush NoPasswordBackground
        {
            get => (Brush)this.GetValue(NoPasswordBackgroundProperty);
            set => this.SetValue(NoPasswordBackgroundProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.PasswordChanged += this.OnPasswordBoxPasswordChanged;

            // Applied once at attach so the initial background matches the box's content before
            // any change occurs.
            this.UpdateBackground(this.AssociatedObject);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (this.AssociatedObject is not null)
            {
                this.AssociatedObject.PasswordChanged -= this.OnPasswordBoxPasswordChanged;
            }
        }

        private void OnPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwdBox = (PasswordBox)sender;
            this.UpdateBackground(pwdBox);

            // Marking PasswordChanged handled keeps normally registered handlers on ancestors from
            // receiving it.
            e.Handled = true;
        }

        private void UpdateBackground(PasswordBox pwdBox)
        {
            if (pwdBox is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(pwdBox.Password))
            {
                pwdBox.Background = this.HasPasswordBackground;
            }
            else
            {
                pwdBox.Background = this.NoPasswordBackground;
            }
        }
    }
    /// <summary>
    /// On each selection change, scrolls the list box to its selected item after pending layout
    /// work has run.
    /// </summary>
    internal class ScrollSelectedItemIntoViewBehavior : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.SelectionChanged += AssociatedObject_OnSelectionChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            this.AssociatedObject.SelectionChanged -= AssociatedObject_OnSelectionChanged;
        }

        private static void AssociatedObject_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox associatedObject ||
                associatedObject.SelectedItem is null)
            {
                return;
            }

            // Deferring through the dispatcher lets the selection change finish first.
            // SelectedItem is read again inside the callback because the selection may have
            // changed or been cleared by then.
            associatedObject.Dispatcher?.BeginInvoke(new Action(() =>
            {
                // Forcing a layout pass gives the item containers current positions before
                // ScrollIntoView uses them.
                associatedObject.UpdateLayout();

                var scrollTo = associatedObject.SelectedItem;
                if (scrollTo is not null)
                {
                    associatedObject.ScrollIntoView(scrollTo);
                }
            }));
        }
    }
    
    
    /// <summary>
    /// Snaps the horizontal offset to the nearest multiple of StepSize each time the scroll viewer
    /// reports a scroll change.
    /// </summary>
    internal class ScrollViewerHorizontalStepSizeBehavior : Behavior<ScrollViewer>
    {
        public int StepSize { get; set; } = 62;

        protected override void OnAttached()
        {
            this.AssociatedObject.ScrollChanged += this.AssociatedObject_ScrollChanged;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.ScrollChanged -= this.AssociatedObject_ScrollChanged;
            base.OnDetaching();
        }

        private void AssociatedObject_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // The division needs a non-zero StepSize. With offset 100 and StepSize 62: 100/62 ≈
            // 1.61, which rounds to 2, giving 124. Math.Round defaults to banker's rounding, so
            // offset 93 (ratio 1.5) goes to 124 and offset 31 (ratio 0.5) goes to 0.
            double stepRatio = Math.Round(scrollViewer.HorizontalOffset / this.StepSize, 0);
            double snappingOffset = stepRatio * this.StepSize;
            // This raises ScrollChanged again; the snapped offset divides exactly, so the next
            // pass requests the same offset.
            scrollViewer.ScrollToHorizontalOffset(snappingOffset);
        }
    }

    /// <summary>
    /// Attached property that, when true, marks an element's right-button preview event as handled,
    /// or a button's Click as handled. Handlers that don't ask for handled events then don't run
    /// for that input.
    /// </summary>
    public static class SuppressSelectedItemOnRightClickBehavior
    {
        public static readonly DependencyProperty IsSuppressRightClickEnabledProperty =
            DependencyProperty.RegisterAttached("IsSuppressRightClickEnabled", typeof(bool),
                typeof(SuppressSelectedItemOnRightClickBehavior), new UIPropertyMetadata(false, OnIsSuppressRightClickEnabledChanged));

        public static bool GetIsSuppressRightClickEnabled(DependencyObject obj)
        {
            return (bool)obj?.GetValue(IsSuppressRightClickEnabledProperty);
        }

        public static void SetIsSuppressRightClickEnabled(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsSuppressRightClickEnabledProperty, value);
        }

        private static void OnIsSuppressRightClickEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is UIElement uiElement)
                if (e.NewValue is bool && (bool)e.NewValue) 
                {
                    // For buttons, Click is handled instead of the right button, which stops Click
                    // from bubbling to ancestors' normal handlers.
                    if (uiElement is ButtonBase buttonBase)
                        buttonBase.Click += OnPreviewMouseRightButtonDown;
                    else
                        uiElement.PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
                }
                else
                {
                    // The change callback runs only when the value actually changes, so the
                    // handler is never added twice, and removing a handler that was never added
                    // has no effect.
                    if (uiElement is ButtonBase buttonBase)
                        buttonBase.Click -= OnPreviewMouseRightButtonDown;
                    else
                        uiElement.PreviewMouseRightButtonDown -= OnPreviewMouseRightButtonDown;
                }
        }
        /// <summary>
        /// Shared by both subscriptions; RoutedEventArgs fits both the Click and the mouse-button
        /// handler signatures.
        /// </summary>
        static void OnPreviewMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

    }



    
    
    /// <summary>
    /// Can be attached to any UIElement but acts only on a TextBox; for other elements _textBox
    /// stays null.
    /// </summary>
    internal class TextBoxCursorAtEnd : Behavior<UIElement>
    {
        private TextBox _textBox;

        protected override void OnAttached()
        {
            base.OnAttached();

            this._textBox = this.AssociatedObject as TextBox;
            if (this._textBox is null)
            {
                return;
            }

            this._textBox.GotFocus += this.TextBoxGotFocus;
        }

        protected override void OnDetaching()
        {
            // For a non-TextBox element this returns before base.OnDetaching runs.
            if (this._textBox is null)
            {
                return;
            }

            this._textBox.GotFocus -= this.TextBoxGotFocus;
            base.OnDetaching();
        }

        private void TextBoxGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            // Places the caret after the last character, so for the text "abc" CaretIndex becomes
            // 3.
            this._textBox.CaretIndex = this._textBox.Text.Length;
        }
    }
}
