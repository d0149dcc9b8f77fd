// Namespaces that other parts import but take no type from. A namespace reaches other assemblies
// only through a type in it, hence one internal marker each.

namespace Common.BoilerErrors { internal static class NamespaceMarker { } }

namespace Common.Config { internal static class NamespaceMarker { } }

namespace Common.Constants { internal static class NamespaceMarker { } }

namespace Common.Data.Id { internal static class NamespaceMarker { } }

namespace Common.Data.Time { internal static class NamespaceMarker { } }

namespace Common.DataSources { internal static class NamespaceMarker { } }

namespace Common.DataStructures.FastEnum { internal static class NamespaceMarker { } }

namespace Common.Extension { internal static class NamespaceMarker { } }

namespace Common.Extensions { internal static class NamespaceMarker { } }

namespace Common.Headless { internal static class NamespaceMarker { } }

namespace Common.Services.Versioning { internal static class NamespaceMarker { } }

namespace Common.Util.Tools { internal static class NamespaceMarker { } }
