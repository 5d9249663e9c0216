/*
 * Base of the world renderers. Each holds the values of one sprite (position, UV, scale,
 * rotation, extra data and colour) and appends its vertices in Draw. SetTexture takes the atlas
 * frame's UV and size: width and height in world units with the sprite standing on its position.
 */
using Alloy.Common.Structs;
using Alloy.Engine.Common;
using OpenTK.Mathematics;
using RenlaLio.Assets;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;

namespace RenlaLio.Rendering.Types;

public abstract class RenderBase
{
    public Entity Entity;
    public Vector3 Position;
    public Vector4 UV;
    public Vector4 Scale;
    public Vector4 Rotation = new(0f, 1f, 1f, -1f);
    public ExtraData Extra = new(0f, 1f);
    public Color Color = Color.Black;
    public bool Visible = true;
    public float RotationAngle;
    public float Size = 100f;

    public abstract ModelType ModelType { get; }
    public abstract bool HasShadow { get; }

    public abstract void SetPosition(float x, float y, float z = 0f);
    public abstract void SetVisibility(bool visible);
    public abstract void SetDepth(float depth);
    public abstract void SetAlpha(float alpha);
    public abstract void SetName(string name);
    public abstract void Draw(List<VertexObject> targets);

    public void SetTexture(AtlasData texture) => SetTexture(texture, false);

    /// <summary>
    /// A frame of 8 pixels is one world unit wide; the sprite is centred on X and stands on its
    /// position (W is the centre's offset, minus half its height).
    /// </summary>
    public virtual void SetTexture(AtlasData texture, bool attackFrame)
    {
        UV = texture.ToVector4(false);
        float width = texture.RawW() > 0 ? texture.RawW() / 8f : 1f;
        float height = texture.RawH() > 0 ? texture.RawH() / 8f : 1f;
        Scale = new Vector4(width, height, 0f, -height / 2f);
    }

    public virtual void DrawShadow()
    {
    }
}
