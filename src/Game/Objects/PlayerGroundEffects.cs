/*
 * Maps ground metadata to player effects: whether a tile sinks the player, the speed factor to
 * apply, and how a sinking sprite is cropped.
 */
using RenlaLio.Assets.XmlStructs;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects;

/// <summary>Client effects declared by ground metadata.</summary>
public static class PlayerGroundEffects
{
    public static bool IsSinking(GroundProperties ground, bool protectedSurface) => !protectedSurface && ground?.Sinking == true;

    /// <summary>
    /// A protected surface only overrides sinking ground, resetting its speed to 1; other ground
    /// keeps its own speed, and null ground gives 1.
    /// </summary>
    public static float GroundSpeed(GroundProperties ground, bool protectedSurface) =>
        (!protectedSurface || ground?.Sinking != true) ? ground?.Speed ?? 1f : 1f;

    public static void CropSubmergedSprite(ref Vector4 uv, ref Vector4 scale, int sinkLevel)
    {
        float progress = Player.GetWaterSinkProgress(sinkLevel);
        if (progress <= 0 || !float.IsFinite(uv.W) || !float.IsFinite(scale.Y) || uv.W <= 0 || scale.Y <= 0)
            return;
        // With progress 1 and height 2, cropped is 0.36, so UV height and scale shrink to 64% and
        // W shifts by 0.22 - 0.36 = -0.14.
        float cropped = 0.36f * progress, oldHeight = scale.Y;
        uv.W *= 1 - cropped;
        scale.Y *= 1 - cropped;
        scale.W += 0.22f * progress - oldHeight * cropped * .5f;
    }
}
