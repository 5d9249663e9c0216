/*
 * Draws one square reward slot for a crate: a panel frame tinted by drop rarity or emphasis,
 * optional rarity accent bars, the item icon, and a tinted plate with a prefix label for
 * custom-rarity items shown without a drop rarity. The constructor looks up the item once from its
 * type into _item, and the hover handlers reuse it to build an EquipmentToolTip. At most one
 * tooltip per slot is live at a time: hovering replaces it, and leaving the slot or removing it
 * from the stage takes it down through TooltipManager.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Display;
using RenlaLio.Game.Components.Common;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Crates;

internal sealed class CrateRewardSlot : Sprite
{
    /// <summary>
    /// Null when the item type is not in ObjectLibrary; the slot then shows only its frame and any
    /// accent bars, and it registers no hover handlers.
    /// </summary>
    private readonly ItemDesc _item;
    /// <summary>
    /// The tooltip currently added to TooltipManager, or null; HideTooltip clears it so the same
    /// tooltip is not removed twice.
    /// </summary>
    private EquipmentToolTip _tooltip;

    public CrateRewardSlot(ushort itemType, int size, bool emphasized = false, string dropRarity = null)
    {
        MouseEnabled = true;
        ObjectLibrary.TypeToItem.TryGetValue(itemType, out _item);
        var dropAccent = CrateDropRarityVisual.Color(dropRarity);
        // Without a drop rarity the frame uses one of two fixed tints, chosen by emphasized; with
        // a drop rarity the tint is derived from that rarity's colour.
        var frameTint = string.IsNullOrWhiteSpace(dropRarity)
            ? emphasized ? new ColorTransform(0.84f, 0.58f, 1.05f, 1f) : new ColorTransform(0.58f, 0.58f, 0.61f, 1f)
            : CrateDropRarityVisual.Tint(dropRarity, emphasized);
        GameWindowStyle.AddPanelFrame(this, 0, 0, size, size, frameTint);
        if (!string.IsNullOrWhiteSpace(dropRarity))
        {
            // Accent bars are 3 pixels tall, inset 3 pixels, at the top and bottom; for size 48
            // each bar is 42 wide and the bottom bar sits at y 42.
            AddChild(new ColorRect(new ColorRectConfig { X = 3, Y = 3, Width = size - 6, Height = 3, Color = dropAccent }));
            AddChild(new ColorRect(new ColorRectConfig { X = 3, Y = size - 6, Width = size - 6, Height = 3, Color = dropAccent }));
        }
        // Returning here skips the icon and the event listeners, so an unknown item gets no
        // tooltip.
        if (_item == null) return;
        // The plate and the prefix label below appear only when no drop rarity is given, so
        // drop-rarity styling replaces them.
        if (_item.HasCustomRarity && string.IsNullOrWhiteSpace(dropRarity))
        {
            var plate = new NineSliceImage("Inventory/Slot", size - 6, size - 6, 64, 20, true, 1, 1, true, 1, 1f)
            {
                X = 3,
                Y = 3
            };
            plate.SetTint(_item.RarityColor, emphasized ? 0.90f : 0.62f);
            AddChild(plate);
        }
        const int padding = 7;
        // For size 48 the icon is 34 pixels square at offset 7, plus a horizontal offset from
        // ItemIconMetrics.
        var iconSize = size - padding * 2;
        AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(itemType),
            X = padding + ItemIconMetrics.GetInventoryIconOffsetX(itemType, iconSize),
            Y = padding,
            Width = iconSize,
            Height = iconSize,
            OutlineEnabled = true,
            OutlineThickness = 1,
            GlowEnabled = false
        }));
        // The font size never drops below 9: size 48 gives 48 / 6 = 8, which is raised to 9.
        if (_item.HasCustomRarity && string.IsNullOrWhiteSpace(dropRarity) && ItemRarityVisual.TryGet(_item.Rarity, out var visual))
            AddChild(new SimpleText(new TextConfig
            {
                Text = visual.Prefix,
                X = size - 4,
                Y = size - 14,
                FontSize = Math.Max(9, size / 6),
                FontType = FontType.Bold,
                Color = visual.Color,
                Anchor = UiAnchor.TopRight,
                OutlineThickness = 1f
            }));
        AddEventListener<MouseEvent>(MouseEvent.MouseOver, OnMouseOver);
        AddEventListener<MouseEvent>(MouseEvent.MouseOut, HideTooltip);
        // Hiding on removal keeps a tooltip from staying on screen after the slot is gone.
        AddEventListener<Event>(Event.RemovedFromStage, HideTooltip);
    }

    private void OnMouseOver(MouseEvent args)
    {
        if (_item == null) return;
        // Any earlier tooltip is removed first so that repeated MouseOver events do not stack
        // tooltips.
        HideTooltip();
        _tooltip = new EquipmentToolTip(_item);
        var x = args.Coords.X + 16;
        var y = args.Coords.Y + 16;
        // The tooltip starts 16 pixels below and to the right of the cursor; if it would come
        // within 8 pixels of the right or bottom screen edge, it flips to the other side of the
        // cursor, and Math.Max then keeps it at least 8 pixels from the left and top edges.
        if (x + _tooltip.ToolWidth > (int)Settings.ScreenWidth - 8)
            x = args.Coords.X - _tooltip.ToolWidth - 16;
        if (y + _tooltip.ToolHeight > (int)Settings.ScreenHeight - 8)
            y = args.Coords.Y - _tooltip.ToolHeight - 16;
        _tooltip.X = Math.Max(8, x);
        _tooltip.Y = Math.Max(8, y);
        TooltipManager.AddTooltip(_tooltip);
    }

    private void HideTooltip()
    {
        if (_tooltip == null) return;
        TooltipManager.RemoveTooltip(_tooltip);
        _tooltip = null;
    }
}

internal static class CrateDropRarityVisual
{
    public static uint Color(string rarity)
    {
        // Null, letter case and surrounding spaces are ignored, so " Rare " and "RARE" give the
        // same colour; null, empty or unknown names fall to the default.
        return (rarity ?? "").Trim().ToLowerInvariant() switch
        {
            "uncommon" => 0x55C96B,
            "rare" => 0x4E8FEA,
            "epic" => 0xA55CE8,
            "legendary" => 0xE4B83F,
            _ => 0xA4A4AA
        };
    }

    public static ColorTransform Tint(string rarity, bool emphasized)
    {
        var color = Color(rarity);
        // Each channel is scaled to the 0 to 1 range and then multiplied, so a full 0xFF channel
        // becomes 1.08 when emphasized and 0.8 otherwise.
        var multiplier = emphasized ? 1.08f : 0.8f;
        return new ColorTransform(
            (color >> 16 & 0xff) / 255f * multiplier,
            (color >> 8 & 0xff) / 255f * multiplier,
            (color & 0xff) / 255f * multiplier,
            1f);
    }
}
