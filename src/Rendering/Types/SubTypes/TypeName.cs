/*
 * Lays out a name from a bitmap font once, then adds one quad per glyph on every draw. SetTextures
 * turns each character into width, height and a center point, scales font units by 0.27, and then
 * shifts every glyph so the whole string is centered. SetName reruns the layout only when the text
 * changes. Draw adds the caller's vertical offset to each glyph.
 */
using System.Collections.Generic;
using Alloy.Common.Structs;
using Alloy.Engine.Common;
using Alloy.UiLib;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using RenlaLio.Assets;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;
using OpenTK.Mathematics;
using Player = RenlaLio.Game.Objects.Player;

namespace RenlaLio.Rendering.Types.SubTypes;

public class TypeName : SubRenderBase
{
    private float _height;
    public string Name;

    private GlyphData[] _glyphs;

    /// <summary>
    /// The height given for stacking is 1.75 times the ascender-based height.
    /// </summary>
    public override float Height => _height * 1.75f;

    public TypeName(RenderBase parent, Entity entity)
    {
        Parent = parent;
        Entity = entity;

        // A player uses its own name, and any other entity uses its display name. A null or empty
        // result becomes "Default".
        if (entity is Player player)
            Name = player.Name;
        else
            Name = entity.Properties.DisplayName;

        if (string.IsNullOrEmpty(Name))
            Name = "Default";

        SetTextures();
        Extra = new ExtraData(tex: RenderConfig.TypeText, alpha: 0f);
    }

    public void SetTextures()
    {
        BitmapFont font = UiRender.GetFont(FontType.DROID_SANS_11, FontFamilyType.NONE);
        // A character missing from the font leaves a default entry, with zero UV and scale, in
        // this array. It does not move the cursor, but Draw still emits a quad for it.
        _glyphs = new GlyphData[Name.Length];
        _height = font.Ascender * .27f;
        var cursor = new Vector2(0f, _height);

        int length = Name.Length;
        for (int i = 0; i < length; i++)
        {
            var character = Name[i];
            if (!font.Glyphs.TryGetValue(character, out FontGlyph glyph))
                continue;

            Alloy.Common.Structs.GlyphData texGlyph = glyph.UV;
            Alloy.Common.Structs.GlyphData posGlyph = glyph.Position;

            // For example, a glyph with X0 of 1 and X1 of 11 gets a width of 2.7 and a center of
            // cursor.X + 0.27 + 1.35.
            float width = (posGlyph.X1 - posGlyph.X0) * .27f;
            float height = (posGlyph.Y0 - posGlyph.Y1) * .27f;

            float x = cursor.X + posGlyph.X0 * .27f + width / 2f;
            float y = cursor.Y - posGlyph.Y0 * .27f + height / 2f;

            _glyphs[i] = new GlyphData(texGlyph.ToVector4(), width, height, x, y);

            if (i < length - 1)
            {
                // If the pair has no kerning entry, TryGetValue returns zero and the cursor does
                // not move.
                font.Kernings.TryGetValue((character, Name[i + 1]), out float kerning);
                cursor.X += kerning * .27f;
            }

            cursor.X += glyph.Advance * .27f;
            // Characters get an extra 0.006 gap between them but none after the last, so cursor.X
            // ends at the exact width of the string.
            if (i < length - 1)
                cursor.X += .006f;
        }
        
        // Half the final width is taken off every center. A width of 4 moves each glyph left by 2,
        // so the string is centered on the position.
        for (int i = 0; i < _glyphs.Length; i++)
            _glyphs[i].Center(cursor.X / 2f);

        Rotation = new Vector4(0f, 1f, 1f, -1f);
        Color = Color.White;
    }

    public void SetName(string name)
    {
        // Blank or unchanged names return early, so the layout is not rebuilt.
        if (string.IsNullOrWhiteSpace(name) || Name == name)
            return;

        Name = name;
        SetTextures();
    }

    public void SetColor(Color color)
    {
        Color = color;
    }

    public override void Draw(float yOffset, List<VertexObject> targets)
    {
        Draw(Parent.Position, yOffset, targets);
    }

    /// <summary>
    /// Draws at any given position. The override above passes the parent's position.
    /// </summary>
    public void Draw(Vector3 position, float yOffset, List<VertexObject> targets)
    {
        for (int i = 0; i < _glyphs.Length; i++)
        {
            GlyphData glyph = _glyphs[i];

            Vector4 scale = glyph.Scale;
            // The scale is a copy, so adding the offset leaves the stored layout unchanged.
            scale.W += yOffset;

            targets.Add(new VertexObject(position, glyph.UV, scale, Rotation,
                Extra.Data, Color));
        }
    }

    private struct GlyphData
    {
        public Vector4 UV;
        /// <summary>
        /// Scale holds width, height, center x and center y, as laid out by SetTextures.
        /// </summary>
        public Vector4 Scale;

        public GlyphData(Vector4 uv, float w, float h, float x, float y)
        {
            UV = uv;
            Scale = new Vector4(w, h, x, y);
        }

        public void Center(float x)
        {
            Scale.Z -= x;
        }
    }
}
