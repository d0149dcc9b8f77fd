using System.Threading.Tasks;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// Custom handling of the source side of a <see cref="DragDropHelper"/> drag, set through the
    /// attached DragSourceHandler property of the source ItemsControl.
    /// </summary>
    public interface IDragSourceHandler
    {
        /// <summary>Whether <paramref name="draggedItem"/> may be dragged away.</summary>
        bool CanDrag(object draggedItem);

        /// <summary>Called when a drop of an item of this source begins.</summary>
        void DragEnter();

        /// <summary>Called when that drop has ended, also after a failure.</summary>
        void DragExit();

        /// <summary>Removes the dropped item from the source; false when that failed.</summary>
        Task<bool> OnDropRemoveAsync(object draggedItem);
    }
}
