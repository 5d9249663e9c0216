/*
 * Builds sprite vertices for decorative aura rings around characters. Frames come from the
 * "ascendencyAuraRings" atlas sheet, which is validated and cached once for each atlas instance.
 * TryGetGlyph and AppendSprites both return nothing unless aura visuals are enabled and the cached
 * sheet is valid. CreateVertex rotates each stamp's offset by the camera angle, scales it by the
 * footprint, and nudges the depth by layer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Alloy.Common.Structs;
using Alloy.Common.ContentReaders;
using Alloy.Engine.Common;

using RenlaLio.Rendering;
using RenlaLio.Rendering.VertexData;

using OpenTK.Mathematics;

namespace RenlaLio.Utils;

using Common.Game;

/// <summary>Presentation resolution for server-owned ascendancy auras.</summary>
public static partial class AscendencyAuraVisuals
{
    public const float LayerDepthOffset = 0.0002f;
    private static Atlas _atlas;
    private static bool _validAtlas;
    private static readonly AtlasData[] Glyphs = new AtlasData[AscendencyAuraCatalog.GlyphCount];

    /// <summary>
    /// Turning off eye candy or setting detail to 0 or below gives Minimal. Reduced particles or
    /// detail 1 gives Reduced. For example, detail 2 with eye candy and no reduced particles gives
    /// Full.
    /// </summary>
    public static AscendencyAuraDetail Detail(int decorativeDetail, bool reducedParticles, bool eyeCandy) =>
        !eyeCandy || decorativeDetail <= 0 ? AscendencyAuraDetail.Minimal :
            reducedParticles || decorativeDetail == 1 ? AscendencyAuraDetail.Reduced :
            AscendencyAuraDetail.Full;

    public static Vector3 TintColor(uint rgb) => Vector3.One;

    public static bool TryGetGlyph(int glyph, out AtlasData frame)
    {
        frame = default;
        // The uint cast also rejects negative glyph indices.
        if (!AscendencyAuraCatalog.VisualsEnabled || (uint)glyph >= (uint)Glyphs.Length ||
            !EnsureGlyphs())
            return false;
        frame = Glyphs[glyph];
        return true;
    }

    private static bool EnsureGlyphs()
    {
        Atlas current = Main.Atlas;
        if (current == null)
            return false;
        // The outcome of validation is cached against the atlas reference and reused until
        // Main.Atlas changes.
        if (Object.ReferenceEquals(_atlas, current))
            return _validAtlas;
        // The atlas is remembered before validation runs, so a failed sheet is not scanned again
        // on each call. _validAtlas stays false, which blocks reads from the partly filled Glyphs
        // array.
        _atlas = current;
        _validAtlas = false;
        AtlasData[] sheet = current.GetAtlasData(AscendencyAuraCatalog.SpriteAtlas);
        if (sheet.Length != Glyphs.Length)
            return false;
        for (int i = 0; i < Glyphs.Length; i++)
        {
            AtlasData frame = sheet[i];
            frame.RemovePadding(1u);
            // After one pixel of padding is removed, each frame must measure exactly 32×32 raw and
            // have UVs inside the unit square. A single bad frame invalidates the whole sheet.
            if (!ValidFrame(frame) || frame.RawW() != AscendencyAuraCatalog.SpriteCanvasSize || frame.RawH() != AscendencyAuraCatalog.SpriteCanvasSize)
                return false;
            Glyphs[i] = frame;
        }
        return _validAtlas = true;
    }

    public static VertexObject CreateVertex(
        in AscendencyAuraSprite stamp, AtlasData frame, Vector3 basePosition,
        float cameraAngle, float depth, float opacity, float footprint)
    {
        // Non-finite inputs fall back to safe values: angle 0, depth 0.5, and opacity and
        // footprint 0, which hides the sprite. Finite opacity and footprint are clamped to 0..1.
        cameraAngle = float.IsFinite(cameraAngle) ? cameraAngle : 0f;
        opacity = float.IsFinite(opacity) ? Math.Clamp(opacity, 0f, 1f) : 0f;
        footprint = float.IsFinite(footprint) ? Math.Clamp(footprint, 0f, 1f) : 0f;
        depth = float.IsFinite(depth) ? depth : 0.5f;
        float sin = MathF.Sin(cameraAngle), cos = MathF.Cos(cameraAngle);
        // This is a 2D rotation of the stamp's X/Y followed by footprint scaling. For example, a
        // stamp at (1, 0) with angle π/2 and footprint 0.5 lands at (0, 0.5).
        Vector3 offset = new(
            (stamp.X * cos - stamp.Y * sin) * footprint,
            (stamp.X * sin + stamp.Y * cos) * footprint,
            stamp.Elevation * footprint);
        // Back-layer stamps sit LayerDepthOffset deeper and all others sit LayerDepthOffset
        // shallower. The final alpha is the stamp opacity clamped to 0..1, times the sanitized
        // opacity.
        Vector4 arguments = new(
            RenderConfig.TypeAuraSprite,
            depth + (stamp.Layer == AscendencyAuraLayer.Back ? LayerDepthOffset : -LayerDepthOffset),
            0f, Math.Clamp(stamp.Opacity, 0f, 1f) * opacity);
        var vertex = new VertexObject(basePosition + offset, frame.ToVector4(false),
            new Vector4(stamp.Width * footprint, stamp.Height * footprint, 0f, 0f),
            new Vector4(0f, 1f, 1f, stamp.FlipX ? 1f : -1f), arguments, Color.White);
        vertex.SetSpriteTint(Vector4.One);
        return vertex;
    }

    public static int AppendSprites(List<VertexObject> targets,
        ReadOnlySpan<AscendencyAuraSprite> stamps, AscendencyAuraLayer layer,
        Vector3 basePosition, float cameraAngle, float depth, float opacity, float footprint)
    {
        // Returns 0 without changing targets unless visuals are enabled and the cached sheet is
        // valid. Otherwise it passes the validated Glyphs table to the AppendSprites overload that
        // takes it.
        return AscendencyAuraCatalog.VisualsEnabled && EnsureGlyphs()
            ? AppendSprites(targets, stamps, Glyphs, layer, basePosition,
                cameraAngle, depth, opacity, footprint)
            : 0;
    }

    /// <summary>
    /// A frame must have finite coordinates, a non-negative origin and a positive size, and it must
    /// lie entirely within normalized texture space.
    /// </summary>
    private static bool ValidFrame(AtlasData frame) => float.IsFinite(frame.U) &&
        float.IsFinite(frame.V) && float.IsFinite(frame.W) && float.IsFinite(frame.H) &&
        frame.U >= 0 && frame.V >= 0 && frame.W > 0 && frame.H > 0 &&
        frame.U + frame.W <= 1 && frame.V + frame.H <= 1;
}
