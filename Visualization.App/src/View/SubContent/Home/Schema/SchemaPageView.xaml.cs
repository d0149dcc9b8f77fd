using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Controls;
using Visualization.App.View.Helper.DragDrop;
using Visualization.App.View.MainContent;
using Visualization.App.ViewModel.SubContent.Home;
using Visualization.App.ViewModel.SubContent.Home.Schema;

namespace Visualization.App.View.SubContent.Home.Schema
{
    /// <summary>
    /// The view of a schema page (DataContext: SchemaPageViewModel). In edit mode it takes the values dragged from the
    /// component list (DragDropHelper's payload) and gives the items and the background a ResizeAndDragAdorner.
    /// </summary>
    public partial class SchemaPageView : AbstractPageView
    {
        public SchemaPageView()
        {
            InitializeComponent();
        }

        private void Page_OnDragOver(object sender, DragEventArgs e)
        {
            // Handled, or DragDropHelper's window handler refuses the drop.
            if (DataContext is SchemaPageViewModel { IsInEditMode: true }
                && e.Data.GetData(DragDropHelper.DATA_FORMAT_NAME) is SchemaSelectionItemViewModel)
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        private void Page_OnDrop(object sender, DragEventArgs e)
        {
            if (DataContext is SchemaPageViewModel page
                && e.Data.GetData(DragDropHelper.DATA_FORMAT_NAME) is SchemaSelectionItemViewModel selectionItem)
            {
                // The grid's origin is the origin of the items' canvas.
                Point position = e.GetPosition(PageGrid);
                page.AddValueItem(selectionItem, position.X, position.Y);
                e.Handled = true;
            }
        }

        private void BackgroundImage_OnLoaded(object sender, RoutedEventArgs e)
        {
            AddResizeAndDragAdorner((FrameworkElement)sender, null,
                (width, height) => (DataContext as SchemaPageViewModel)?.Background.Resize(width, height),
                (x, y) => (DataContext as SchemaPageViewModel)?.Background.Drag(x, y));
        }

        private void ValueItem_OnLoaded(object sender, RoutedEventArgs e)
        {
            var container = (FrameworkElement)sender;
            if (container.DataContext is not SchemaValueItemViewModel item)
            {
                return;
            }

            var settingsMenuItem = new MenuItem { Header = ViewLocalizationManager.Instance.TXT_EDIT, Command = item.OpenItemConfigurationDialogCommand };
            var removeMenuItem = new MenuItem { Header = ViewLocalizationManager.Instance.TXT_DELETE_VALUE };
            removeMenuItem.Click += (_, _) => (DataContext as SchemaPageViewModel)?.RemoveValueItem(item);

            // A value item has no size of its own, so only its position is taken.
            AddResizeAndDragAdorner(container, new ContextMenu { Items = { settingsMenuItem, removeMenuItem } },
                (width, height) => { },
                item.UpdatePosition);
        }

        /// <summary>
        /// Adorns <paramref name="element"/> while it is loaded; the adorner shows in edit mode only. It covers the
        /// element, so what the element offers in edit mode goes into <paramref name="contextMenu"/>.
        /// </summary>
        private void AddResizeAndDragAdorner(FrameworkElement element, ContextMenu? contextMenu,
            Action<double, double> resizeCallback, Action<double, double> dragCallback)
        {
            AdornerLayer? adornerLayer = AdornerLayer.GetAdornerLayer(element);
            if (adornerLayer is null)
            {
                return;
            }

            var adorner = new ResizeAndDragAdorner(element, resizeCallback, dragCallback) { ContextMenu = contextMenu };
            adorner.SetBinding(VisibilityProperty, new Binding("DataContext." + nameof(SchemaPageViewModel.IsInEditMode))
            {
                Source = this,
                Converter = new BooleanToVisibilityConverter(),
            });
            adornerLayer.Add(adorner);

            // The layer outlives the element (items are recreated on every change of the page).
            void OnUnloaded(object sender, RoutedEventArgs e)
            {
                element.Unloaded -= OnUnloaded;
                adornerLayer.Remove(adorner);
            }

            element.Unloaded += OnUnloaded;
        }
    }
}
