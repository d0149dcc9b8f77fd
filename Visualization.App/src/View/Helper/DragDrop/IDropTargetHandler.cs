using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// Custom handling of the target side of a <see cref="DragDropHelper"/> drag, set through the
    /// attached DropTargetHandler property of the target ItemsControl. A handler that is also the
    /// source handler gets moves within its list through <see cref="OnMoveAsync"/>.
    /// </summary>
    public interface IDropTargetHandler
    {
        /// <summary>Receives the failures of the drop, which runs off the UI thread.</summary>
        IErrorHandler ErrorHandler { get; }

        /// <summary>Whether <paramref name="draggedItem"/> may be dropped here.</summary>
        bool CanDrop(object draggedItem);

        /// <summary>Called when a drop onto this target begins.</summary>
        void DropEnter();

        /// <summary>Called when that drop has ended, also after a failure.</summary>
        void DropExit();

        /// <summary>Inserts the dropped item at <paramref name="insertionIndex"/>; false when that failed.</summary>
        Task<bool> OnDropAsync(object draggedItem, int insertionIndex);

        /// <summary>
        /// Moves the item within this list from <paramref name="oldIndex"/> to
        /// <paramref name="newIndex"/> (an index counted without the item); false when that failed.
        /// </summary>
        Task<bool> OnMoveAsync(object draggedItem, int oldIndex, int newIndex);
    }
}
