/*
 * Gives every market button a translucent white overlay whose alpha eases toward a target chosen
 * by mouse events, updated once per frame. Each constructor forwards its arguments to the base
 * button and then calls AnimateFeedback, so the overlay is added after the base constructor has
 * run.
 */
#nullable disable
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Common;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Market;

/// <summary>
/// Gives the market buttons the same small surface pulse used by the game
/// HUD without changing their widths, fonts or stable text layout.
/// </summary>
internal sealed class MarketButton : GameWindowButton
{
    private void AnimateFeedback(int width, int height)
    {
        // The overlay is inset 4 px on each side, hence the size minus 8, and takes no mouse input
        // itself.
        ColorRect glow = new(new ColorRectConfig
        {
            Width = width - 8,
            Height = height - 8,
            X = 4,
            Y = 4,
            Color = 0xFFFFFF,
            Alpha = 0f,
            MouseEnabled = false
        });
        AddChild(glow);

        // The target and the last frame time are captured by the handlers below, so each button
        // keeps its own easing state: 0.06 on hover, 0.13 while pressed.
        float target = 0f;
        long last = Environment.TickCount64;
        AddEventListener(MouseEvent.MouseOver, () => target = 0.06f);
        AddEventListener(MouseEvent.MouseOut, () => target = 0f);
        AddEventListener(MouseEvent.LeftDown, () => target = 0.13f);
        AddEventListener(MouseEvent.LeftUp, () => target = 0.06f);
        AddEventListener(Event.EnterFrame, () =>
        {
            long now = Environment.TickCount64;
            // The alpha moves toward the target by the elapsed milliseconds over 85, clamped to 1.
            // For example, a 17 ms frame from alpha 0 toward 0.06 adds 0.012, and a gap of 85 ms
            // or more lands on the target. A disabled button fades to 0.
            glow.Alpha += ((Enabled ? target : 0f) - glow.Alpha)
                * Math.Clamp((now - last) / 85f, 0f, 1f);
            last = now;
        });
    }

    public MarketButton(string text, int width, int height, Action action, int fontSize)
        : base(text, width, height, action, fontSize)
        => AnimateFeedback(width, height);

    public MarketButton(string text, int width, int height, Action action, int fontSize,
                        uint tint, uint hoverTint, uint pressedTint)
        : base(text, width, height, action, fontSize, tint, hoverTint, pressedTint, "")
        => AnimateFeedback(width, height);

    public MarketButton(Func<string> textProvider, int width, int height, Action action,
                        int fontSize)
        : base(textProvider, width, height, action, fontSize, 0x34A52F, 0x48C940, 0x267D23, "")
        => AnimateFeedback(width, height);
}
