using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.ViewState;

/// <summary>
/// A view model whose view keeps its state (scroll positions, column widths...) in a bundle: the view
/// writes through <see cref="ViewStateBundle" /> and reads it back from <see cref="GetRestoreBundle" />.
/// </summary>
public interface IViewStateSavingViewModel
{
    IBundle ViewStateBundle { get; set; }

    IReadOnlyBundle GetRestoreBundle();
}
