// Namespaces the other parts import without using a type from them. An empty namespace is not
// written to the assembly, so each holds one internal marker type.

namespace Logging.Base
{
    internal static class NamespaceMarker
    {
    }
}

namespace Logging.Events
{
    internal static class NamespaceMarker
    {
    }
}
