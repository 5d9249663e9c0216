// Stand-in for OpenTK.Graphics, written for this project from the callers in src/.
// Nothing is drawn here: only the one enum src/ names, and the imported namespaces.
namespace OpenTK.Graphics.OpenGL
{
    public enum VertexAttribType
    {
        Byte = 0x1400,
        UnsignedByte = 0x1401,
        Short = 0x1402,
        UnsignedShort = 0x1403,
        Int = 0x1404,
        UnsignedInt = 0x1405,
        Float = 0x1406,
    }
}

namespace OpenTK.Graphics.OpenGL4
{
    internal static class OpenGL4NamespaceMarker { }
}
