namespace Visualization.App.ViewModel.SubContent.Components.ViewState
{
    #region usings

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Represents the state of a <see cref="IComponentMenuTreeItemViewModel"/>. <see cref="ComponentViewState"/>
    /// instances are serialized and deserialized when writing and reading view states. Make sure to adjuste the
    /// version number and handle backwards compatibility if changing this class.
    /// </summary>
    internal class ComponentViewState
    {
        /// <summary>
        /// Matched against the root item's value descriptor id when restoring; a state whose id
        /// matches no current root is ignored.
        /// </summary>
        public string Id { get; set; } = null!;

        /// <summary>
        /// Stores the selected node from the root down, including the root node.
        /// </summary>
        public string? SelectedNode { get; set; }

        /// <summary>
        /// Stores the expanded nodes from the root down, including the root node.
        /// </summary>
        public List<string>? ExpandedNodes { get; set; }
    }
}
