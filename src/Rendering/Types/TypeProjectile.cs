/*
 * Draws a projectile as one quad that turns with its heading. The hostile flag is fixed when the
 * object is built and chooses the starting Extra values. Each Draw rebuilds Rotation from
 * RotationAngle and Size, then adds one vertex to the shared list.
 */
using System;
using System.Collections.Generic;
using Alloy.Engine.Common;
using RenlaLio.Assets;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;
using OpenTK.Mathematics;

namespace RenlaLio.Rendering.Types;

public sealed class TypeProjectile : RenderBase
{
    public bool IsHostile { get; }

    public override ModelType ModelType => ModelType.PbObject;

    public override bool HasShadow => false;

    public TypeProjectile(bool hostile = false)
    {
        IsHostile = hostile;

        // A hostile projectile starts with tex 6 and alpha 0. A friendly one starts with tex 0 and
        // alpha 1.
        Extra = new ExtraData(hostile ? RenderConfig.TypeHostileProjectile : RenderConfig.TypeGameObject, hostile ? 0f : 1f);
        Color = Color.Black;
    }

    public override void SetPosition(float x, float y, float z = 0f)
    {
        Position.X = x;
        Position.Y = y;
        Position.Z = z;
    }

    public override void SetVisibility(bool visible)
    {
        Visible = visible;
    }

    public override void SetDepth(float depth)
    {
        Extra.SortId = depth;
    }

    public override void SetAlpha(float alpha)
    {
        Extra.Alpha = alpha;
    }

    public override void SetName(string name)
    {
    }

    public override void Draw(List<VertexObject> targets)
    {
        // The sine and cosine of the negated angle go into Rotation X and Y. Z is Size divided by
        // 100, so a Size of 150 gives 1.5.
        float sin = MathF.Sin(-RotationAngle);
        float cos = MathF.Cos(-RotationAngle);

        Rotation = new Vector4(sin,
            cos, Size / 100f, -1f);

        // Rotation is stored on the object, so after each draw it holds the values that were last
        // sent.
        targets.Add(new VertexObject(Position, UV, Scale, Rotation,
            Extra.Data, Color));
    }
}
