/*
 * A character's look: the portrait frame and dye mask of a class in a skin, the mask frame that
 * goes with an animation frame, and the dye colours. A dye value of 0 keeps the sprite's own
 * colours; a colour dye is 0x01RRGGBB, and any other value is a legacy dye the client cannot show.
 */
using System.Globalization;
using Alloy.Common.Structs;
using OpenTK.Mathematics;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;

namespace RenlaLio.Utils;

public static class CharacterAppearance
{
    /// <summary>
    /// The skin's sprite data, else the class's; false when neither has a display frame.
    /// </summary>
    public static bool TryGetPortrait(ushort classType, ushort skin, out AtlasData portrait, out AtlasData mask)
    {
        mask = default;
        var data = Data(classType, skin);
        if (!TextureHelper.TryGetDisplayTexture(data, out portrait))
            return false;
        mask = MatchingMask(data, portrait);
        return true;
    }

    /// <summary>
    /// The mask cell at the same place as the frame: the same frame of the mask sheet for an
    /// animated sprite, the Mask for the fixed Texture. Empty when there is none.
    /// </summary>
    public static AtlasData MatchingMask(TextureData data, AtlasData frame)
    {
        if (data == null)
            return default;
        if (data.AnimatedTextures != null && data.AnimatedMasks != null)
        {
            if (Find(data.AnimatedTextures.FaceRight, data.AnimatedMasks.FaceRight, frame, out var mask) ||
                Find(data.AnimatedTextures.FaceDown, data.AnimatedMasks.FaceDown, frame, out mask) ||
                Find(data.AnimatedTextures.FaceUp, data.AnimatedMasks.FaceUp, frame, out mask))
                return mask;
        }
        return data.HasTexture && data.Texture == frame ? data.Mask : default;
    }

    public static int MaskChannels(ushort classType, ushort skin) => Data(classType, skin)?.MaskChannels ?? 0;

    /// <summary>
    /// The colour as (r, g, b, 1) for a colour dye, zero for none or a legacy dye.
    /// </summary>
    public static Vector4 Dye(int value)
    {
        if ((value & unchecked((int)0xFF000000)) != 0x01000000)
            return Vector4.Zero;
        return new Vector4(((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f, 1f);
    }

    /// <summary>
    /// Six hex digits of the colour, e.g. "FF8800" for 0x01FF8800; empty for 0, the original colour.
    /// </summary>
    public static string Hex(int value) => value == 0 ? "" : (value & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Exactly six hex digits, optionally after "#", give the colour dye 0x01RRGGBB.
    /// </summary>
    public static bool TryParseHex(string text, out int value)
    {
        value = 0;
        var digits = text?.Trim() ?? "";
        if (digits.StartsWith('#'))
            digits = digits[1..];
        if (digits.Length != 6 || !int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return false;
        value = 0x01000000 | rgb;
        return true;
    }

    private static TextureData Data(ushort classType, ushort skin) =>
        ObjectLibrary.TypeToTextureData.TryGetValue(TextureHelper.CharacterTextureType(classType, skin), out var data) ||
        ObjectLibrary.TypeToTextureData.TryGetValue(classType, out data)
            ? data
            : null;

    private static bool Find(AtlasData[] frames, AtlasData[] masks, AtlasData frame, out AtlasData mask)
    {
        mask = default;
        var index = Array.IndexOf(frames, frame);
        if (index < 0 || index >= masks.Length)
            return false;
        mask = masks[index];
        return true;
    }
}
