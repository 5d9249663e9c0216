/*
 * Immutable value describing how one aura sprite is placed, sized, tinted and mirrored.
 */
namespace Common.Game;

public readonly record struct AscendencyAuraSprite(
    int Glyph,
    AscendencyAuraLayer Layer,
    float X,
    float Y,
    float Elevation,
    float Width,
    float Height,
    float Opacity,
    uint Color,
    bool FlipX);
