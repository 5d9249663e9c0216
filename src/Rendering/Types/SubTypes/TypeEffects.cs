/*
 * Draws one icon for each active condition effect that has one, in a row above the parent. The
 * local player gets no icons. Effects in the iconless set are masked out first. The row is
 * centered on the parent and turned by the camera angle so it follows the view.
 */
using System;
using System.Collections.Generic;
using Alloy.Common.Structs;
using Alloy.Engine.Common;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Rendering.VertexData;
using RenlaLio.State;
using OpenTK.Mathematics;

namespace RenlaLio.Rendering.Types.SubTypes;

public class TypeEffects : SubRenderBase
{
    const float Size = 0.32f;
    const float SizeDouble = 0.64f;

    public override float Height => 0.24f;

    public TypeEffects(RenderBase parent, Entity entity)
    {
        Parent = parent;
        Entity = entity;
        UV = new Vector4();
        Scale = new Vector4(Size, Size, 0f, -0.5f);
        Rotation = new Vector4(0f, 1f, 1f, -1f);
        Extra = new ExtraData(tex: RenderConfig.TypeEffect, alpha: 1f);
    }

    public override void Draw(float yOffset, List<VertexObject> targets)
    {
        if (Entity == Map.LocalPlayer)
            return;

        // W is reset each draw. The caller's yOffset is applied through the rotated position
        // instead.
        Scale.W = -0.5f;

        // Iconless bits are cleared, so they get no icon and do not count toward the row's width.
        ulong effects = (ulong) Entity.ConditionEffects &
                        ~(ulong) ConditionEffectUtil.IconlessEffects;

        // A ulong cannot be negative, so this returns only when no bits remain.
        if (effects <= 0)
            return;

        Vector3 pos = Parent.Position;
        // For example, with three effects the offset starts at 0.64, then goes to 0, then to
        // -0.64, so the icons sit evenly around the parent.
        float offset = (System.Numerics.BitOperations.PopCount(effects) - 1) * Size;

        float sin = MathF.Sin(-(float) Settings.CameraAngle);
        float cos = MathF.Cos(-(float) Settings.CameraAngle);

        // Only bits 1 to 61 are checked. Bit 0 and bits 62 and 63 never produce an icon.
        for (int i = 1; i < 62; i++)
        {
            if ((effects & (1UL << i)) == 0)
                continue;

            // The (offset, yOffset) pair is rotated by the camera angle before it is subtracted
            // from and added to the parent's x and y.
            float x = offset * cos - yOffset * sin;
            float y = offset * sin + yOffset * cos;

            Vector3 nPos = new Vector3(pos.X - x, pos.Y + y, pos.Z);

            ConditionEffects effect = (ConditionEffects) (1UL << i);
            // Only the first frame of an effect's icon array is drawn.
            if (effect != ConditionEffects.Dead &&
                ConditionEffectUtil.EffectIcons.TryGetValue(effect, out Vector4[]? icons) && icons.Length > 0)
            {
                targets.Add(new VertexObject(nPos, icons[0], Scale, Rotation,
                    Extra.Data, Color));
                offset -= SizeDouble;
            }
        }
    }
}
