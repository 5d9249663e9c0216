// Stand-in for the engine's UI library (Alloy.UiLib.Data), written for this project from the callers in src/.
// Fonts are a fixed-width metric: every printable character advances 0.55 em, lines are 1.2 em.
using Alloy.Common.Structs;
using Alloy.UiLib.Enums;

namespace Alloy.UiLib.Data;

/// <summary>
/// Holds the atlas, texture and glyph records the UI code reads; BitmapFamily hands out one shared
/// fixed-width BitmapFont whatever FontType is asked for.
/// </summary>
public class AtlasPosition
{
    public float U, V, W, H;

    public AtlasPosition() { }

    public AtlasPosition(float u, float v, float w, float h)
    {
        U = u; V = v; W = w; H = h;
    }
}

public class TextureInfo
{
    public AtlasPosition AtlasPosition { get; }
    public TextureType TextureType { get; }

    public TextureInfo(AtlasPosition atlasPosition, TextureType textureType)
    {
        AtlasPosition = atlasPosition ?? new AtlasPosition();
        TextureType = textureType;
    }
}

public class FontGlyph
{
    public float Advance { get; init; }
    public GlyphData Position { get; init; }
    public GlyphData UV { get; init; }
}

public class BitmapFont
{
    public const float AdvanceEm = 0.55f;
    public const float LineEm = 1.2f;

    public Dictionary<char, FontGlyph> Glyphs { get; } = new();
    public Dictionary<(char, char), float> Kernings { get; } = new();
    public float Ascender { get; } = 0.8f;
    public float LineHeight { get; } = LineEm;

    public BitmapFont()
    {
        for (char c = ' '; c <= '~'; c++)
            Glyphs[c] = new FontGlyph { Advance = AdvanceEm, Position = new GlyphData(0f, Ascender, AdvanceEm, Ascender - 1f), UV = new GlyphData(0f, 0f, 0f, 0f) };
    }
}

public class BitmapFamily
{
    public string Name { get; }
    private readonly BitmapFont _font = new();

    public BitmapFamily(string name = "")
    {
        Name = name;
    }

    public BitmapFont Get(FontType type) => _font;
}
