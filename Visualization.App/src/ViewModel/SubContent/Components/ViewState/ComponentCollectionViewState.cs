namespace Visualization.App.ViewModel.SubContent.Components.ViewState
{
    #region usings

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Represents the state of a <see cref="ComponentsCollectionViewModel"/>. <see cref="ComponentCollectionViewState"/>
    /// instances are serialized and deserialized when writing and reading view states. Make sure to adjust the
    /// version number and handle backwards compatibility if changing this class.
    /// </summary>
    internal class ComponentCollectionViewState
    {
        /// <summary>
        /// Key used to pair a saved state with a live collection; the first saved entry with an
        /// equal id wins.
        /// </summary>
        public string SourceId { get; set; } = null!;

        /// <summary>
        /// Restored as the collection's default expansion state.
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Contains the view state of the <see cref="ComponentRootItemViewModel"/>s of the <see cref="ComponentsCollectionViewModel"/>.
        /// </summary>
        public List<ComponentViewState>? ComponentViewStates { get; set; }
    }
}
