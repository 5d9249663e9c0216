// Stand-in for OpenTK.Graphics, written for this project from the callers in src/.
// Nothing is drawn here: only the one enum src/ names, and the imported namespaces.
namespace OpenTK.Graphics.OpenGL
{
    public enum VertexAttribType
    {
        Float = 0x1406,
    }
}

namespace OpenTK.Graphics.OpenGL4
{
    internal static class OpenGL4NamespaceMarker { }
}
