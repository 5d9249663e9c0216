/*
 * Draws a bar as two quads at the parent's position: a colored fill, plus a slightly larger dark
 * background. SetFill narrows the fill and moves its center so the left edge stays put. Draw
 * writes the caller's vertical offset into both quads.
 */
using System.Collections.Generic;
using Alloy.Common.Structs;
using Alloy.Engine.Common;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;
using OpenTK.Mathematics;

namespace RenlaLio.Rendering.Types.SubTypes;

public class TypeBar : SubRenderBase
{
    public override float Height => 0.24f;

    private Color _bgColor = Color.FromHexRGB(0x111111);
    private Vector4 _bgScale = new Vector4(0.72f, 0.12f, 0f, 0f);

    public TypeBar(RenderBase parent, Entity entity, Color color)
    {
        Parent = parent;
        Entity = entity;
        Color = color;
        UV = new Vector4();
        Scale = new Vector4(0.68f, 0.08f, 0f, 0f);
        Rotation = new Vector4(0f, 1f, 1f, -1f);
        Extra = new ExtraData(tex: RenderConfig.TypeBar, alpha: 0f);
    }

    public void SetFill(float percent)
    {
        // A negative percent is ignored, and the previous fill stays as it was.
        if (percent < 0f)
            return;
        
        // For example, a percent of 0.5 gives a width of 0.34 and a center offset of -0.17. The
        // left edge stays at -0.34, the same place as a full 0.68-wide bar.
        Scale.Z = -0.34f * (1f - percent);
        Scale.X = 0.68f * percent;
    }

    public override void Draw(float yOffset, List<VertexObject> targets)
    {
        // Both quads get the same offset in W, so they stay together at whatever height the caller
        // gives.
        _bgScale.W = yOffset;
        Scale.W = yOffset;
        
        targets.Add(new VertexObject(Parent.Position, UV, Scale, Rotation,
            Extra.Data, Color));
        // The background's data Y is raised by 0.001, so it differs from the fill's data.
        targets.Add(new VertexObject(Parent.Position, UV, _bgScale, Rotation,
            Extra.Data + new Vector4(0f, 0.001f, 0f, 0f), _bgColor));
    }
}
