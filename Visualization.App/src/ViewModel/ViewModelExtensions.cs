using System.Threading.Tasks;
using Visualization.App.ViewModel.SubContent;

#nullable enable
namespace Visualization.App.ViewModel;

/// <summary>
/// Contains extension methods to simplify dealing with ViewModel instances. Especially for nullable ViewModels.
/// </summary>
internal static class ViewModelExtensions
{
    /// <inheritdoc cref="BaseViewModel.OnResumeAsync" />
    public static Task OnResumeIfNotNullAsync(this BaseViewModel? viewModel)
        => viewModel is null
            ? Task.CompletedTask
            : viewModel.OnResumeAsync();

    /// <inheritdoc cref="BaseViewModel.OnSuspendAsync" />
    public static Task OnSuspendIfNotNullAsync(this BaseViewModel? viewModel)
        => viewModel is null
            ? Task.CompletedTask
            : viewModel.OnSuspendAsync();

    /// <inheritdoc cref="IExtendedLifecycleViewModel.OnCreateAsync" />
    public static Task OnCreateIfNotNullAsync(this BaseViewModel? viewModel)
        => viewModel is IExtendedLifecycleViewModel extendedLifecycleViewModel
            ? extendedLifecycleViewModel.OnCreateAsync()
            : Task.CompletedTask;

    /// <inheritdoc cref="IExtendedLifecycleViewModel.OnDestroyAsync" />
    public static Task OnDestroyIfNotNullAsync(this BaseViewModel? viewModel)
        => viewModel is IExtendedLifecycleViewModel extendedLifecycleViewModel
            ? extendedLifecycleViewModel.OnDestroyAsync()
            : Task.CompletedTask;
}
