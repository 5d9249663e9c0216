/*
 * Shows the local player's active condition effects as a grid of slots, four per row, each with an
 * icon, a radial fill and a remaining-time label. Update is called repeatedly. It removes iconless
 * effects from the player's flag set, rebuilds every slot only when that filtered set changes,
 * then refreshes each slot's fill and label from the player's per-effect timings. Slot border and
 * fill take the debuff color for negative conditions and the buff color for all others. Remaining
 * time is counted down locally from the moment each timing was received.
 */
using System;
using System.Collections.Generic;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Networking;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Hud;

public sealed class ConditionEffectsDisplay : Sprite
{
    /// <summary>
    /// With SlotGap, each column is 58 pixels wide (54 + 4) and each row 28 pixels tall (24 + 4).
    /// </summary>
    private const int SlotWidth = 54;
    private const int SlotHeight = 24;
    private const int IconSize = 16;
    private const int SlotGap = 4;
    private const int MaxColumns = 4;
    private const uint BuffColor = 0x39D98B;
    private const uint DebuffColor = 0xD13A3A;
    private const uint PanelColor = 0x202020;
    private const uint PanelOutlineColor = 0x0A0A0A;

    /// <summary>
    /// One grid cell, in draw order: dark outline panel, inner panel, tinted radial fill, icon,
    /// duration text, colored border.
    /// </summary>
    private sealed class EffectSlot : Sprite
    {
        private readonly ConditionEffectIndex _effectIndex;
        private readonly RadialWipeRect _fill;
        private readonly SimpleText _durationText;
        private string _lastText = "";

        public EffectSlot(string iconLookup, ConditionEffectIndex effectIndex)
        {
            _effectIndex = effectIndex;
            MouseEnabled = false;

            var outlineColor = ConditionEffectUtil.IsNegativeCondition(effectIndex) ? DebuffColor : BuffColor;
            AddChild(new ColorRect(new ColorRectConfig
            {
                Width = SlotWidth,
                Height = SlotHeight,
                Color = PanelOutlineColor,
                Alpha = 0.95f
            }));

            AddChild(new ColorRect(new ColorRectConfig
            {
                X = 1,
                Y = 1,
                Width = SlotWidth - 2,
                Height = SlotHeight - 2,
                Color = PanelColor,
                Alpha = 0.92f
            }));

            // Sits one pixel inside the outline. Its progress is set to the remaining fraction of
            // the effect's total duration.
            _fill = new RadialWipeRect(SlotWidth - 2, SlotHeight - 2, outlineColor)
            {
                X = 1,
                Y = 1,
                Alpha = 0.26f
            };
            AddChild(_fill);

            var icon = new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(iconLookup, 0, false),
                Width = IconSize,
                Height = IconSize,
                X = (SlotHeight - IconSize) / 2 + 1,
                Y = (SlotHeight - IconSize) / 2,
                OutlineEnabled = true,
                GlowEnabled = false,
                OutlineThickness = 1,
                OutlineColor = 0
            });
            icon.SetEffects(true, false);
            AddChild(icon);

            _durationText = new SimpleText(new TextConfig
            {
                Text = "",
                FontSize = 16,
                FontType = FontType.Bold,
                X = SlotHeight + 4,
                Y = SlotHeight / 2,
                Color = 0xFFFFFF,
                OutlineThickness = 1f,
                OutlineColor = 0,
                Anchor = UiAnchor.MiddleLeft
            });
            AddChild(_durationText);

            AddBorder(outlineColor);
        }

        public void UpdateProgress(Player player)
        {
            // A missing timing, a negative remaining time or a non-positive total is shown as a
            // full fill with no label.
            if (!player.ConditionEffectTimings.TryGetValue(_effectIndex, out var timing)
                || timing.RemainingMs < 0 || timing.TotalMs <= 0)
            {
                _fill.SetProgress(1f);
                SetDurationText("");
                return;
            }

            // Remaining time is the received RemainingMs minus the time elapsed since receipt. For
            // example, 5000 ms received 1200 ms ago with TotalMs 10000 gives 3800 ms, progress
            // 0.38 and the label "3.8s".
            var elapsedMs = Stage.GameTime.TotalMs - timing.ReceivedAtMs;
            var remainingMs = Math.Max(0d, timing.RemainingMs - elapsedMs);
            _fill.SetProgress((float)Math.Clamp(remainingMs / timing.TotalMs, 0d, 1d));
            SetDurationText(FormatDuration(remainingMs));
        }

        private void AddBorder(uint color)
        {
            AddChild(new ColorRect(new ColorRectConfig
            {
                Width = SlotWidth,
                Height = 1,
                Color = color
            }));
            AddChild(new ColorRect(new ColorRectConfig
            {
                Y = SlotHeight - 1,
                Width = SlotWidth,
                Height = 1,
                Color = color
            }));
            AddChild(new ColorRect(new ColorRectConfig
            {
                Width = 1,
                Height = SlotHeight,
                Color = color
            }));
            AddChild(new ColorRect(new ColorRectConfig
            {
                X = SlotWidth - 1,
                Width = 1,
                Height = SlotHeight,
                Color = color
            }));
        }

        /// <summary>
        /// Caching the last string avoids calling SetText every frame when the label has not
        /// changed.
        /// </summary>
        private void SetDurationText(string text)
        {
            if (text == _lastText)
                return;

            _lastText = text;
            _durationText.SetText(text);
        }

        /// <summary>
        /// Under ten seconds the label shows one decimal, so 3.84 s gives "3.8s". From ten seconds
        /// up it rounds up to whole seconds, so 12.1 s gives "13s".
        /// </summary>
        private static string FormatDuration(double remainingMs)
        {
            var remainingSeconds = Math.Max(0d, remainingMs / 1000d);
            return remainingSeconds < 10d
                ? $"{remainingSeconds:0.0}s"
                : $"{Math.Ceiling(remainingSeconds):0}s";
        }
    }

    private readonly List<EffectSlot> _slots = new();
    /// <summary>
    /// Starts at 0, so an Update that finds no effects does not trigger a rebuild.
    /// </summary>
    private ulong _lastEffects;

    public ConditionEffectsDisplay()
    {
        SetAnchor(UiAnchor.TopLeft);
        MouseEnabled = false;
    }

    public void Update()
    {
        var player = Map.LocalPlayer;
        // A missing player counts as having no effects, which clears the grid on the next rebuild.
        var effects = player is null ? 0UL : (ulong)player.ConditionEffects & ~(ulong)ConditionEffectUtil.IconlessEffects;
        if (effects == _lastEffects)
        {
            // Same effect set: keep the slots and only advance their timers.
            UpdateSlotProgress(player);
            return;
        }

        _lastEffects = effects;
        Rebuild(effects);
        UpdateSlotProgress(player);
    }

    /// <summary>
    /// Discards every slot and creates new ones, so slot order always follows bit order.
    /// </summary>
    private void Rebuild(ulong effects)
    {
        foreach (var slot in _slots)
        {
            RemoveChild(slot);
        }
        _slots.Clear();

        Visible = effects != 0;
        if (!Visible)
        {
            return;
        }

        var visualIndex = 0;
        // Only bits 1 to 61 are checked. Each slot's ConditionEffectIndex is the bit number
        // itself.
        for (var bit = 1; bit < 62; bit++)
        {
            if ((effects & (1UL << bit)) == 0)
            {
                continue;
            }

            var key = (ConditionEffects)(1UL << bit);
            // Effects without an icon lookup are skipped and do not take up a grid position.
            if (!ConditionEffectUtil.EffectIconLookups.TryGetValue(key, out var lookups) || lookups.Length == 0)
            {
                continue;
            }

            // For example, the sixth shown effect (visualIndex 5) goes to column 1, row 1, at X
            // 58, Y 28.
            var column = visualIndex % MaxColumns;
            var row = visualIndex / MaxColumns;
            var slot = new EffectSlot(lookups[0], (ConditionEffectIndex)bit)
            {
                X = column * (SlotWidth + SlotGap),
                Y = row * (SlotHeight + SlotGap)
            };
            AddChild(slot);
            _slots.Add(slot);
            visualIndex++;
        }

        // The display can still end up hidden when every set bit lacked an icon lookup.
        Visible = _slots.Count > 0;
    }

    private void UpdateSlotProgress(Player? player)
    {
        if (player is null || _slots.Count == 0)
            return;

        foreach (var slot in _slots)
            slot.UpdateProgress(player);
    }
}
