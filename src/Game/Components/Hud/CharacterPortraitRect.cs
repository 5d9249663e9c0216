/*
 * Draws a character portrait as one textured quad, passing the frame's atlas rectangle, a mask
 * rectangle and two dye values to the renderer through the Extra1 to Extra4 slots. SetAppearance
 * looks up the portrait and mask for a class and skin pair, then forwards them to the full
 * SetFrame. The short SetFrame overload passes a default mask and zero dyes. The full SetFrame
 * does nothing when every input matches the last call; otherwise it stores the inputs, refreshes
 * the extras and rebuilds the quad, mirrored left to right when flipped.
 */
using Alloy.Common.Structs;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Rendering;
using RenlaLio.Game;
using RenlaLio.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud;

public sealed class CharacterPortraitRect : Sprite
{
    private readonly int _width;
    private readonly int _height;
    private AtlasData _frame;
    private AtlasData _mask;
    private int _texture1;
    private int _texture2;
    private bool _flipped;
    /// <summary>
    /// Stays false until the first full SetFrame, so that first call is never skipped, even when
    /// its arguments equal the fields' default values.
    /// </summary>
    private bool _hasFrame;

    public CharacterPortraitRect(int width, int height)
    {
        _width    = width;
        _height   = height;
        TextureId = TextureType.CharacterPortrait;
        MouseEnabled = false;

        VertexData = new VertexUi[4];
        // Two triangles, 0-1-2 and 0-2-3, cover the quad whose corners FillData writes as
        // bottom-left, top-left, top-right, bottom-right.
        Indices = new ushort[] { 0, 1, 2, 0, 2, 3 };

        FillData(flipped: false);
    }

    public void SetFrame(AtlasData texture, bool flipped)
    {
        SetFrame(texture, default, flipped, 0, 0);
    }

    public void SetAppearance(ushort classType, ushort skinType, int texture1, int texture2)
    {
        CharacterAppearance.TryGetPortrait(classType, skinType, out var portrait, out var mask);
        SetFrame(portrait, mask, false, texture1, texture2);
    }

    public void SetFrame(AtlasData texture, AtlasData mask, bool flipped, int texture1, int texture2)
    {
        // A repeated call with identical inputs skips recomputing the extras and rebuilding the
        // graphics buffer.
        if (_hasFrame && _frame == texture && _mask == mask && _flipped == flipped && _texture1 == texture1 && _texture2 == texture2)
            return;
        _frame = texture;
        _mask = mask;
        _flipped = flipped;
        _texture1 = texture1;
        _texture2 = texture2;
        _hasFrame = true;
        Extra1 = ToRect(texture);
        Extra2 = ToRect(mask);
        Extra3 = CharacterAppearance.Dye(texture1);
        Extra4 = CharacterAppearance.Dye(texture2);
        FillData(flipped);
    }

    private void FillData(bool flipped)
    {
        // Flipping only swaps the U texture coordinates, 0 and 1, so the image mirrors
        // horizontally. Positions and V stay the same.
        if (flipped)
        {
            VertexData[0] = new VertexUi(new Vector2(0,       _height), new Vector2(1, 1));
            VertexData[1] = new VertexUi(new Vector2(0,       0),       new Vector2(1, 0));
            VertexData[2] = new VertexUi(new Vector2(_width,  0),       new Vector2(0, 0));
            VertexData[3] = new VertexUi(new Vector2(_width,  _height), new Vector2(0, 1));
        }
        else
        {
            VertexData[0] = new VertexUi(new Vector2(0,       _height), new Vector2(0, 1));
            VertexData[1] = new VertexUi(new Vector2(0,       0),       new Vector2(0, 0));
            VertexData[2] = new VertexUi(new Vector2(_width,  0),       new Vector2(1, 0));
            VertexData[3] = new VertexUi(new Vector2(_width,  _height), new Vector2(1, 1));
        }

        SetGraphicsBuffer();
    }

    /// <summary>
    /// An atlas entry with zero width or height, such as a default AtlasData, becomes Vector4.Zero
    /// instead of being converted.
    /// </summary>
    private static Vector4 ToRect(AtlasData texture)
        => texture.W == 0 || texture.H == 0 ? Vector4.Zero : texture.ToVector4(false);
}
