/*
 * Turns atlas regions into textures for the interface: game sprites by object type or by sheet
 * name and index, interface images by name, and the display frame of a type's sprite data. Also
 * picks a character's animation frame for a facing angle. All regions come from Main.Atlas.
 */
using Alloy.Common.Structs;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Objects.Enums;

namespace RenlaLio.Utils;

public static class TextureHelper
{
    private const double NativeIdleFrameMs = 250;

    /// <summary>
    /// The display frame of the type's sprite; an unknown type or one without a sprite gives the
    /// "invisible" sprite.
    /// </summary>
    public static TextureInfo FromGameAtlas(ushort type)
    {
        if (ObjectLibrary.TypeToTextureData.TryGetValue(type, out var data) && TryGetDisplayTexture(data, out var texture))
            return Create(texture, TextureType.Master);
        return FromGameAtlas("invisible");
    }

    public static TextureInfo FromGameAtlas(string lookup, int index = 0, bool black = false) =>
        Create(Main.Atlas.GetAtlasData(lookup, index), TextureType.Master, black: black);

    /// <summary>
    /// Interface images are used whole, with no padding trimmed.
    /// </summary>
    public static TextureInfo FromUiAtlas(string lookup, int index = 0)
    {
        var data = Main.Atlas.GetAtlasData(lookup, index);
        return new TextureInfo(new AtlasPosition(data.U, data.V, data.W, data.H), TextureType.UiAtlas);
    }

    /// <summary>
    /// A fixed texture comes first, then the first frame facing right of an animated sheet. False
    /// for null data or data with neither.
    /// </summary>
    public static bool TryGetDisplayTexture(TextureData data, out AtlasData texture)
    {
        texture = default;
        if (data == null)
            return false;
        if (data.HasTexture)
        {
            texture = data.Texture;
            return true;
        }
        if (data.HasAnimationData && data.AnimatedTextures.FaceRight.Length > 0)
        {
            texture = data.AnimatedTextures.FaceRight[0];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Trims the one-pixel padding around a game sprite. mirrorResolvable and black are drawing
    /// hints that leave the region as it is.
    /// </summary>
    public static TextureInfo Create(AtlasData data, TextureType type, bool mirrorResolvable = false, bool black = false)
    {
        data.RemovePadding(1u);
        return new TextureInfo(new AtlasPosition(data.U, data.V, data.W, data.H), type);
    }

    /// <summary>
    /// The sprite type of a class in a skin: the skin's own type, or the class itself without one.
    /// </summary>
    public static ushort CharacterTextureType(ushort classType, ushort skin) => skin != 0 ? skin : classType;

    /// <summary>
    /// The frame for a facing angle (radians, 0 to the right, growing downwards) and an animation at
    /// phase 0..1: idle frames cycle over the phase, walking and attacking alternate two frames.
    /// Facing left mirrors the right frames.
    /// </summary>
    public static AtlasData TextureFromFacing(AnimatedTextures textures, float angle, AnimationType animation, float phase,
        out int frameIndex, out bool flipped)
    {
        var frames = Facing(textures, angle, out flipped);
        var step = phase < 0.5f ? 0 : 1;
        frameIndex = animation switch
        {
            AnimationType.Walk => textures.IdleFrames + step,
            AnimationType.Attack => textures.IdleFrames + 2 + step,
            _ => Math.Clamp((int)(phase * textures.IdleFrames), 0, textures.IdleFrames - 1)
        };
        frameIndex = Math.Clamp(frameIndex, 0, frames.Length - 1);
        return frames.Length == 0 ? default : frames[frameIndex];
    }

    /// <summary>
    /// How long one pass over the idle frames facing that way lasts.
    /// </summary>
    public static double GetNativeIdlePeriodMs(AnimatedTextures textures, float angle)
    {
        var frames = Facing(textures, angle, out _);
        return Math.Max(1, frames.Length - AnimatedTextures.MoveFrames) * NativeIdleFrameMs;
    }

    private static AtlasData[] Facing(AnimatedTextures textures, float angle, out bool flipped)
    {
        float x = MathF.Cos(angle), y = MathF.Sin(angle);
        flipped = false;
        if (MathF.Abs(y) > MathF.Abs(x))
            return y > 0 ? textures.FaceDown : textures.FaceUp;
        flipped = x < 0;
        return textures.FaceRight;
    }
}
