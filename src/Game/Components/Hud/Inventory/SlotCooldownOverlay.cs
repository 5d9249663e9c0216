/*
 * Draws a translucent radial wipe and a remaining-time label over a slot while a player's cooldown
 * channel is running, and hides both otherwise. Each frame it evaluates the channel function, asks
 * the player's Cooldowns for the remaining time, and when time remains, sets the sweep from the
 * elapsed fraction.
 */
using System;
using System.Linq;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Game.Components.Hud.Inventory;

/// <summary>
/// Radial sweep for a timed action cooldown. Hidden when idle.
/// </summary>
public sealed class SlotCooldownOverlay : Sprite
{
    /// <summary>
    /// Evaluated every frame, so the channel may change after construction; a negative value always
    /// means no cooldown.
    /// </summary>
    private readonly Func<int> _channel;
    private readonly Player _owner;
    private readonly RadialWipeRect _wipe;
    private readonly SimpleText _label;

    public SlotCooldownOverlay(Player owner, int width, int height, Func<int> channel)
    {
        _owner = owner;
        _channel = channel;
        MouseEnabled = false;
        _wipe = new RadialWipeRect(width, height, 0u)
        {
            Alpha = 0.68f
        };
        AddChild(_wipe);

        _label = new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = System.Math.Min(18, height - 6),
            Color = 0xFFFFFFu,
            FontType = FontType.Bold,
            OutlineThickness = 2f,
            Anchor = UiAnchor.Center,
            X = width / 2,
            Y = height / 2,
            MaxWidth = width - 4
        });
        _label.MouseEnabled = false;
        AddChild(_label);

        AddEventListener(Event.EnterFrame, Refresh);
        Refresh();
    }

    private void Refresh()
    {
        int channel = _channel();
        double remaining = channel >= 0
            ? _owner.Cooldowns.Remaining(channel, Main.GameTime.TotalMs)
            : 0;
        _wipe.Visible = _label.Visible = remaining > 0;
        // When idle, the progress and label are not updated until a cooldown starts.
        if (remaining <= 0)
            return;

        _wipe.SetProgress(_owner.Cooldowns.Fraction(channel, Main.GameTime.TotalMs));
        _label.SetText(UseCooldownState.Label(remaining));
    }
}
