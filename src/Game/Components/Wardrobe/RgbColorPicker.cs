/*
 * Shows three horizontal tracks for the red, green and blue bytes of a 24-bit color. Each track is
 * drawn as 16 colored stops, with a thin knob marking the current value. Pressing a stop or knob
 * starts a drag on that channel. Stage-level move and left-up listeners then map the mouse X to a
 * fraction of the track, rewrite that one byte and repaint all tracks through SetColor. Stop
 * detaches those listeners; it runs on release, at the start of a new drag and on removal from the
 * stage.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Wardrobe;

public sealed class RgbColorPicker : Sprite
{
    /// <summary>
    /// Tracks start 20 pixels right of the channel labels and span 150 pixels in the sprite's own
    /// unscaled coordinates.
    /// </summary>
    private const int TrackX = 20, TrackWidth = 150;
    private readonly ColorRect[,] _gradient = new ColorRect[3, 16];
    private readonly ColorRect[] _knobs = new ColorRect[3];
    private readonly Action<uint>? _changed;
    private uint _color = 0xFFFFFF;
    /// <summary>
    /// -1 means no drag is active; 0, 1 and 2 select red, green and blue.
    /// </summary>
    private int _dragChannel = -1;

    public RgbColorPicker(Action<uint>? changed)
    {
        _changed = changed; MouseEnabled = true;
        for (int c = 0; c < 3; c++)
        {
            // Copied out of the loop variable so each closure captures its own channel.
            int channel = c;
            AddChild(new SimpleText(new TextConfig { Text = new[] { "R", "G", "B" }[c], X = 0, Y = c * 36, FontSize = 17 }));
            for (int i = 0; i < 16; i++)
            {
                // Integer division spreads 150 pixels over 16 stops without gaps: stop 0 spans 20
                // to 29 and stop 15 spans 160 to 170.
                int left = TrackX + i * TrackWidth / 16, right = TrackX + (i + 1) * TrackWidth / 16;
                var stop = AddChild(new ColorRect(new ColorRectConfig { X = left, Y = c * 36, Width = right - left, Height = 22, MouseEnabled = true }));
                stop.AddEventListener<MouseEvent>(MouseEvent.LeftDown, args => Start(channel, args));
                _gradient[c, i] = stop;
            }
            _knobs[c] = AddChild(new ColorRect(new ColorRectConfig { X = TrackX, Y = c * 36 - 2, Width = 3, Height = 26, Color = 0xFFFFFF, MouseEnabled = true }));
            _knobs[c].AddEventListener<MouseEvent>(MouseEvent.LeftDown, args => Start(channel, args));
        }
        AddEventListener(Event.RemovedFromStage, Stop);
        SetColor(_color);
    }

    /// <summary>
    /// Replaces one byte of a 0xRRGGBB value with the fraction scaled to 0..255; channel 0 is the
    /// high byte (shift 16) and channel 2 the low byte. An out-of-range channel or a non-finite
    /// fraction returns the color masked to 24 bits. Example: color 0x102030, channel 1, fraction
    /// 0.5 rounds 127.5 to 128 (0x80), giving 0x108030.
    /// </summary>
    public static uint SetChannel(uint color, int channel, float fraction)
    {
        if (channel is < 0 or > 2 || !float.IsFinite(fraction)) return color & 0xFFFFFF;
        int shift = (2 - channel) * 8;
        // The inner clamp pins drags past either end of the track to 0 or 255.
        uint v = (uint)Math.Clamp((int)MathF.Round(Math.Clamp(fraction, 0, 1) * 255), 0, 255);
        return (color & ~(255u << shift) & 0xFFFFFF) | (v << shift);
    }

    public void SetColor(uint color)
    {
        _color = color & 0xFFFFFF;
        for (int c = 0; c < 3; c++)
        {
            // Stop i shows the current color with this channel set to i/15, so each track previews
            // what dragging there would give; stop 15 is a full 255.
            for (int i = 0; i < 16; i++) _gradient[c, i].SetColor(SetChannel(_color, c, i / 15f));
            // The knob sits at the byte's fraction of the track, shifted 1 pixel left to center
            // its 3-pixel width; byte 255 gives X 169.
            _knobs[c].X = TrackX + (int)((((_color >> ((2 - c) * 8)) & 255) / 255f) * TrackWidth) - 1;
        }
    }

    private void Start(int channel, MouseEvent args)
    {
        // The press goes no further, and any earlier drag listeners are removed before new ones
        // are added, so they are never registered twice.
        args.StopImmediatePropagation();
        Stop(); _dragChannel = channel;
        // Without a stage, no listeners are attached and the press position is not applied.
        if (Stage == null) return;
        Stage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, Move, true);
        Stage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, Up, true);
        // Applies the press position at once, so a single click sets the value.
        Move(args);
    }

    private void Move(MouseEvent args)
    {
        if (_dragChannel < 0) return;
        args.StopImmediatePropagation();
        // Undo the accumulated scale of this sprite and all its parents.
        Vector2i position = GetRelativeMousePosition(); float scale = 1;
        for (Sprite? current = this; current != null; current = current.Parent) scale *= current.ScaleX;
        // A zero, negative or non-finite scale would make the division meaningless, so the move is
        // ignored.
        if (scale <= 0 || !float.IsFinite(scale)) return;
        // Example: a total scale of 2 and a mouse X of 190 give 95 local pixels, and (95 - 20) /
        // 150 = 0.5.
        uint next = SetChannel(_color, _dragChannel, (position.X / scale - TrackX) / TrackWidth);
        // A move that stays within the same byte value skips both the repaint and the callback.
        if (next == _color) return;
        SetColor(next); _changed?.Invoke(next);
    }

    private void Up(MouseEvent args) { args.StopImmediatePropagation(); Stop(); }
    /// <summary>
    /// Clears the drag channel and removes both stage listeners with the same capture flag they
    /// were added with.
    /// </summary>
    public void Stop()
    {
        _dragChannel = -1;
        Stage?.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, Move, true);
        Stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, Up, true);
    }
}
