/*
 * Packs a specialization path and its stage into one integer aura code, and turns codes, optional
 * custom colours and elapsed time into ring sprite draws. Encode and TryDecode mirror each other
 * over the index into AscendencyCatalog.Paths, so the order of that list fixes every code.
 * SampleSprites decodes the code, picks an animation frame from the time and detail level, and
 * maps path, stage, frame and layer to atlas indexes through SpriteIndex. While VisualsEnabled is
 * false, SampleSprites and SpriteBudget return 0.
 */
using System;

namespace Common.Game;

/// <summary>Aura ring for a chosen specialization path, packed as (path index + 1) &lt;&lt; 3 | stage.</summary>
public static class AscendencyAuraCatalog
{
    public const int CustomColorFlag = 0x01000000, PathCount = 48, RankCount = 5,
        FramesPerRank = 8, HalvesPerFrame = 2, GlyphCount = 3840, MaxSprites = 2;
    public const string SpriteAtlas = "ascendencyAuraRings";
    public const int SpriteCanvasSize = 32;
    public const double KeyframeMs = 125d, CyclePeriodMs = 1000d;

    /// <summary>Returns the packed code, or 0 with no ring. Stage must be 1..5.</summary>
    public static int Encode(AscendencyPath path, int stage)
    {
        // Stage must be 1..5, which fits in the low three bits, and the path is matched by exact
        // Id. Example: the path at index 2 with stage 3 gives (3 << 3) | 3 = 27.
        if (path == null || stage < 1 || stage > RankCount) return 0;
        for (int i = 0; i < AscendencyCatalog.Paths.Length; i++)
            if (string.Equals(AscendencyCatalog.Paths[i].Id, path.Id, StringComparison.Ordinal))
                return (((i + 1) << 3) | stage);
        return 0;
    }

    public static bool TryDecode(int code, out AscendencyPath path, out int stage)
    {
        // Reverses Encode: 27 gives index (27 >> 3) - 1 = 2 and stage 27 & 7 = 3. Zero or negative
        // codes, unknown indexes and stages 0, 6 or 7 fail with a null path and stage 0.
        int index = (code >> 3) - 1;
        stage = code & 0x07;
        if (code <= 0 || index < 0 || index >= AscendencyCatalog.Paths.Length || stage < 1 || stage > RankCount)
        {
            path = null; stage = 0; return false;
        }
        path = AscendencyCatalog.Paths[index];
        return true;
    }

    /// <summary>Zero means the path colour; otherwise 0x00RRGGBB with the reserved high byte.</summary>
    public static bool IsValidColor(int color) => color == 0 || (color & unchecked((int)0xFF000000)) == CustomColorFlag;
    /// <summary>
    /// A custom colour is used only when its high byte equals CustomColorFlag, so 0x01FF8000 yields
    /// 0xFF8000. Zero, or any other high byte, falls back to the path's Color.
    /// </summary>
    public static uint PrimaryColor(AscendencyPath path, int color) =>
        color == 0 || !IsValidColor(color) ? path.Color : (uint)(color & 0x00FFFFFF);

    /// <summary>Ring width: 1.5 at Stage 1, +0.15 per stage.</summary>
    public static float RingWidthForStage(int stage) => stage < 1 || stage > RankCount ? 0f : 1.5f + (stage - 1) * 0.15f;

    public static int SpriteBudget(int stage, AscendencyAuraDetail detail) =>
        VisualsEnabled && stage is >= 1 and <= RankCount ? MaxSprites : 0;

    public static double FrameDurationMs(AscendencyAuraDetail detail) =>
        detail switch { AscendencyAuraDetail.Reduced => 250d, AscendencyAuraDetail.Full => KeyframeMs, _ => 500d };
    /// <summary>
    /// Wraps time into one cycle of FramesPerRank frames and returns 0..7. With Full detail, 1300
    /// ms gives 1300 % 1000 = 300, and 300 / 125 gives frame 2. Non-finite, zero or negative times
    /// give frame 0.
    /// </summary>
    public static int AnimationFrame(double timeMs, AscendencyAuraDetail detail = AscendencyAuraDetail.Full)
    {
        if (!double.IsFinite(timeMs) || timeMs <= 0d) return 0;
        double duration = FrameDurationMs(detail);
        double cycle = duration * FramesPerRank;
        return (int)((timeMs % cycle) / duration);
    }

    public static bool VisualsEnabled => false;
    /// <summary>
    /// Lays sprites out by path, then stage, then frame, then back and front, two per frame. Path
    /// 2, stage 3, frame 4, Front gives ((2*5+2)*8+4)*2+1 = 201, and the last sprite is 3839, one
    /// below GlyphCount. Any out-of-range input gives -1.
    /// </summary>
    public static int SpriteIndex(int pathIndex, int stage, int frame, AscendencyAuraLayer half)
    {
        if (pathIndex < 0 || pathIndex >= PathCount || stage is < 1 or > RankCount || frame is < 0 or >= FramesPerRank)
            return -1;
        if (half != AscendencyAuraLayer.Back && half != AscendencyAuraLayer.Front) return -1;
        return ((((pathIndex * RankCount) + (stage - 1)) * FramesPerRank + frame) * HalvesPerFrame) +
            (half == AscendencyAuraLayer.Back ? 0 : 1);
    }

    public static (float Red, float Green, float Blue) TintMultipliers(uint rgb)
    {
        return (1.0f, 1.0f, 1.0f);
    }

    public static int SampleSprites(int code, int color, double timeMs, Span<AscendencyAuraSprite> output,
        AscendencyAuraDetail detail = AscendencyAuraDetail.Full)
    {
        if (!VisualsEnabled) return 0;
        // Needs room for both sprites. The path index is derived again from the code, which
        // TryDecode has already checked.
        if (output.Length < MaxSprites || !TryDecode(code, out _, out int stage)) return 0;
        int pathIndex = (code >> 3) - 1;
        int frame = AnimationFrame(timeMs, detail);
        int back = SpriteIndex(pathIndex, stage, frame, AscendencyAuraLayer.Back);
        int front = SpriteIndex(pathIndex, stage, frame, AscendencyAuraLayer.Front);
        if (back < 0 || front < 0) return 0;
        float width = RingWidthForStage(stage);
        // The back layer goes to slot 0 and the front layer to slot 1, both sized by the stage's
        // ring width, for example 1.5 + 4 * 0.15 = 2.1 at stage 5.
        output[0] = new AscendencyAuraSprite(back, AscendencyAuraLayer.Back, 0f, 0f, 0f, width, width, 1f, 0xFFFFFFu, false);
        output[1] = new AscendencyAuraSprite(front, AscendencyAuraLayer.Front, 0f, 0f, 0f, width, width, 1f, 0xFFFFFFu, false);
        return MaxSprites;
    }
}
