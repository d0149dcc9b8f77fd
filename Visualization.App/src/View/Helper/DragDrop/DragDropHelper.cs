/*
 * Lets the user drag an item out of one WPF ItemsControl and drop it at a chosen position in the
 * same or another ItemsControl, configured entirely through attached properties set on the
 * controls. Changing IsDragSource, IsDropTarget or the custom-element properties subscribes or
 * unsubscribes one shared instance's handlers, so every control feeds the same set of fields
 * describing the drag in progress. A left-button press records the item under the pointer, a large
 * enough move starts a blocking DoDragDrop, and the drop-target preview handlers compute an
 * insertion index and draw a floating copy of the item plus an insertion marker. On drop the item
 * is moved either by removing and inserting in the controls directly or, when both sides supply
 * handlers, through their asynchronous move, remove and drop calls. After the drag ends, the
 * adorners are removed, window settings are restored and the shared state is cleared.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZENROVEX.MVVM.Command;
using GalaSoft.MvvmLight.Ioc;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// The public members are static attached-property accessors and change callbacks; the event
    /// handlers and drag state are instance members reached only through the single Instance.
    /// </summary>
    internal class DragDropHelper
    {
        /// <summary>
        /// The payload is stored under this custom format name. Targets check for this name, so
        /// only drags started by this helper are accepted. A target that takes the drop itself
        /// reads the payload under <see cref="DATA_FORMAT_NAME"/>.
        /// </summary>
        internal const string DATA_FORMAT_NAME = "DragDropHelperDragDropItemsControl";
        /// <summary>
        /// Resolves the custom format registered under DATA_FORMAT_NAME; the drag payload is stored
        /// under _format.Name and every drop handler checks GetDataPresent with that name before
        /// doing anything.
        /// </summary>
        private readonly DataFormat _format = DataFormats.GetDataFormat(DATA_FORMAT_NAME);

        /// <summary>
        /// Setting this to true on an ItemsControl subscribes the press and release handlers; on
        /// any other element type the change callback does nothing.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDropHelper), new UIPropertyMetadata(false, IsDragSourceChanged));

        /// <summary>
        /// Lets a child element start drags instead of the whole ItemsControl; the ItemsControl to
        /// drag from is then found by walking up from that element with FindParent.
        /// </summary>
        public static readonly DependencyProperty CustomDragSourceElementProperty =
            DependencyProperty.RegisterAttached("CustomDragSourceElement", typeof(UIElement), typeof(DragDropHelper), new UIPropertyMetadata(null, CustomDragSourceElementChanged));

        /// <summary>
        /// Read from the source ItemsControl when a drag starts and again at drop; when it is null,
        /// every item may be dragged and the drop falls back to the default handling.
        /// </summary>
        public static readonly DependencyProperty DragSourceHandlerProperty =
            DependencyProperty.RegisterAttached("DragSourceHandler", typeof(IDragSourceHandler), typeof(DragDropHelper), new UIPropertyMetadata(null));

        /// <summary>
        /// Setting this to true on an ItemsControl turns on AllowDrop and subscribes the four
        /// preview drag handlers; other element types are ignored.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDropHelper), new UIPropertyMetadata(false, IsDropTargetChanged));

        /// <summary>
        /// When set, the given element receives the drop handlers and the ItemsControl that
        /// receives the item is found as its nearest ItemsControl ancestor.
        /// </summary>
        public static readonly DependencyProperty CustomDropTargetElementProperty =
            DependencyProperty.RegisterAttached("CustomDropTargetElement", typeof(UIElement), typeof(DragDropHelper), new UIPropertyMetadata(null, CustomDropTargetElementChanged));

        /// <summary>
        /// Read from the target ItemsControl to veto drops through CanDrop; only when both this and
        /// the source's handler are set is the custom drop path used.
        /// </summary>
        public static readonly DependencyProperty DropTargetHandlerProperty =
            DependencyProperty.RegisterAttached("DropTargetHandler", typeof(IDropTargetHandler), typeof(DragDropHelper), new UIPropertyMetadata(null));

        /// <summary>
        /// Read from the source ItemsControl when the floating copy of the dragged item is first
        /// created.
        /// </summary>
        public static readonly DependencyProperty DragDropTemplateProperty =
            DependencyProperty.RegisterAttached("DragDropTemplate", typeof(DataTemplate), typeof(DragDropHelper), new UIPropertyMetadata(null));

        /// <summary>
        /// Pointer position relative to _topWindow at the press; later positions are compared
        /// against it to decide when a drag begins and to move the adorner.
        /// </summary>
        private Point _initialMousePosition;
        /// <summary>
        /// Scroll offsets of the source's ScrollViewer at the press, or null when it has none; used
        /// to keep the floating copy aligned if the list scrolls during the drag.
        /// </summary>
        private Point? _initialScrollViewerOffset;
        /// <summary>
        /// Distance from the dragged container's top-left corner to the press point, so the
        /// floating copy keeps the grabbed spot under the cursor.
        /// </summary>
        private Vector _initialMouseOffset;
        /// <summary>
        /// DataContext of the pressed item container; a non-null value means a press is pending or
        /// a drag is running.
        /// </summary>
        private object _draggedData;

        /// <summary>
        /// Created lazily on the first drag event and detached when the pointer leaves the window
        /// or the drag ends.
        /// </summary>
        private DraggedAdorner _draggedAdorner;
        private InsertionAdorner _insertionAdorner;
        private Window _topWindow;

        private ItemsControl _sourceItemsControl;
        /// <summary>
        /// Item container under the press; it is the visual template for the floating copy and its
        /// position gives _initialMouseOffset.
        /// </summary>
        private FrameworkElement _sourceItemContainer;

        private ItemsControl _targetItemsControl;
        /// <summary>
        /// Container the insertion marker attaches to: the hovered one, the last one when the
        /// pointer is past all items, or null for an empty target.
        /// </summary>
        private FrameworkElement _targetItemContainer;
        private bool _hasVerticalOrientation;
        /// <summary>
        /// Position in the target's Items where the dragged item goes, or -1 when the target
        /// refuses the drop.
        /// </summary>
        private int _insertionIndex;
        /// <summary>
        /// True when the pointer is in the leading half of _targetItemContainer, which puts the
        /// insertion before that container instead of after it.
        /// </summary>
        private bool _isInFirstHalf;

        #region Singleton implementation

        /// <summary>
        /// Created on first use of Instance; every control's handlers share this one object, so the
        /// fields above describe a single drag at a time.
        /// </summary>
        private static DragDropHelper _Instance;

        private static DragDropHelper Instance => _Instance ?? (_Instance = new DragDropHelper());

        #endregion

        #region DragSource properties

        public static bool GetIsDragSource(DependencyObject obj)
        {
            // A null object yields false instead of throwing.
            return (bool)(obj?.GetValue(IsDragSourceProperty) ?? false);
        }

        /// <summary>
        /// Sets whether the ItemsControl is a drag source.
        /// </summary>
        /// <param name="obj">The dependency object.</param>
        /// <param name="value">true if it is a drag source; otherwise false.</param>
        public static void SetIsDragSource(DependencyObject obj, bool value)
        {
            // Passing null does nothing.
            obj?.SetValue(IsDragSourceProperty, value);
        }

        public static UIElement GetCustomDragSourceElement(DependencyObject obj)
        {
            // Returns null when obj is null or the property is unset.
            return (UIElement)obj?.GetValue(CustomDragSourceElementProperty);
        }

        /// <summary>
        /// Sets the element that is used as drag source. This element looses all other drag source functionality.
        /// </summary>
        public static void SetCustomDragSourceElement(DependencyObject obj, UIElement value)
        {
            obj?.SetValue(CustomDragSourceElementProperty, value);
        }

        public static IDragSourceHandler GetDragSourceHandler(DependencyObject obj)
        {
            // The as cast gives null when the stored value does not implement IDragSourceHandler.
            return obj?.GetValue(DragSourceHandlerProperty) as IDragSourceHandler;
        }

        public static void SetDragSourceHandler(DependencyObject obj, IDragSourceHandler value)
        {
            obj?.SetValue(DragSourceHandlerProperty, value);
        }

        #endregion

        #region DropTarget properties

        public static bool GetIsDropTarget(DependencyObject obj)
        {
            // A null object yields false instead of throwing.
            return (bool)(obj?.GetValue(IsDropTargetProperty) ?? false);
        }

        /// <summary>
        /// Sets whether the ItemsControl is a drop target.
        /// </summary>
        /// <param name="obj">The dependency object.</param>
        /// <param name="value">true if it is a drop target; otherwise false.</param>
        public static void SetIsDropTarget(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsDropTargetProperty, value);
        }

        public static UIElement GetCustomDropTargetElement(DependencyObject obj)
        {
            return (UIElement)obj?.GetValue(CustomDropTargetElementProperty);
        }

        /// <summary>
        /// Sets the element that is used as drop target. This element looses all other drop target functionality.
        /// </summary>
        public static void SetCustomDropTargetElement(DependencyObject obj, UIElement value)
        {
            obj?.SetValue(CustomDropTargetElementProperty, value);
        }

        public static IDropTargetHandler GetDropTargetHandler(DependencyObject obj)
        {
            return obj?.GetValue(DropTargetHandlerProperty) as IDropTargetHandler;
        }

        public static void SetDropTargetHandler(DependencyObject obj, IDropTargetHandler value)
        {
            obj?.SetValue(DropTargetHandlerProperty, value);
        }

        #endregion

        #region Common

        public static DataTemplate GetDragDropTemplate(DependencyObject obj)
        {
            // Returns null when obj is null or no template is set.
            return (DataTemplate)obj?.GetValue(DragDropTemplateProperty);
        }

        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)
        {
            obj?.SetValue(DragDropTemplateProperty, value);
        }

        #endregion

        #region Register and unregister events

        /// <summary>
        /// Handles changes of the CustomDragSourceElement property.
        /// </summary>
        /// <param name="obj">The dependency object.</param>
        /// <param name="e">The event arguments.</param>
        private static void CustomDragSourceElementChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the move handler too ensures a press pending on the old element no
            // longer starts a drag.
            if (e.OldValue is UIElement oldCustomDragSourceElement)
            {
                oldCustomDragSourceElement.PreviewMouseLeftButtonDown -= Instance.DragSource_PreviewMouseLeftButtonDown;
                oldCustomDragSourceElement.PreviewMouseLeftButtonUp -= Instance.DragSource_PreviewMouseLeftButtonUp;
                oldCustomDragSourceElement.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }

            // Only press and release are attached here; the move handler is added to the parent
            // ItemsControl on each press.
            if (e.NewValue is UIElement newCustomDragSourceElement)
            {
                newCustomDragSourceElement.PreviewMouseLeftButtonDown += Instance.DragSource_PreviewMouseLeftButtonDown;
                newCustomDragSourceElement.PreviewMouseLeftButtonUp += Instance.DragSource_PreviewMouseLeftButtonUp;
            }
        }

        private static void IsDragSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is ItemsControl itemsControl))
            {
                return;
            }

            // The boxed new value is compared with Equals, so any value other than true takes the
            // unsubscribe branch.
            if (Equals(e.NewValue, true))
            {
                itemsControl.PreviewMouseLeftButtonDown += Instance.DragSource_PreviewMouseLeftButtonDown;
                itemsControl.PreviewMouseLeftButtonUp += Instance.DragSource_PreviewMouseLeftButtonUp;
            }
            else
            {
                itemsControl.PreviewMouseLeftButtonDown -= Instance.DragSource_PreviewMouseLeftButtonDown;
                itemsControl.PreviewMouseLeftButtonUp -= Instance.DragSource_PreviewMouseLeftButtonUp;
                // Also removes the move handler that a press may have added, so a pending press
                // cannot start a drag after the control is turned off.
                itemsControl.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is ItemsControl itemsControl))
            {
                return;
            }

            if (Equals(e.NewValue, true))
            {
                // WPF raises drag events on an element only when AllowDrop is true, so turning it
                // off together with the handlers fully disables the target.
                itemsControl.AllowDrop = true;
                itemsControl.PreviewDrop += Instance.DropTarget_PreviewDrop;
                itemsControl.PreviewDragEnter += Instance.DropTarget_PreviewDragEnter;
                itemsControl.PreviewDragOver += Instance.DropTarget_PreviewDragOver;
                itemsControl.PreviewDragLeave += Instance.DropTarget_PreviewDragLeave;
            }
            else
            {
                itemsControl.AllowDrop = false;
                itemsControl.PreviewDrop -= Instance.DropTarget_PreviewDrop;
                itemsControl.PreviewDragEnter -= Instance.DropTarget_PreviewDragEnter;
                itemsControl.PreviewDragOver -= Instance.DropTarget_PreviewDragOver;
                itemsControl.PreviewDragLeave -= Instance.DropTarget_PreviewDragLeave;
            }
        }

        /// <summary>
        /// Handles changes of the CustomDropTargetElement property.
        /// </summary>
        /// <param name="obj">The dependency object.</param>
        /// <param name="e">The event arguments.</param>
        private static void CustomDropTargetElementChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UIElement oldCustomDropTargetElement)
            {
                // The old element stops accepting drops before the new one is wired, so only one
                // custom element per owner keeps the handlers.
                oldCustomDropTargetElement.AllowDrop = false;
                oldCustomDropTargetElement.PreviewDrop -= Instance.DropTarget_PreviewDrop;
                oldCustomDropTargetElement.PreviewDragEnter -= Instance.DropTarget_PreviewDragEnter;
                oldCustomDropTargetElement.PreviewDragOver -= Instance.DropTarget_PreviewDragOver;
                oldCustomDropTargetElement.PreviewDragLeave -= Instance.DropTarget_PreviewDragLeave;
            }

            if (e.NewValue is UIElement newCustomDropTargetElement)
            {
                newCustomDropTargetElement.AllowDrop = true;
                newCustomDropTargetElement.PreviewDrop += Instance.DropTarget_PreviewDrop;
                newCustomDropTargetElement.PreviewDragEnter += Instance.DropTarget_PreviewDragEnter;
                newCustomDropTargetElement.PreviewDragOver += Instance.DropTarget_PreviewDragOver;
                newCustomDropTargetElement.PreviewDragLeave += Instance.DropTarget_PreviewDragLeave;
            }
        }

        #endregion

        #region DragSource implementation

        /// <summary>
        /// Handles the PreviewMouseLeftButtonDown event of a drag source.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender is either the ItemsControl itself or a custom drag source element inside
            // it.
            _sourceItemsControl = sender as ItemsControl;

            // if the source is not an ItemsControl, it should be a custom element used as drag source
            if (_sourceItemsControl is null)
            {
                if (!(sender is DependencyObject senderAsDependencyObj))
                {
                    return;
                }

                // The property is read from the sender itself, and the sender is accepted only
                // when it is that same element; otherwise the press is ignored.
                UIElement customDragSourceElement = GetCustomDragSourceElement(senderAsDependencyObj);
                if ((customDragSourceElement != null) && sender == customDragSourceElement)
                {
                    _sourceItemsControl = customDragSourceElement.FindParent<ItemsControl>();
                }

                if (_sourceItemsControl is null)
                {
                    return;
                }
            }
            // Captured at the press so that ShowDraggedAdorner can compensate for scrolling that
            // happens before the pointer reaches a drop target.
            if (_sourceItemsControl.FindVisualChild<ScrollViewer>() is ScrollViewer scrollViewer)
            {
                this._initialScrollViewerOffset = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            }
            else
            {
                this._initialScrollViewerOffset = null;
            }

            // Attaching the move handler only on press keeps mouse moves without a pressed button
            // from reaching the drag logic; it is removed on release, drop or drag end.
            _sourceItemsControl.PreviewMouseMove += Instance.DragSource_PreviewMouseMove;
            if (!(e.OriginalSource is Visual visual))
            {
                return;
            }

            // All later positions are taken relative to this window, so press point, container
            // offset and adorner position share one coordinate space.
            _topWindow = Window.GetWindow(_sourceItemsControl);
            _initialMousePosition = e.GetPosition(_topWindow);
            // ContainerFromElement maps the clicked visual to its item container; a press on empty
            // space or scroll bars leaves the container null and no data is captured.
            _sourceItemContainer = _sourceItemsControl.ContainerFromElement(visual) as FrameworkElement;
            if (_sourceItemContainer != null)
            {
                _draggedData = _sourceItemContainer.DataContext;
            }
        }

        /// <summary>
        /// Handles the PreviewMouseMove event of a drag source.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Without data from a press on an item there is nothing to drag, so moves are ignored.
            if (_draggedData is null)
            {
                return;
            }

            // Check if the left mouse button was released. This can happen
            // outside the application window and we wouldn't notice.
            if (e.LeftButton == MouseButtonState.Released)
            {
                _draggedData = null;
                if (_sourceItemsControl is not null)
                {
                    _sourceItemsControl.PreviewMouseMove -= DragSource_PreviewMouseMove;
                }

                _sourceItemsControl = null;
                return;
            }

            // Compares the press point with the current point through
            // Utilities.IsMovementBigEnough; small jitters after a click do not start a drag.
            if (Utilities.IsMovementBigEnough(_initialMousePosition, e.GetPosition(_topWindow)))
            {
                // The sender is the source ItemsControl here, because the move handler is attached
                // only to it.
                IDragSourceHandler dragSourceHandler = GetDragSourceHandler(sender as DependencyObject);
                if ((dragSourceHandler != null) && !dragSourceHandler.CanDrag(_draggedData))
                {
                    return;
                }

                // Example: press at (100, 50) in the window with the container's top-left at (80,
                // 40) gives an offset of (20, 10).
                _initialMouseOffset = _initialMousePosition - _sourceItemContainer.TranslatePoint(new Point(0.0, 0.0), _topWindow);
                var data = new DataObject(_format.Name, _draggedData);

                // Adding events to the window to make sure dragged adorner comes up when mouse is not over a drop target.
                bool previousAllowDrop = _topWindow.AllowDrop;
                _topWindow.AllowDrop = true;
                _topWindow.DragEnter += TopWindow_DragEnter;
                _topWindow.DragOver += TopWindow_DragOver;
                _topWindow.DragLeave += TopWindow_DragLeave;
                try
                {
                    // DoDragDrop blocks until the drop or cancel; the drop-target handlers run
                    // inside this call, and Move is the only effect offered.
                    System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
                } catch (COMException exception)
                {
                    Logging.Logger.Default().Error($"[{nameof(DragDropHelper)}.{nameof(DragSource_PreviewMouseMove)}] COM Exception.", exception);
                } catch (Exception exception)
                {
                    // Both catches swallow the exception, so the restore steps below run after a
                    // failure as well as after a normal end.
                    Logging.Logger.Default().Error($"[{nameof(DragDropHelper)}.{nameof(DragSource_PreviewMouseMove)}] An error occurred.", exception);
                    // To make sure, this error will not crash the application, and at the same time also the error is still handled.
                    // This will not guarantee, that no other interactions break, but prevents a complete crash.
                    if (SimpleIoc.Default.IsRegistered<IErrorHandler>())
                    {
                        SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(exception).FireAndForgetSafeAsync();
                    }
                }
                // Runs after every drag, including cancels and drops outside any target, restoring
                // the window's original AllowDrop and removing the temporary handlers.
                RemoveDraggedAdorner();
                _topWindow.AllowDrop = previousAllowDrop;
                _topWindow.DragEnter -= TopWindow_DragEnter;
                _topWindow.DragOver -= TopWindow_DragOver;
                _topWindow.DragLeave -= TopWindow_DragLeave;
                // Clearing the data and the move handler means a new press is needed before
                // another drag can start.
                _draggedData = null;

                if (_sourceItemsControl != null)
                {
                    _sourceItemsControl.PreviewMouseMove -= DragSource_PreviewMouseMove;
                }
            }
        }

        /// <summary>
        /// Handles the PreviewMouseLeftButtonUp event of a drag source.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release without a drag lands here and clears the pending press, so the next move
            // does nothing.
            if (_sourceItemsControl != null)
            {
                _sourceItemsControl.PreviewMouseMove -= DragSource_PreviewMouseMove;
            }

            _sourceItemsControl = null;
            _draggedData = null;
        }

        #endregion DragSource implementation

        #region DropTarget implementation

        /// <summary>
        /// Handles the PreviewDragEnter event of a drop target.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // A handler deeper in the tree has already claimed this event, so this target stays
            // out of it.
            if (e.Handled)
            {
                return;
            }

            // If the DragDropHelper is used for an ItemsControl, sender is this ItemsControl. 
            // If a custom drop target element is used, the sender is this element and the 
            // ItemsControl is this element's parent.
            _targetItemsControl = sender as ItemsControl;
            if (_targetItemsControl is null)
            {
                if (!(sender is DependencyObject senderAsDependencyObj))
                {
                    return;
                }

                UIElement customDropTargetElement = GetCustomDropTargetElement(senderAsDependencyObj);
                if ((customDropTargetElement != null) && sender == customDropTargetElement)
                {
                    _targetItemsControl = customDropTargetElement.FindParent<ItemsControl>();
                }
                if (_targetItemsControl is null)
                {
                    return;
                }
            }

            // Drags started elsewhere with other formats are ignored and left unhandled for other
            // handlers.
            if (e.Data.GetDataPresent(_format.Name))
            {
                object draggedItem = e.Data.GetData(_format.Name);
                // Computes _insertionIndex and the target container, setting Effects to None when
                // the target refuses the item.
                DecideDropTarget(e);
                if (draggedItem is not null)
                {
                    // Shows or repositions the floating copy and places an insertion marker on the
                    // container chosen by DecideDropTarget.
                    ShowDraggedAdorner(e.GetPosition(_topWindow));
                    CreateInsertionAdorner();
                }
                // A refused drop is left unhandled so the window handler can show the no-drop
                // state instead.
                if (e.Effects != DragDropEffects.None)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles the PreviewDragOver event of a drop target.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Repeats the enter logic on every move, so the insertion index follows the pointer
            // across items.
            if (e.Handled || !e.Data.GetDataPresent(_format.Name))
            {
                return;
            }

            object draggedItem = e.Data.GetData(_format.Name);
            DecideDropTarget(e);
            if (draggedItem != null)
            {
                ShowDraggedAdorner(e.GetPosition(_topWindow));
                // Only the side flag is refreshed and a redraw requested; the marker stays on the
                // container it was created on at enter.
                UpdateInsertionAdornerPosition();
            }

            if (e.Effects != DragDropEffects.None)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles the PreviewDrop event of a drop target.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            // Only drops carrying this helper's format are processed; the insertion index from the
            // last DecideDropTarget call decides the position.
            if (e.Handled || !e.Data.GetDataPresent(_format.Name))
            {
                return;
            }

            object draggedItem = e.Data.GetData(_format.Name);
            if (draggedItem != null)
            {
                // The source handler is read from the source ItemsControl recorded at press, not
                // from the drop sender.
                IDragSourceHandler dragSourceHandler = GetDragSourceHandler(_sourceItemsControl);
                IDropTargetHandler dropTargetHandler = GetDropTargetHandler(_targetItemsControl);

                // If both source and target have a handler, we use the custom drag/drop handling of these 
                // handlers. Otherwise we use the default handling.
                if (dragSourceHandler != null && dropTargetHandler != null)
                {
                    DropTarget_PreviewDropCustomHandling(draggedItem, e, dragSourceHandler, dropTargetHandler);
                }
                else
                {
                    DropTarget_PreviewDropDefaultHandling(draggedItem, e);
                }
            }

            // Cleanup runs whether or not an item was moved, and marking the event handled stops
            // the bubbling Drop from being processed elsewhere.
            RemoveDraggedAdorner();
            RemoveInsertionAdorner();
            if (_sourceItemsControl is not null)
            {
                _sourceItemsControl.PreviewMouseMove -= DragSource_PreviewMouseMove;
            }

            _draggedData = null;
            _sourceItemsControl = null;
            _targetItemsControl = null;
            e.Handled = true;
        }

        private void DropTarget_PreviewDropDefaultHandling(object draggedItem, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // -1 means nothing was removed, so the insertion index is not adjusted.
            int removeIndex = -1;
            // Removal only happens when the negotiated effect includes Move; with a refused drop
            // the effect is None and the item is only inserted at _insertionIndex.
            if ((e.Effects & DragDropEffects.Move) != 0)
            {
                removeIndex = Utilities.RemoveItemFromItemsControl(_sourceItemsControl, draggedItem);
            }

            // Removing an earlier item in the same list shifts later positions down by one.
            // Example: item at 1 dropped at insertion index 3 becomes index 2 after removal.
            if ((removeIndex != -1) &&
                _sourceItemsControl == _targetItemsControl &&
                removeIndex < _insertionIndex)
            {
                _insertionIndex--;
            }

            // Inserts through Utilities into the target's items; with -1 from a refused target
            // this index is passed through unchanged.
            Utilities.InsertItemInItemsControl(_targetItemsControl, draggedItem, _insertionIndex);
        }

        private void DropTarget_PreviewDropCustomHandling(object draggedItem, DragEventArgs e, IDragSourceHandler sourceHandler, IDropTargetHandler targetHandler)
        {
            if (e.Handled)
            {
                return;
            }
            // Both handlers must agree for the item, and the effect must include Move; otherwise
            // the drop is silently ignored.
            if ((e.Effects & DragDropEffects.Move) == 0
                || !(sourceHandler.CanDrag(draggedItem) && targetHandler.CanDrop(draggedItem)))
            {
                return;
            }

            // The same handler object on both sides is treated as a move inside one control and
            // goes through a single OnMoveAsync call.
            if (sourceHandler == targetHandler)
            {
                // Special handling for the case that the dragged item is moved within the same control.
                int indexToBeRemoved = _sourceItemsControl.Items.IndexOf(draggedItem);
                // Insertion index needs to be updated in case items before the insertion are removed
                if (indexToBeRemoved < _insertionIndex)
                {
                    // Example: item at index 2 with insertion index 3 becomes 2, equal to its own
                    // index, so the move is skipped below.
                    _insertionIndex--;
                }
                if (indexToBeRemoved == _insertionIndex)
                {
                    return; //Item is inserted at the same position as it was, so nothing needs to be done
                }
                // Runs on a thread pool task without waiting; a false result is turned into an
                // exception reported through targetHandler.ErrorHandler.
                Task.Run(async () =>
                {
                    if (!await targetHandler.OnMoveAsync(draggedItem, indexToBeRemoved, _insertionIndex).ConfigureAwait(true))
                    {
                        throw new Exception($"Failed to move item within the same control. RemoveIndex={indexToBeRemoved}, InsertionIndex={_insertionIndex}");
                    }
                }).FireAndForgetSafeAsync(targetHandler.ErrorHandler);
                return;
            }

            // Cross-control moves run asynchronously: enter notifications, removal from the
            // source, then insertion into the target; a failed removal throws before the target is
            // touched.
            Task.Run(async () =>
            {
                try
                {
                    sourceHandler.DragEnter();
                    targetHandler.DropEnter();

                    if (!targetHandler.CanDrop(draggedItem) || !sourceHandler.CanDrag(draggedItem))
                    {
                        // This is actually also checked in the first if.
                        Logging.Logger.Default().Warn($"Failed to drop item to drop target. CanDrop returned false");
                    }
                    // Firstly we remove it from the old container
                    if (!await sourceHandler.OnDropRemoveAsync(draggedItem).ConfigureAwait(true))
                    {
                        throw new Exception($"Failed to remove dragged item from drop source!");
                    }
                    // Then we add it to the new container
                    if (!await targetHandler.OnDropAsync(draggedItem, _insertionIndex).ConfigureAwait(true))
                    {
                        throw new Exception("Failed to drop item to drop target.");
                    }
                }
                finally
                {
                    // The exit notifications run in finally, so both handlers leave their drag
                    // state even when removal or insertion fails.
                    sourceHandler.DragExit();
                    targetHandler.DropExit();
                }
            }).FireAndForgetSafeAsync(targetHandler.ErrorHandler);
        }

        /// <summary>
        /// Handles the PreviewDragLeave event of a drop target.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually an ItemsControl.</param>
        /// <param name="e">The event arguments.</param>
        private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Removes only the insertion marker; the floating copy stays, since the window
            // handlers keep drawing it while the pointer is over the window.
            if (e.Handled || !e.Data.GetDataPresent(_format.Name))
            {
                return;
            }

            object? draggedItem = e.Data.GetData(_format.Name);
            if (draggedItem != null)
            {
                RemoveInsertionAdorner();
            }

            e.Handled = true;
        }

        private void DecideDropTarget(DragEventArgs e)
        {
            // Mirrors the guard of its callers, so the fields keep their previous values when the
            // event is not for this helper.
            if (e.Handled || !e.Data.GetDataPresent(_format.Name))
            {
                return;
            }

            object draggedItem = e.Data.GetData(_format.Name);
            // A count of zero selects the empty-target branch, where the item goes to index 0 with
            // no marker.
            int nodeCount = _targetItemsControl.Items.Count;
            bool canDropHandlerCanDrop = true;

            IDropTargetHandler dropHandler = GetDropTargetHandler(_targetItemsControl);
            // CanDrop is asked about the data captured at press, which is the same object carried
            // in the payload within this application.
            if ((dropHandler != null) && !dropHandler.CanDrop(_draggedData))
            {
                canDropHandlerCanDrop = false;
            }

            // A refusal clears the container and sets index -1 and Effects None, which keeps enter
            // and over from marking the event handled.
            if (!canDropHandlerCanDrop || !IsDropDataTypeAllowed(draggedItem))
            {
                _targetItemContainer = null;
                _insertionIndex = -1;
                e.Effects = DragDropEffects.None;
                return;
            }

            if (nodeCount > 0)
            {
                // Orientation is taken from the first container and decides whether halves are
                // split vertically or horizontally.
                _hasVerticalOrientation = Utilities.HasVerticalOrientation(_targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
                _targetItemContainer = _targetItemsControl.ContainerFromElement(e.OriginalSource as DependencyObject) as FrameworkElement;
                if (_targetItemContainer != null)
                {
                    Point positionRelativeToItemContainer = e.GetPosition(_targetItemContainer);
                    // Example: with five items and the pointer in the second half of the container
                    // at index 2, the index becomes 3, inserting after it.
                    _isInFirstHalf = Utilities.IsInFirstHalf(_targetItemContainer, positionRelativeToItemContainer, _hasVerticalOrientation);
                    _insertionIndex = _targetItemsControl.ItemContainerGenerator.IndexFromContainer(_targetItemContainer);
                    if (!_isInFirstHalf)
                    {
                        _insertionIndex++;
                    }
                }
                else
                {
                    // The pointer is inside the control but over no item, so the marker goes after
                    // the last container and the item is appended at index nodeCount.
                    _targetItemContainer = _targetItemsControl.ItemContainerGenerator.ContainerFromIndex(nodeCount - 1) as FrameworkElement;
                    _isInFirstHalf = false;
                    _insertionIndex = nodeCount;
                }
            }
            else
            {
                _targetItemContainer = null;
                _insertionIndex = 0;
            }
        }

        private bool IsDropDataTypeAllowed(object draggedItem)
        {
            bool isDropDataTypeAllowed;
            // Without an ItemsSource the item is accepted, since the check can only use the bound
            // collection's type.
            System.Collections.IEnumerable itemsSource = _targetItemsControl.ItemsSource;

            if (draggedItem is not null)
            {
                if (itemsSource is not null)
                {
                    var type = draggedItem.GetType();

                    // Get the collection type of the target
                    Type colType = itemsSource.GetType();

                    // List<T> ?
                    Type enumerableType = colType.GetInterface("IList`1");

                    if (enumerableType is not null)
                    {
                        // The single generic argument of IList<T> is the element type the dragged
                        // object must be assignable to.
                        Type enumeratedType = enumerableType.GetGenericArguments()[0];
                        isDropDataTypeAllowed = enumeratedType.IsAssignableFrom(type);
                    }
                    else
                    {
                        // IList ?
                        isDropDataTypeAllowed = typeof(System.Collections.IList).IsAssignableFrom(colType);
                    }
                }
                else
                {
                    isDropDataTypeAllowed = true;
                }
            }
            else
            {
                isDropDataTypeAllowed = false;
            }

            return isDropDataTypeAllowed;
        }

        /// <summary>
        /// Handles the DragEnter event of the top window.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually a Window.</param>
        /// <param name="e">The event arguments.</param>
        private void TopWindow_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // Reached only when no drop target handled the event; the floating copy keeps
            // following the cursor while Effects None shows the drop is not possible here.
            ShowDraggedAdorner(e.GetPosition(_topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handles the DragOver event of the top window.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually a Window.</param>
        /// <param name="e">The event arguments.</param>
        private void TopWindow_DragOver(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // Runs for every move over parts of the window that are not accepting targets, so the
            // floating copy never freezes between targets.
            ShowDraggedAdorner(e.GetPosition(_topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handles the DragLeave event of the top window.
        /// </summary>
        /// <param name="sender">The sending object, i.e. usually a Window.</param>
        /// <param name="e">The event arguments.</param>
        private void TopWindow_DragLeave(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // The floating copy disappears while the pointer is outside the window and is
            // recreated lazily by the next ShowDraggedAdorner.
            RemoveDraggedAdorner();
            e.Handled = true;
        }

        #endregion DropTarget implementation

        #region Visual effects

        private void ShowDraggedAdorner(Point currentPosition)
        {
            if (_draggedAdorner is null)
            {
                // The adorner lives in the source control's adorner layer and is built once per
                // drag from the data, template and container captured at press.
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(_sourceItemsControl);
                _draggedAdorner = new DraggedAdorner(_draggedData, GetDragDropTemplate(_sourceItemsControl), _sourceItemContainer, adornerLayer);
            }

            // Fix position issue if mouse is moved while scrolling
            double scrollOffsetX = 0;
            double scrollOffsetY = 0;

            if (_initialScrollViewerOffset.HasValue && (_sourceItemsControl != null))
            {
                if (_sourceItemsControl.FindVisualChild<ScrollViewer>() is ScrollViewer scrollViewer)
                {
                    // Example: press at vertical offset 0, list scrolled to 15 since, gives
                    // scrollOffsetY -15, moving the copy down by 15.
                    Point scrollOffset = _initialScrollViewerOffset ?? new Point(double.NaN, double.NaN);
                    if (!double.IsNaN(scrollOffset.X))
                    {
                        scrollOffsetX = scrollOffset.X - scrollViewer.HorizontalOffset;
                        scrollOffsetY = scrollOffset.Y - scrollViewer.VerticalOffset;
                    }
                }
            }

            // Example: press (100, 50), offset (20, 10), current (150, 70) and no scrolling place
            // the copy at (70, 30) in window coordinates.
            _draggedAdorner.SetPosition(currentPosition.X - _initialMousePosition.X + _initialMouseOffset.X - scrollOffsetX, currentPosition.Y - _initialMousePosition.Y + _initialMouseOffset.Y - scrollOffsetY);
        }

        private void RemoveDraggedAdorner()
        {
            if (_draggedAdorner != null)
            {
                // Detach takes the adorner out of its layer; clearing the field lets the next drag
                // create a fresh one.
                _draggedAdorner.Detach();
                _draggedAdorner = null;
            }
        }

        private void CreateInsertionAdorner()
        {
            // Empty targets have no container, so no marker is drawn and the drop still inserts at
            // index 0.
            if (_targetItemContainer != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(_targetItemContainer);
                _insertionAdorner = new InsertionAdorner(_hasVerticalOrientation, _isInFirstHalf, _targetItemContainer, adornerLayer);
            }
        }

        private void UpdateInsertionAdornerPosition()
        {
            if (_insertionAdorner != null)
            {
                // Only the before-or-after flag is updated; the redraw lets the adorner draw its
                // line on the right side of the container.
                _insertionAdorner.IsInFirstHalf = _isInFirstHalf;
                _insertionAdorner.InvalidateVisual();
            }
        }

        private void RemoveInsertionAdorner()
        {
            if (_insertionAdorner != null)
            {
                // Clearing the field lets the next DragEnter create a new marker on whichever
                // container is then under the pointer.
                _insertionAdorner.Detach();
                _insertionAdorner = null;
            }
        }

        #endregion Visual effects
    }
}
