// Namespaces of the framework that parts import but take no type from. A namespace without a type
// does not reach the referencing assemblies, so each holds one internal marker.

namespace ZENROVEX.MVVM.ComponentModel { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Datatypes { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Dialog { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Logging { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Notifications { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Store.Request { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Util { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Utility { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Utils { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.Utils.Extensions { internal static class NamespaceMarker { } }
namespace ZENROVEX.MVVM.ViewModel { internal static class NamespaceMarker { } }
namespace ZENROVEX.Common.Logging { internal static class NamespaceMarker { } }
