/*
 * Draws a resizable frame from one square UI-atlas image by cutting it into corners, edges and a
 * center, each placed as its own ObjectRect child. The constructor records the cut lines in source
 * pixels and derives one scale factor from the target size. It then builds the pieces either as an
 * evenly spaced fixed grid or as a nine-slice whose edges and center are repeated or split. Every
 * piece goes through AddPiece, which also records it in Pieces so tints reach all of them. Resize
 * discards the children and rebuilds, then reapplies whichever tint was set last.
 */
using Alloy.Engine;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Core.Attributes;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using System;
using System.Collections.Generic;

namespace RenlaLio.Ui.Components.Elements;

public sealed partial class NineSliceImage : Sprite
{
    readonly string _lookup;
    readonly int _sourceSize;
    /// <summary>
    /// Cut lines in source pixels: the left, center and right widths run across the source square,
    /// and the top, center and bottom heights run down it.
    /// </summary>
    readonly int _left;
    readonly int _top;
    readonly int _centerWidth;
    readonly int _centerHeight;
    readonly int _right;
    readonly int _bottom;
    readonly TextureType _textureType;
    readonly AtlasPosition _atlas;
    readonly float _scale;
    readonly List<ObjectRect> _pieces = new();

    readonly int _maxHorizontalTiles;
    readonly int _maxVerticalTiles;
    /// <summary>
    /// Fixed grid mode only takes effect when both tile limits are also positive.
    /// </summary>
    readonly bool _fixedSegmentGrid;
    readonly int _segmentOverlap;
    /// <summary>
    /// At most one of these two tints is set at a time; Resize reapplies it to the rebuilt pieces.
    /// </summary>
    ColorTransform? _transformTint;
    (uint Color, float Alpha)? _colorTint;

    public IReadOnlyList<ObjectRect> Pieces => _pieces;

    /// <summary>
    /// Uniform-corner form: each side uses corner and the center takes what remains, so a 64 px
    /// source with 20 px corners gets a 24 px center.
    /// </summary>
    public NineSliceImage(string lookup, int width, int height, int sourceSize = 64, int corner = 20,
        bool scaleSlices = true, int maxHorizontalTiles = 0, int maxVerticalTiles = 0, bool fixedSegmentGrid = false,
        int segmentOverlap = 0, float sliceScale = 1f)
        : this(lookup, width, height, sourceSize, corner, corner, sourceSize - corner * 2,
            sourceSize - corner * 2, corner, corner, scaleSlices, maxHorizontalTiles, maxVerticalTiles, fixedSegmentGrid, segmentOverlap, sliceScale) { }

    public NineSliceImage(string lookup, int width, int height, int sourceSize, int left, int top,
        int centerWidth, int centerHeight, int right, int bottom, bool scaleSlices = true,
        int maxHorizontalTiles = 0, int maxVerticalTiles = 0, bool fixedSegmentGrid = false,
        int segmentOverlap = 0, float sliceScale = 1f)
    {
        _lookup = lookup;
        _sourceSize = sourceSize;
        _left = left;
        _top = top;
        _centerWidth = centerWidth;
        _centerHeight = centerHeight;
        _right = right;
        _bottom = bottom;
        _textureType = TextureType.UiAtlas;
        _maxHorizontalTiles = maxHorizontalTiles;
        _maxVerticalTiles = maxVerticalTiles;
        _fixedSegmentGrid = fixedSegmentGrid;
        _segmentOverlap = Math.Max(0, segmentOverlap);
        _atlas = RenlaLio.Utils.TextureHelper.FromUiAtlas(_lookup).AtlasPosition;

        // The scale fits the source square to the target's shorter side: a 128 x 64 target over a
        // 64 px source gives min(2, 1) = 1, and a 32 x 32 target gives 0.5. The product, and
        // sliceScale on its own, are floored at 0.1, which keeps the divisions in SourceForDest
        // bounded.
        var fit = scaleSlices ? Math.Min(width / (float)_sourceSize, height / (float)_sourceSize) : 1;
        _scale = Math.Max(0.1f, fit * Math.Max(0.1f, sliceScale));
        if (_fixedSegmentGrid && _maxHorizontalTiles > 0 && _maxVerticalTiles > 0)
            BuildFixedSegmentGrid(width, height);
        else
            Build(width, height);
    }

    /// <summary>
    /// Splits the target into an evenly spaced grid: the outer row and column use the corner and edge
    /// slices, every inner cell uses the center slice.
    /// </summary>
    void BuildFixedSegmentGrid(int width, int height)
    {
        var columns = _maxHorizontalTiles + 2;
        var rows = _maxVerticalTiles + 2;
        for (var row = 0; row < rows; row++)
        {
            // Cell bounds come from integer division of the full size, so cells differ by at most
            // a pixel and end exactly at the edge; width 100 in 3 columns gives 0, 33, 66, 100.
            var dstY = row * height / rows;
            var dstEndY = (row + 1) * height / rows;
            // The first and last rows take the top and bottom source strips; every inner row
            // repeats the center strip stretched to its cell.
            var srcY = row == 0 ? 0 : row == rows - 1 ? _top + _centerHeight : _top;
            var srcH = row == 0 ? _top : row == rows - 1 ? _bottom : _centerHeight;
            for (var col = 0; col < columns; col++)
            {
                var dstX = col * width / columns;
                var dstEndX = (col + 1) * width / columns;
                var srcX = col == 0 ? 0 : col == columns - 1 ? _left + _centerWidth : _left;
                var srcW = col == 0 ? _left : col == columns - 1 ? _right : _centerWidth;
                // Every cell except those in the last column or row is widened by the overlap, to
                // hide seams between neighbours.
                AddPiece(srcX, srcY, srcW, srcH, dstX, dstY, dstEndX - dstX, dstEndY - dstY, col < columns - 1, row < rows - 1);
            }
        }
    }

    void Build(int width, int height)
    {
        // Scaled sides are capped so together they never exceed the target: left takes at most
        // half and right at most what remains. With scale 1, 20 px sides and width 30, both become
        // 15 and the center width is 0, so AddPiece drops the center pieces.
        var left = Math.Min(Scaled(_left), width / 2);
        var right = Math.Min(Scaled(_right), width - left);
        var top = Math.Min(Scaled(_top), height / 2);
        var bottom = Math.Min(Scaled(_bottom), height - top);
        var centerWidth = Math.Max(0, width - left - right);
        var centerHeight = Math.Max(0, height - top - bottom);

        // Three rows of three, top to bottom. Source arguments stay in source pixels, destinations
        // use the scaled sizes above, and pieces not on the right or bottom edge ask for overlap.
        AddPiece(0, 0, _left, _top, 0, 0, left, top, true, true);
        AddTiledHorizontal(_left, 0, _centerWidth, _top, left, 0, centerWidth, top, true);
        AddPiece(_left + _centerWidth, 0, _right, _top, left + centerWidth, 0, right, top, false, true);

        AddTiledVertical(0, _top, _left, _centerHeight, 0, top, left, centerHeight, true, true);
        AddTiled(_left, _top, _centerWidth, _centerHeight, left, top, centerWidth, centerHeight, true, true);
        AddTiledVertical(_left + _centerWidth, _top, _right, _centerHeight, left + centerWidth, top, right, centerHeight, false, true);

        AddPiece(0, _top + _centerHeight, _left, _bottom, 0, top + centerHeight, left, bottom, true, false);
        AddTiledHorizontal(_left, _top + _centerHeight, _centerWidth, _bottom, left, top + centerHeight, centerWidth, bottom, false);
        AddPiece(_left + _centerWidth, _top + _centerHeight, _right, _bottom, left + centerWidth, top + centerHeight, right, bottom, false, false);
    }

    /// <summary>
    /// Never returns less than 1, which keeps the tiling loops from stepping by zero.
    /// </summary>
    int Scaled(int value) => Math.Max(1, (int)Math.Round(value * _scale));

    void AddTiledHorizontal(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH,
        bool overlapBottom = false)
    {
        if (_maxHorizontalTiles > 0)
        {
            AddSplitHorizontal(srcX, srcY, srcW, srcH, dstX, dstY, dstW, dstH, _maxHorizontalTiles);
            return;
        }
        // Without a tile limit the strip repeats the source at its scaled size, and the final
        // partial tile reads a cropped source so it is not squashed. With scale 0.5 and a 24 px
        // source the step is 12, so a 30 px strip gets 12, 12 and 6 px tiles, the last reading
        // ceil(6 / 0.5) = 12 source pixels.
        var step = Scaled(srcW);
        for (var x = 0; x < dstW; x += step)
        {
            var width = Math.Min(step, dstW - x);
            AddPiece(srcX, srcY, Math.Min(srcW, SourceForDest(width)), srcH, dstX + x, dstY, width, dstH, overlapRight: x + width < dstW, overlapBottom: overlapBottom);
        }
    }

    void AddTiledVertical(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH,
        bool overlapRight = false, bool overlapBottom = false)
    {
        if (_maxVerticalTiles > 0)
        {
            AddSplitVertical(srcX, srcY, srcW, srcH, dstX, dstY, dstW, dstH, _maxVerticalTiles);
            return;
        }
        var step = Scaled(srcH);
        // Same repetition as the horizontal case, run down the strip; every tile but the last asks
        // for bottom overlap.
        for (var y = 0; y < dstH; y += step)
        {
            var height = Math.Min(step, dstH - y);
            AddPiece(srcX, srcY, srcW, Math.Min(srcH, SourceForDest(height)), dstX, dstY + y, dstW, height, overlapRight, y + height < dstH || overlapBottom);
        }
    }

    void AddTiled(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH,
        bool overlapRight = false, bool overlapBottom = false)
    {
        // Setting either tile limit switches the center to a stretched grid, with the unset
        // direction treated as one cell.
        if (_maxHorizontalTiles > 0 || _maxVerticalTiles > 0)
        {
            AddSplitGrid(srcX, srcY, srcW, srcH, dstX, dstY, dstW, dstH, Math.Max(1, _maxHorizontalTiles), Math.Max(1, _maxVerticalTiles));
            return;
        }
        var stepX = Scaled(srcW);
        var stepY = Scaled(srcH);
        for (var y = 0; y < dstH; y += stepY)
        {
            var height = Math.Min(stepY, dstH - y);
            for (var x = 0; x < dstW; x += stepX)
            {
                var width = Math.Min(stepX, dstW - x);
                AddPiece(srcX, srcY, Math.Min(srcW, SourceForDest(width)), Math.Min(srcH, SourceForDest(height)),
                    dstX + x, dstY + y, width, height, x + width < dstW || overlapRight, y + height < dstH || overlapBottom);
            }
        }
    }

    /// <summary>
    /// Converts a scaled destination size back into source pixels.
    /// </summary>
    int SourceForDest(int destSize) => Math.Max(1, (int)Math.Ceiling(destSize / _scale));

    void AddSplitHorizontal(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH, int count)
    {
        // The count is capped at the destination width so each piece is at least 1 px wide; a zero
        // width still leaves a count of 1, and AddPiece then drops the empty piece.
        count = Math.Max(1, Math.Min(count, dstW));
        for (var i = 0; i < count; i++)
        {
            var start = i * dstW / count;
            var end = (i + 1) * dstW / count;
            AddPiece(srcX, srcY, srcW, srcH, dstX + start, dstY, end - start, dstH, i < count - 1);
        }
    }

    void AddSplitVertical(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH, int count)
    {
        count = Math.Max(1, Math.Min(count, dstH));
        for (var i = 0; i < count; i++)
        {
            var start = i * dstH / count;
            var end = (i + 1) * dstH / count;
            AddPiece(srcX, srcY, srcW, srcH, dstX, dstY + start, dstW, end - start, false, i < count - 1);
        }
    }

    void AddSplitGrid(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH,
        int columns, int rows)
    {
        columns = Math.Max(1, Math.Min(columns, dstW));
        rows = Math.Max(1, Math.Min(rows, dstH));
        for (var row = 0; row < rows; row++)
        {
            var ys = row * dstH / rows;
            var ye = (row + 1) * dstH / rows;
            for (var col = 0; col < columns; col++)
            {
                var xs = col * dstW / columns;
                var xe = (col + 1) * dstW / columns;
                AddPiece(srcX, srcY, srcW, srcH, dstX + xs, dstY + ys, xe - xs, ye - ys,
                    col < columns - 1, row < rows - 1);
            }
        }
    }

    void AddPiece(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH,
        bool overlapRight = false, bool overlapBottom = false)
    {
        // Skipping empty pieces is how collapsed centers and edges disappear.
        if (dstW <= 0 || dstH <= 0 || srcW <= 0 || srcH <= 0) return;
        // Keeps the read inside the source square.
        srcW = Math.Min(srcW, _sourceSize - srcX);
        srcH = Math.Min(srcH, _sourceSize - srcY);
        var rect = new ObjectRect(new()
        {
            Texture = SubTexture(srcX, srcY, srcW, srcH),
            X = dstX,
            Y = dstY,
            Width = dstW + (overlapRight ? _segmentOverlap : 0),
            Height = dstH + (overlapBottom ? _segmentOverlap : 0),
            OutlineEnabled = false,
            GlowEnabled = false
        });
        // Kept in _pieces as well as in the child list, so tints and Pieces reach exactly the
        // frame pieces.
        _pieces.Add(rect);
        AddChild(rect);
    }

    /// <summary>
    /// Setting one tint form clears the other, so Resize reapplies only the latest one.
    /// </summary>
    public void SetTint(ColorTransform transform)
    {
        _transformTint = transform;
        _colorTint = null;
        foreach (var piece in _pieces)
            piece.ColorTransformation = transform;
    }

    public void SetTint(uint color, float alpha = 1)
    {
        _colorTint = (color, alpha);
        _transformTint = null;
        foreach (var piece in _pieces)
            piece.SetColor(color, alpha);
    }

    public void Resize(int width, int height)
    {
        // Every child is removed, not only the pieces. The rebuild reuses the scale fixed at
        // construction; it is not recomputed for the new size.
        RemoveChildren();
        _pieces.Clear();
        if (_fixedSegmentGrid && _maxHorizontalTiles > 0 && _maxVerticalTiles > 0)
            BuildFixedSegmentGrid(width, height);
        else
            Build(width, height);
        if (_transformTint != null) SetTint(_transformTint.Value);
        else if (_colorTint != null) SetTint(_colorTint.Value.Color, _colorTint.Value.Alpha);
    }
}
