namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// One option of a selection parameter dialog, without its key type: what the list shows.
    /// </summary>
    internal interface ISelectionOption
    {
        string LocalizedText { get; }

        bool IsDefaultValue { get; }

        bool IsSelectable { get; }

        bool HasIcon { get; }

        string? IconId { get; }
    }
}
