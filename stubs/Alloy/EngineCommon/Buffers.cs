// Stand-in for the engine library's Alloy.Engine.Graphics.Buffers, written for this project from the callers
// in src/. Nothing is uploaded anywhere: a stride only records its layout.
using OpenTK.Graphics.OpenGL;

namespace Alloy.Engine.Graphics.Buffers;

public enum FormatType
{
    Float,
    Vector2f,
    Vector3f,
    Vector4f,
}

public readonly struct ElementFormat(int location, VertexAttribType type, FormatType format)
{
    public int Location { get; } = location;
    public VertexAttribType Type { get; } = type;
    public FormatType Format { get; } = format;

    public int Size => Format switch
    {
        FormatType.Vector2f => 8,
        FormatType.Vector3f => 12,
        FormatType.Vector4f => 16,
        _ => 4,
    };
}

public class VertexStride(ElementFormat[] elements, bool instanced)
{
    public ElementFormat[] Elements { get; } = elements;
    public bool Instanced { get; } = instanced;
    public int Size => Elements.Sum(e => e.Size);
}

public interface IVertexData<T> where T : struct
{
}
