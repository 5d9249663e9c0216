/*
 * Defines a packed vertex that holds a 3D position and a 2D texture coordinate. It compares by
 * value over both fields and carries a static stride that maps those fields to shader attribute
 * slots 0 and 1 for the buffer layer.
 */
using Alloy.Engine.Graphics.Buffers;
using OpenTK.Mathematics;
using OpenTK.Graphics.OpenGL;
using System.Runtime.InteropServices;

namespace RenlaLio.Rendering.VertexData;

#pragma warning disable CS0169, CS0649
/// <summary>
/// Sequential layout with Pack = 1 keeps the fields in declaration order with no padding. Position
/// takes 12 bytes and UV takes 8, so each vertex is 20 bytes and lines up with the stride's two
/// elements.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexBase(Vector3 position, Vector2 textureCoordinate) : IVertexData<VertexBase>
{
    public Vector3 Position = position;
    public Vector2 UV = textureCoordinate;

    public override int GetHashCode() => HashCode.Combine(Position, UV);
    public override string ToString() { return "{{Position:" + Position + " TextureCoordinate:" + UV + "}}"; }
    public static bool operator ==(VertexBase left, VertexBase right) { return (left.Position == right.Position) && (left.UV == right.UV); }
    public static bool operator !=(VertexBase left, VertexBase right) { return !(left == right); }
    public override bool Equals(object? obj) { return obj != null && obj.GetType() == GetType() && this == (VertexBase)obj; }
    public bool Equals(VertexBase other) { return Position.Equals(other.Position) && UV.Equals(other.UV); }
    /// <summary>
    /// The element order and formats must match the field order above, so adding or reordering a
    /// field needs a matching change here.
    /// </summary>
    public static VertexStride VertexStride { get; } = new VertexStride(
            new[]
            {
                new ElementFormat(0, VertexAttribType.Float, FormatType.Vector3f),
                new ElementFormat(1, VertexAttribType.Float, FormatType.Vector2f)
            },
            false
        );
}
#pragma warning restore CS0169, CS0649
