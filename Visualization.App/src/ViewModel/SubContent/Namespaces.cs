// Namespaces the sub-content view models import but take no type from. A namespace without a
// type does not exist for the compiler, so each holds one internal marker.

namespace Visualization.App.ViewModel.Command { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.Operation.Parts { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.ViewState.Id { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.ViewState.Data.Extensions { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.ViewState.Lifecycle { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.ViewState.Lifecycle.Extended { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.SubContent.Statistics { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.SubContent.Components.Selection { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.SubContent.Configuration.Values { internal static class NamespaceMarker { } }
