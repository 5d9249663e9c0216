/*
 * The per-sprite vertex data the world renderers append each frame: position, atlas UV, scale
 * (width, height, x offset, y offset), rotation (sin, cos, scale, facing), the extra vector (draw
 * kind, sort depth, unused, alpha), a glow colour and an optional sprite tint whose W is its
 * strength.
 */
using Alloy.Engine.Common;
using OpenTK.Mathematics;

namespace RenlaLio.Rendering.VertexData;

public struct VertexObject
{
    public Vector3 Position;
    public Vector4 UV;
    public Vector4 Scale;
    public Vector4 Rotation;
    public Vector4 Extra;
    public Color Color;
    public Vector4 SpriteTint;

    public VertexObject(Vector3 position, Vector4 uv, Vector4 scale, Vector4 rotation, Vector4 extra, Color color)
    {
        Position = position;
        UV = uv;
        Scale = scale;
        Rotation = rotation;
        Extra = extra;
        Color = color;
        SpriteTint = Vector4.Zero;
    }

    public void SetSpriteTint(Vector4 tint) => SpriteTint = tint;
}

/// <summary>
/// The extra vector of a renderer: X is the draw kind (RenderConfig), Y the sort depth and W the
/// alpha. Renderers hold it as a field and change depth and alpha through it.
/// </summary>
public sealed class ExtraData
{
    public Vector4 Data;

    public ExtraData(float tex, float alpha)
    {
        Data = new Vector4(tex, 0f, 0f, alpha);
    }

    public float SortId
    {
        get => Data.Y;
        set => Data.Y = value;
    }

    public float Alpha
    {
        get => Data.W;
        set => Data.W = value;
    }
}

/// <summary>
/// A ground tile drawn as a model: its position, atlas UV and the model's normal.
/// </summary>
public readonly record struct VertexModel(Vector3 Position, Vector4 UV, Vector3 Normal);

/// <summary>
/// A shadow under an object at a ground position, with its alpha and colour.
/// </summary>
public readonly record struct ShadowData(Vector2 Position, float Alpha, Color Color);

/// <summary>
/// One particle: position with its size in W, and RGBA colour.
/// </summary>
public struct ParticleData
{
    public Vector4 Position;
    public Vector4 Color;

    public ParticleData(Vector3 position, Vector4 color)
    {
        Position = new Vector4(position.X, position.Y, position.Z, 1f);
        Color = color;
    }
}
