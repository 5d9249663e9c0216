/*
 * A toolbar text button whose scale can pulse every frame. Only the text-and-size constructor
 * subscribes to the frame event, so a button built from a full config never pulses, even when
 * pulse is true.
 */
using System;
using Alloy.Common;
using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Ui.Components.Buttons;

public sealed class MenuBarButton : TextButton
{
    private readonly bool _pulse;

    /// <summary>
    /// Outlined text button for the game toolbar; when <paramref name="pulse"/> is set its scale pulses every frame.
    /// </summary>
    public MenuBarButton(string text, float size, Action callback, bool pulse = false)
        : base(new TextButtonConfig { Text = text, FontSize = size, OnClicked = callback, OutlineThickness = 4f })
    {
        _pulse = pulse;
        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter, false);
    }

    /// <summary>
    /// Text button built from a full configuration; it does not pulse.
    /// </summary>
    public MenuBarButton(TextButtonConfig config, bool pulse = false)
        : base(config)
    {
        _pulse = pulse;
    }

    private void OnFrameEnter()
    {
        if (!_pulse)
        {
            return;
        }

        GameTime gameTime = Stage.GameTime;
        // The scale swings between 1.0 and 1.1 around 1.05. The sine's argument moves one radian
        // every 200 ms, which gives a period of about 1257 ms (2π × 200).
        float scale = 1.05f + (0.05f * (float)Math.Sin(gameTime.TotalMs / 200d));
        Scale = new Vector2(scale);
    }
}
