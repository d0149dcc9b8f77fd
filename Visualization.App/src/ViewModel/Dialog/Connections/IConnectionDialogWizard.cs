using System.Threading.Tasks;
using ZENROVEX.MVVM.Navigation;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// A wizard that shows dialogs as stages inside its own window.
    /// </summary>
    internal interface IConnectionDialogWizard
    {
        /// <summary>
        /// Shows <paramref name="nextDialog"/> on top of the current stage and returns its result
        /// once it completes.
        /// </summary>
        Task<DialogResult> PushNextStageAsync(IDialog nextDialog);
    }
}
