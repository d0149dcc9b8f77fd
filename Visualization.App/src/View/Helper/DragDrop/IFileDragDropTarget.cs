namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// Receives the files dropped on an element with <see cref="FileDragDropHelper"/> enabled
    /// (set as its FileDragDropTarget).
    /// </summary>
    public interface IFileDragDropTarget
    {
        /// <summary>Called with the full paths of the dropped files.</summary>
        void OnFileDrop(string[] filePaths);
    }
}
