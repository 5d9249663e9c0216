/*
 * Implements a virtualised scrolling grid: only the rows that overlap the visible height get
 * cells, and each cell is filled by a caller-supplied draw callback given the entry index and
 * usable width. Offset is a pixel scroll position kept between 0 and MaxOffset. The wheel, thumb
 * dragging and SetRows all clamp it and call Render, which rebuilds the cells and repositions the
 * scrollbar. A thumb drag adds capture listeners on the stage so moves outside the list still
 * scroll, and they are removed on release or when the list leaves the stage.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Bestiary;

public sealed class CodexScrollList : Sprite
{
    private readonly Container _viewport;
    private readonly ColorRect _thumb;
    private readonly ColorRect _track;
    private readonly int _width;
    private readonly int _height;
    private readonly Sprite _rows = new Sprite();
    private int _count;
    private int _columns = 1;
    private int _rowHeight = 100;
    private Action<Sprite, int, int>? _draw;
    private int _dragMouse;
    private int _dragOffset;
    private Stage? _dragStage;

    public int Offset { get; private set; }

    /// <summary>
    /// Total grid height minus the view. For example, 10 entries in 3 columns make 4 rows of 100
    /// px, so 400 - 250 gives 150.
    /// </summary>
    public int MaxOffset => Math.Max(0, (_count + _columns - 1) / _columns * _rowHeight - _height);

    public int RenderedCount => _rows.NumChildren;

    public int EntryCount => _count;

    public CodexScrollList(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        _width = width;
        _height = height;
        MouseEnabled = true;
        // The right 18 px are reserved for the scrollbar. The nearly transparent mouse-enabled
        // rect gives the whole viewport a hit surface, even where there are no cells.
        _viewport = new Container(new ContainerConfig { Width = width - 18, Height = height, EnableClip = true });
        _viewport.AddChild(new ColorRect(new ColorRectConfig { Width = width - 18, Height = height, Color = 0x333333u, Alpha = 0.01f, MouseEnabled = true }));
        _viewport.AddChild(_rows);
        AddChild(_viewport);
        _track = AddChild(new ColorRect(new ColorRectConfig { X = width - 10, Width = 4, Height = height, Color = 0x45484Eu }));
        _thumb = AddChild(new ColorRect(new ColorRectConfig { X = width - 14, Width = 12, Height = 32, Color = 0x899EB4u, MouseEnabled = true }));
        AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, (MouseEvent e) =>
        {
            // Each wheel unit scrolls 72 px, and a positive delta scrolls toward the top.
            SetOffset(Offset - (int)(e.Delta * 72f));
            e.StopImmediatePropagation();
        }, false);
        _thumb.AddEventListener<MouseEvent>(MouseEvent.LeftDown, (MouseEvent e) =>
        {
            // There is no drag when the content fits.
            if (MaxOffset == 0) return;
            _dragMouse = e.Coords.Y;
            _dragOffset = Offset;
            _dragStage = Stage;
            _dragStage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnThumbDrag, true);
            _dragStage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, StopThumbDrag, true);
            e.StopImmediatePropagation();
        }, false);
        AddEventListener(Event.RemovedFromStage, () => StopThumbDrag(null), false);
    }

    private void OnThumbDrag(MouseEvent e)
    {
        // Multiplies the list's vertical scale by every ancestor's so that mouse movement in stage
        // pixels can be converted back to local pixels.
        float scale = ScaleY;
        for (Sprite? parent = Parent; parent != null; parent = parent.Parent)
            scale *= parent.ScaleY;
        // The thumb's travel range maps onto MaxOffset. With height 250, a 156 px thumb and
        // MaxOffset 150, dragging 47 px gives 47 * 150 / 94 = 75.
        SetOffset(_dragOffset + (int)((e.Coords.Y - _dragMouse) / Math.Max(0.01f, scale) * MaxOffset / Math.Max(1, _height - _thumb.Height)));
        e.StopImmediatePropagation();
    }

    private void StopThumbDrag(MouseEvent? e)
    {
        _dragStage?.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnThumbDrag, true);
        _dragStage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, StopThumbDrag, true);
        _dragStage = null;
    }

    public void SetRows(int count, int columns, int rowHeight, Action<Sprite, int, int> draw, bool reset = false)
    {
        _count = Math.Max(0, count);
        _columns = Math.Max(1, columns);
        _rowHeight = Math.Max(1, rowHeight);
        _draw = draw;
        // Without reset, the old offset is clamped so it stays valid for the new count.
        Offset = reset ? 0 : Math.Clamp(Offset, 0, MaxOffset);
        Render();
    }

    public void SetOffset(int offset)
    {
        int clamped = Math.Clamp(offset, 0, MaxOffset);
        if (clamped == Offset) return;
        Offset = clamped;
        Render();
    }

    private void Render()
    {
        // All cells are discarded and rebuilt on every render.
        while (_rows.NumChildren > 0)
            _rows.RemoveChildAt(0);
        int firstRow = Offset / _rowHeight;
        // This includes the partly visible bottom row. At offset 150 with height 250 the rows run
        // from 1 to 4, and cells past the count stop at the break below.
        int lastRow = (Offset + _height) / _rowHeight;
        int cellWidth = (_width - 18) / _columns;
        for (int row = firstRow; row <= lastRow; row++)
        {
            for (int column = 0; column < _columns; column++)
            {
                int index = row * _columns + column;
                if (index >= _count) break;
                var cell = new Sprite { X = column * cellWidth, Y = row * _rowHeight - Offset, MouseEnabled = true };
                _rows.AddChild(cell);
                // Leaves a 10 px gutter inside each cell.
                _draw?.Invoke(cell, index, cellWidth - 10);
            }
        }
        _track.Visible = _thumb.Visible = MaxOffset > 0;
        // The thumb is the view's share of the total height, held between 24 px and the full
        // height. For example, 250 * 250 / 400 gives 156.
        _thumb.Height = Math.Clamp((int)((float)_height * _height / Math.Max(1, MaxOffset + _height)), 24, _height);
        // Offset 75 of 150 places the thumb at 0.5 * (250 - 156) = 47.
        _thumb.Y = MaxOffset == 0 ? 0 : (int)((float)Offset / MaxOffset * (_height - _thumb.Height));
    }
}
