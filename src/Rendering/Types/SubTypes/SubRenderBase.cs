/*
 * Base of the parts drawn with a world renderer (HP bar, condition icons, name). A part draws at
 * its parent's position, offset by the height the owner passes in, and keeps its own extra data so
 * that the owner can pass on its depth and alpha.
 */
using Alloy.Engine.Common;
using OpenTK.Mathematics;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;

namespace RenlaLio.Rendering.Types.SubTypes;

public abstract class SubRenderBase
{
    public RenderBase Parent;
    public Entity Entity;
    public Color Color = Color.White;
    public Vector4 UV;
    public Vector4 Scale;
    public Vector4 Rotation;
    public ExtraData Extra = new(0f, 1f);

    public abstract float Height { get; }

    public abstract void Draw(float yOffset, List<VertexObject> targets);

    public void SetDepth(float depth) => Extra.SortId = depth;

    public void SetAlpha(float alpha) => Extra.Alpha = alpha;
}
