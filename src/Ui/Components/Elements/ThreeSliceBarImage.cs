/*
 * Draws a horizontal bar from three ObjectRect segments that share one atlas image, each showing a
 * sub-rectangle of it. Resize lays out the caps and center for a full width. ResizeClippedRange
 * lays them out for a full width but shows only a window of it, cropping both the on-screen size
 * and the texture coordinates of each segment. Resize restores the uncropped textures, so the two
 * can be called in any order. SetTint applies the same color and transform to all three segments.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Core.Attributes;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Utils;
using System;

namespace RenlaLio.Ui.Components.Elements;

/// <summary>
/// Bar cut from a 24x8 atlas source in three 8px segments:
/// the left cap, the stretched center and the right cap.
/// </summary>
public sealed class ThreeSliceBarImage : Sprite
{
    const int SourceWidth = 24;
    const int SourceHeight = 8;
    const int SegmentWidth = 8;
    const int SegmentOverlap = 1;

    readonly ObjectRect _left;
    readonly ObjectRect _center;
    readonly ObjectRect _right;
    readonly TextureInfo _texture;

    public ThreeSliceBarImage(string lookup, int width, int height)
    {
        _texture = TextureHelper.FromUiAtlas(lookup);
        // Segments start at the full size; the Resize call below sets their real positions and
        // sizes.
        _left = CreateSegment(_texture, 0, SegmentWidth, width, height);
        _center = CreateSegment(_texture, SegmentWidth, SegmentWidth, width, height);
        _right = CreateSegment(_texture, SegmentWidth * 2, SegmentWidth, width, height);
        AddChild(_left);
        AddChild(_center);
        AddChild(_right);
        Resize(width, height);
    }

    public void Resize(int width, int height)
    {
        width = Math.Max(0, width);
        height = Math.Max(1, height);
        Visible = width > 0;
        if (!Visible) return;
        // Caps scale with the bar height relative to the 8 px source height, limited to half the
        // width. Height 16 gives 16 px caps: width 100 yields 16 + 68 + 16, and width 20 yields 10
        // + 0 + 10, which hides the center.
        var cap = Math.Min(ScaleSegmentWidth(SegmentWidth, height), Math.Max(1, width / 2));
        var rightCap = Math.Min(cap, Math.Max(0, width - cap));
        var center = Math.Max(0, width - cap - rightCap);
        _left.X = 0;
        _left.Y = 0;
        _left.Visible = true;
        // Textures are reset because an earlier clipped layout may have left cropped ones.
        _left.ChangeTexture(SubTexture(_texture, 0, 0, SegmentWidth, SourceHeight));
        _center.ChangeTexture(SubTexture(_texture, SegmentWidth, 0, SegmentWidth, SourceHeight));
        _right.ChangeTexture(SubTexture(_texture, SegmentWidth * 2, 0, SegmentWidth, SourceHeight));
        // Each segment reaches SegmentOverlap pixels into its neighbours, so the center starts 1
        // px early and is 2 px wider, hiding seams.
        _left.Resize(cap + SegmentOverlap, height);
        _center.X = Math.Max(0, cap - SegmentOverlap);
        _center.Y = 0;
        _center.Resize(center + (SegmentOverlap * 2), height);
        _center.Visible = center > 0;
        _right.X = Math.Max(0, cap + center - SegmentOverlap);
        _right.Y = 0;
        _right.Resize(rightCap + SegmentOverlap, height);
        _right.Visible = rightCap > 0;
    }

    public void ResizeClipped(int visibleWidth, int fullWidth, int height)
        => ResizeClippedRange(0, visibleWidth, fullWidth, height);

    /// <summary>Shows only the range from startX of the bar laid out at its full width.</summary>
    public void ResizeClippedRange(int startX, int visibleWidth, int fullWidth, int height)
    {
        // Window bounds are clamped to the full bar, and an empty window hides the bar.
        visibleWidth = Math.Clamp(visibleWidth, 0, Math.Max(0, fullWidth));
        fullWidth = Math.Max(0, fullWidth);
        startX = Math.Clamp(startX, 0, fullWidth);
        var endX = Math.Clamp(startX + visibleWidth, 0, fullWidth);
        height = Math.Max(1, height);
        Visible = endX > startX;
        if (!Visible) return;

        // Uses the same cap and center widths as Resize, computed for the full width, so clipping
        // never changes the bar's shape.
        var cap = Math.Min(ScaleSegmentWidth(SegmentWidth, height), Math.Max(1, fullWidth / 2));
        var rightCap = Math.Min(cap, Math.Max(0, fullWidth - cap));
        var center = Math.Max(0, fullWidth - cap - rightCap);
        ApplyClippedSegment(_left, 0, SegmentWidth, 0, cap, startX, endX, height);
        ApplyClippedSegment(_center, SegmentWidth, SegmentWidth, cap, center, startX, endX, height);
        ApplyClippedSegment(_right, SegmentWidth * 2, SegmentWidth, cap + center, rightCap, startX, endX, height);
    }

    public void SetTint(uint color, float alpha = 1, float brightness = 1, uint additiveColor = 0)
    {
        _left.SetColor(color, alpha);
        _center.SetColor(color, alpha);
        _right.SetColor(color, alpha);
        // RGB is multiplied by brightness and offset by the bytes of additiveColor read as
        // 0xRRGGBB; 0x204060 adds 32, 64 and 96.
        var transform = new ColorTransform(brightness, brightness, brightness, 1, (byte)(additiveColor >> 16),
            (byte)(additiveColor >> 8), (byte)additiveColor, 0);
        _left.ColorTransformation = transform;
        _center.ColorTransformation = transform;
        _right.ColorTransformation = transform;
    }

    static int ScaleSegmentWidth(int value, int height) => Math.Max(1, (int)MathF.Round(value * (height / (float)SourceHeight)));

    void ApplyClippedSegment(ObjectRect segment, float sourceX, float sourceWidth, int fullX, int fullSegmentWidth,
        int clipStart, int clipEnd, int height)
    {
        // The window is converted to this segment's local coordinates and clamped to its width.
        var localStart = Math.Clamp(clipStart - fullX, 0, Math.Max(0, fullSegmentWidth));
        var localEnd = Math.Clamp(clipEnd - fullX, 0, Math.Max(0, fullSegmentWidth));
        var sourceStart = localStart;
        var sourceEnd = localEnd;
        if (localEnd > localStart)
        {
            var startFullX = fullX + localStart;
            // When the visible part starts after the window start, another segment lies before it,
            // so one more source pixel is taken as overlap; the end is handled the same way.
            if (startFullX > clipStart) sourceStart = Math.Max(0, sourceStart - 1);
            var endFullX = fullX + localEnd;
            if (endFullX < clipEnd) sourceEnd = Math.Min(fullSegmentWidth, sourceEnd + 1);
        }
        var visibleSegmentWidth = sourceEnd - sourceStart;
        // When the segment's own edge lies inside the window, one extra rendered pixel is added on
        // that side, but X is never placed left of the window start.
        var renderExtraStart = sourceStart == 0 && fullX > clipStart ? 1 : 0;
        var renderExtraEnd = sourceEnd == fullSegmentWidth && fullX + fullSegmentWidth < clipEnd ? 1 : 0;
        segment.X = Math.Max(clipStart, fullX + sourceStart - renderExtraStart);
        segment.Y = 0;
        segment.Visible = visibleSegmentWidth > 0 && fullSegmentWidth > 0;
        if (!segment.Visible) return;

        // Local pixels map proportionally onto the 8 px source: a 68 px center with sourceStart 34
        // starts at source x 8 + 8 * 34 / 68 = 12.
        var clippedSourceX = sourceX + (sourceWidth * sourceStart / fullSegmentWidth);
        var clippedSourceWidth = sourceWidth * visibleSegmentWidth / fullSegmentWidth;
        segment.ChangeTexture(SubTexture(_texture, clippedSourceX, 0, clippedSourceWidth, SourceHeight));
        segment.Resize(visibleSegmentWidth + renderExtraStart + renderExtraEnd, height);
    }

    static ObjectRect CreateSegment(TextureInfo texture, float sourceX, float sourceWidth, int width, int height) =>
        new(new()
        {
            Texture = SubTexture(texture, sourceX, 0, sourceWidth, SourceHeight),
            Width = width,
            Height = height,
            OutlineEnabled = false,
            GlowEnabled = false,
            Anchor = UiAnchor.TopLeft
        });

    static TextureInfo SubTexture(TextureInfo texture, float x, float y, float width, float height)
    {
        var atlas = texture.AtlasPosition;
        // Source pixels in the 24 x 8 image become fractions of the atlas region; x 8 with width 8
        // gives U + W / 3 and a width of W / 3.
        return new(new(atlas.U + (atlas.W * x / SourceWidth), atlas.V + (atlas.H * y / SourceHeight),
            atlas.W * width / SourceWidth, atlas.H * height / SourceHeight), texture.TextureType);
    }
}
