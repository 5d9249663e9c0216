/*
 * A clipped, vertically scrolling list. Callers add rows to Rows, which sits inside a clipping
 * viewport, and the control shifts it by an offset clamped between zero and the amount the content
 * overflows. Wheel input and thumb drags both go through SetOffset, which moves the thumb and
 * reports the new offset to the callback. A per-frame handler then eases Rows toward that offset.
 * A drag attaches stage-level listeners, which are removed on release or when the view leaves the
 * stage.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Guild;

// Reusable clipped list with wheel/drag scrolling.
internal sealed class GuildScrollView : Sprite
{
    private readonly Container _viewport;
    private readonly ColorRect _thumb;
    private readonly int _height;
    private readonly int _max;
    private readonly int _travel;
    private readonly Action<int> _changed;
    private int _offset, _dragMouseY, _dragOffset;
    private float _dragScale;
    private double _lastFrame;
    public Sprite Rows { get; } = new();

    public GuildScrollView(int width, int height, int totalHeight, int offset, Action<int> changed)
    {
        _height = height;
        _max = Math.Max(0, totalHeight - height);
        _changed = changed;
        _viewport = AddChild(new Container(new ContainerConfig { Width = width - 20, Height = height, EnableClip = true }));
        _viewport.AddChild(Rows);
        // Thumb height is proportional to the visible fraction and clamped to 24..height. For
        // example, height 200 with total 800 gives 50, and total 100 gives the full 200.
        var size = Math.Clamp((int)((double)(height * height) / Math.Max(height, totalHeight)), 24, height);
        _travel = height - size;
        var rail = AddChild(new ColorRect(new ColorRectConfig { X = width - 12, Width = 8, Height = height, Color = 0x202020, MouseEnabled = true }));
        _thumb = AddChild(new ColorRect(new ColorRectConfig { X = width - 13, Width = 10, Height = size, Color = 0x78B56A, MouseEnabled = true }));
        rail.Visible = _thumb.Visible = _max > 0;
        // The wheel delta is scaled to 42 px per unit and subtracted, so a positive delta moves
        // toward the top.
        AddEventListener(MouseEvent.ScrollVertical, (MouseEvent e) => { SetOffset(_offset - (int)(e.Delta * 42)); e.StopImmediatePropagation(); });
        _thumb.AddEventListener(MouseEvent.LeftDown, (MouseEvent e) =>
        {
            _dragMouseY = e.Coords.Y;
            _dragOffset = _offset;
            _dragScale = 1;
            // Multiplies the ScaleY of every ancestor, so that Drag can convert on-screen mouse
            // movement into unscaled list pixels.
            for (var p = (Sprite?)this; p is not null; p = p.Parent) _dragScale *= p.ScaleY;
            Stage!.AddEventListener(MouseEvent.MouseMove, Drag, true);
            Stage.AddEventListener(MouseEvent.LeftUp, StopDrag, true);
            e.StopImmediatePropagation();
        });
        AddEventListener(Event.RemovedFromStage, Detach);
        AddEventListener(Event.EnterFrame, () =>
        {
            var now = Main.GetTime();
            // Elapsed time is in seconds and capped at 0.1, so a first frame or a long stall
            // cannot overshoot the easing.
            var elapsed = Math.Clamp((now - _lastFrame) / 1000, 0, .1);
            _lastFrame = now;
            var target = -_offset;
            var next = Rows.Y + (target - Rows.Y) * (1 - Math.Exp(-22 * elapsed));
            // Exponential easing toward the target, snapping once within 2 px so it stops instead
            // of creeping.
            Rows.Y = Math.Abs(next + _offset) < 2 ? target : (int)Math.Round(next);
        });
        SetOffset(offset);
        // Places the rows at the start offset immediately, so the list does not animate in from
        // zero.
        Rows.Y = -_offset;
    }

    public void SetOffset(int offset)
    {
        _offset = Math.Clamp(offset, 0, _max);
        // The thumb position is proportional to the offset, so offset _max puts the thumb at the
        // bottom of its travel.
        _thumb.Y = _max == 0 ? 0 : (int)(_travel * (_offset / (double)_max));
        _changed?.Invoke(_offset);
    }

    private void Drag(MouseEvent e)
    {
        // Thumb movement is mapped to content movement. With travel 150, max 600 and scale 1, a 10
        // px drag adds 40 to the offset.
        if (_travel > 0) SetOffset(_dragOffset + (int)((e.Coords.Y - _dragMouseY) / Math.Max(.01f, _dragScale) * _max / _travel));
        e.StopImmediatePropagation();
    }
    private void StopDrag(MouseEvent e) { Detach(); e.StopImmediatePropagation(); }
    private void Detach()
    {
        Stage?.RemoveEventListener(MouseEvent.MouseMove, Drag, true);
        Stage?.RemoveEventListener(MouseEvent.LeftUp, StopDrag, true);
    }
}
