/*
 * Resolves a class type to a player portrait texture, either the static display texture or one
 * animation frame, with fallbacks at each step. The per-frame overload looks for a usable frame
 * facing down, then right, then up. If none is found, it falls back to the static lookup, which
 * itself falls back to a fixed game-atlas sprite.
 */
using Alloy.Common.Structs;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;

using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Utils;

namespace RenlaLio.Screens.Components.CharacterSelection;

internal static class ClassPortraitTexture
{
    public static TextureInfo Get(ushort type)
    {
        if (!ObjectLibrary.TypeToTextureData.TryGetValue(type, out var data) ||
            !TextureHelper.TryGetDisplayTexture(data, out var texture))
        {
            return TextureHelper.FromGameAtlas(0x96);
        }

        return TextureHelper.Create(texture, TextureType.Player, mirrorResolvable: true);
    }

    public static TextureInfo Get(ushort type, int frameIndex)
    {
        if (!TryGetAnimationFrame(type, frameIndex, out var texture))
        {
            return Get(type);
        }

        return TextureHelper.Create(texture, TextureType.Player, mirrorResolvable: true);
    }

    private static bool TryGetAnimationFrame(ushort type, int frameIndex, out AtlasData texture)
    {
        texture = default;
        if (!ObjectLibrary.TypeToTextureData.TryGetValue(type, out var data) || !data.HasAnimationData)
        {
            return false;
        }

        // The short-circuit `||` stops at the first direction that yields a usable frame.
        return TryGetFrame(data.AnimatedTextures.FaceDown, frameIndex, out texture) ||
               TryGetFrame(data.AnimatedTextures.FaceRight, frameIndex, out texture) ||
               TryGetFrame(data.AnimatedTextures.FaceUp, frameIndex, out texture);
    }

    private static bool TryGetFrame(AtlasData[]? frames, int frameIndex, out AtlasData texture)
    {
        texture = default;
        if (frames == null || frames.Length <= 0)
        {
            return false;
        }

        // An out-of-range frame index is clamped rather than rejected, so frame 2 on a one-frame
        // array uses index 0. If that frame has no size, the first sized frame is used instead.
        frameIndex = Math.Clamp(frameIndex, 0, frames.Length - 1);
        if (IsValid(frames[frameIndex]))
        {
            texture = frames[frameIndex];
            return true;
        }

        foreach (var candidate in frames)
        {
            if (IsValid(candidate))
            {
                texture = candidate;
                return true;
            }
        }

        return false;
    }

    private static bool IsValid(AtlasData texture) => texture.W != 0 && texture.H != 0;
}
