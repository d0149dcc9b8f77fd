using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Visualization.App.View.Helper.DragDrop;
using Visualization.App.ViewModel.SubContent.Configuration.OpcServer;
using ZENROVEX.MVVM.Command;

namespace Visualization.App.View.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// OPC server settings: the values available for mapping, the mapping items, apply, import, export and the server URL (DataContext: OpcSettingsSubContentViewModel).
    /// </summary>
    public partial class OpcSettingsSubContentView : UserControl
    {
        public OpcSettingsSubContentView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each mapping slot is a drop target of its own, so it gets a handler of its own.
        /// </summary>
        private void MappingSlot_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DragDropHelper.SetDropTargetHandler((DependencyObject)sender,
                e.NewValue is OpcSettingsMappingItemViewModel slot && DataContext is IMappingItemListContainer list
                    ? new MappingSlotDropHandler(slot, list)
                    : null);
        }
    }

    /// <summary>
    /// The source side of the mapping drags: an available value, or a mapped value moved to another
    /// slot. Nothing is taken away from the source; the slot it is dropped on does the work.
    /// </summary>
    internal sealed class MappingDragSourceHandler : IDragSourceHandler
    {
        public bool CanDrag(object draggedItem) =>
            draggedItem is OpcSettingsSelectionItemViewModel or OpcSettingsMappingItemViewModel { IsEmpty: false };

        public void DragEnter() { }

        public void DragExit() { }

        public Task<bool> OnDropRemoveAsync(object draggedItem) => Task.FromResult(true);
    }

    /// <summary>
    /// One mapping slot as drop target: an available value comes in as its drag data through the
    /// slot's CanDrop and Drop; a mapped value of another slot is moved here through the list's
    /// MoveValueMapping.
    /// </summary>
    internal sealed class MappingSlotDropHandler : IDropTargetHandler
    {
        private readonly OpcSettingsMappingItemViewModel _slot;
        private readonly IMappingItemListContainer _list;

        public MappingSlotDropHandler(OpcSettingsMappingItemViewModel slot, IMappingItemListContainer list)
        {
            _slot = slot;
            _list = list;
        }

        public IErrorHandler ErrorHandler => _slot;

        public bool CanDrop(object draggedItem) => draggedItem switch
        {
            OpcSettingsSelectionItemViewModel value => _slot.CanDrop(value.CreateDragDropData()),
            // Like a new value, a moved one only goes into an empty slot.
            OpcSettingsMappingItemViewModel => _slot.IsEmpty,
            _ => false
        };

        public void DropEnter() { }

        public void DropExit() { }

        public Task<bool> OnDropAsync(object draggedItem, int insertionIndex)
        {
            if (draggedItem is OpcSettingsMappingItemViewModel source)
            {
                _list.MoveValueMapping(source.Position, _slot.Position);
            }
            else
            {
                _slot.Drop(((OpcSettingsSelectionItemViewModel)draggedItem).CreateDragDropData());
            }

            return Task.FromResult(true);
        }

        // A slot is never a drag source, so nothing is moved within it.
        public Task<bool> OnMoveAsync(object draggedItem, int oldIndex, int newIndex) => Task.FromResult(false);
    }
}
