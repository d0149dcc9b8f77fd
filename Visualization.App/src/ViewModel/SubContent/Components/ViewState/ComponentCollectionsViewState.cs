namespace Visualization.App.ViewModel.SubContent.Components.ViewState
{
    #region usings

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Represents the serializable state of all <see cref="ComponentsCollectionViewModel"/>s. <see cref="ComponentCollectionsViewState"/>
    /// instances are serialized and deserialized when writing and reading view states. Make sure to adjust the
    /// version number and handle backwards compatibility if changing this class.
    /// </summary>
    internal class ComponentCollectionsViewState
    {
        /// <summary>
        /// Each entry pairs with a live collection through its SourceId.
        /// </summary>
        public List<ComponentCollectionViewState>? ComponentCollectionViewStates { get; set; }
    }
}
