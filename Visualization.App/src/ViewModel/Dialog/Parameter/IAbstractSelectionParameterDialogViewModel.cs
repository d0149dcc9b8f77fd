using System.Collections.Generic;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// A selection parameter dialog seen without its key type: its options, the selected and the
    /// default option.
    /// </summary>
    internal interface IAbstractSelectionParameterDialogViewModel
    {
        IReadOnlyList<ISelectionOption> SelectionOptions { get; }

        ISelectionOption SelectedOption { get; set; }

        ISelectionOption DefaultValue { get; }
    }
}
