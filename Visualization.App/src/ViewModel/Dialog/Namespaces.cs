// Namespaces the dialog view models import but take no type from. A namespace without a type does
// not exist for the compiler, so each holds one internal marker.

namespace GalaSoft.MvvmLight.CommandWpf { internal static class NamespaceMarker { } }
namespace MaterialDesignThemes.Wpf { internal static class NamespaceMarker { } }
namespace Plugin.Common.View.Dialog { internal static class NamespaceMarker { } }
namespace Communication.Common.Visualization { internal static class NamespaceMarker { } }
namespace Visualization.App.Model.Common.Splitting { internal static class NamespaceMarker { } }
namespace Visualization.App.Model.Connections.Dao.Status { internal static class NamespaceMarker { } }
namespace Visualization.App.Model.Connections.Dao.Types { internal static class NamespaceMarker { } }
namespace Visualization.App.Model.Core.Utils { internal static class NamespaceMarker { } }
namespace Visualization.App.Model.Plugins.OpcServer.ViewModel { internal static class NamespaceMarker { } }
namespace Visualization.App.View.Dialog.Connections { internal static class NamespaceMarker { } }
namespace Visualization.App.View.Dialog.Licensing { internal static class NamespaceMarker { } }
namespace Visualization.App.ViewModel.ErrorHandling { internal static class NamespaceMarker { } }
