// Stand-in for the engine library's Alloy.Engine.Graphics.Buffers, written for this project from the callers
// in src/. Nothing is uploaded anywhere, and a stride keeps nothing.
using OpenTK.Graphics.OpenGL;

namespace Alloy.Engine.Graphics.Buffers;

public enum FormatType
{
    Vector2f,
    Vector3f,
}

public readonly struct ElementFormat
{
    public ElementFormat(int location, VertexAttribType type, FormatType format) { }
}

public class VertexStride
{
    public VertexStride(ElementFormat[] elements, bool instanced) { }
}

public interface IVertexData<T> where T : struct
{
}
