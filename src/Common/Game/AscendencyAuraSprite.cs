namespace Common.Game;

/// <summary>
/// Pure data describing one aura sprite; FlipX mirrors it horizontally.
/// </summary>
public readonly record struct AscendencyAuraSprite(
    int Glyph,
    AscendencyAuraLayer Layer,
    float X,
    float Y,
    float Height,
    float Width,
    float HeightSize,
    float Opacity,
    uint Color,
    bool FlipX);
