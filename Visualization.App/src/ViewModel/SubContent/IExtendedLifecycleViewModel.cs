using System.Threading.Tasks;

namespace Visualization.App.ViewModel.SubContent;

/// <summary>
/// A view model that is told when it is created and destroyed, besides being resumed and
/// suspended (e.g. to build and release UI-thread resources once per lifetime).
/// </summary>
internal interface IExtendedLifecycleViewModel
{
    Task OnCreateAsync();

    Task OnDestroyAsync();
}
