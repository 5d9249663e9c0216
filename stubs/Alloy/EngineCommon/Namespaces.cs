// Stand-in for the engine library: namespaces src/ imports but takes no type from. Each needs one type to exist.
namespace Alloy.Core
{
    internal static class CoreNamespaceMarker { }
}

namespace Alloy.Utils
{
    internal static class UtilsNamespaceMarker { }
}

namespace Alloy.GraphicsIO
{
    internal static class GraphicsIONamespaceMarker { }
}

namespace Alloy.Common.ContentReaders
{
    internal static class ContentReadersNamespaceMarker { }
}

namespace Alloy.Common.Enums
{
    internal static class EnumsNamespaceMarker { }
}

namespace Alloy.Common.Interfaces.Rendering
{
    internal static class RenderingNamespaceMarker { }
}
