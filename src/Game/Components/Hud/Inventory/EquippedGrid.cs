/*
 * A row of equipment slots: each shows its item's icon, or the slot type's placeholder when empty.
 * Unless read-only, hovering an item shows its tooltip.
 */
using System;
using System.Collections.Generic;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Hud.Inventory;

/// <summary>
/// Lays the slots out left to right, each a bordered square holding the item's icon or, when empty,
/// a faint placeholder for the slot's kind. Unless the grid is read-only, each filled slot shows an
/// item tooltip on hover. The grid keeps at most one tooltip, held in _tooltip, so the next hover,
/// a mouse-out or leaving the stage removes it.
/// </summary>
public sealed class EquippedGrid : Container
{
    private const int SlotSize = 48;
    private const int SlotGap = 6;
    private const int IconSize = 40;

    private EquipmentToolTip? _tooltip;

    /// <summary>
    /// The width is the slots and gaps without a trailing gap: 4 items give 4 × (48 + 6) − 6 = 210.
    /// Math.Max keeps an empty array at 0, not −6.
    /// </summary>
    public EquippedGrid(ItemDesc?[] items, List<int> slotTypes, bool readOnly = true)
        : base(new ContainerConfig
        {
            Width = Math.Max(0, items.Length * (SlotSize + SlotGap) - SlotGap),
            Height = SlotSize
        })
    {
        for (int i = 0; i < items.Length; i++)
        {
            var slot = AddChild(new Container(new ContainerConfig { X = i * (SlotSize + SlotGap), Width = SlotSize, Height = SlotSize }));
            slot.AddChild(new ColorRect(new ColorRectConfig { Width = SlotSize, Height = SlotSize, Color = 0x3A3C42 }));
            slot.AddChild(new ColorRect(new ColorRectConfig { X = 1, Y = 1, Width = SlotSize - 2, Height = SlotSize - 2, Color = 0x1C1D21 }));
            ItemDesc? item = items[i];
            slot.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = item != null ? TextureHelper.FromGameAtlas(item.ObjectType)
                    : ItemConstants.GetSlot(i < slotTypes.Count ? slotTypes[i] : 0),
                X = (SlotSize - IconSize) / 2,
                Y = (SlotSize - IconSize) / 2,
                Width = IconSize,
                Height = IconSize,
                OutlineEnabled = item != null,
                GlowEnabled = false
            })).Alpha = item != null ? 1f : 0.35f;
            if (readOnly || item == null) continue;

            slot.MouseEnabled = true;
            // item is declared inside the loop, so each slot's handler keeps its own item.
            slot.AddEventListener(MouseEvent.MouseOver, (MouseEvent args) => ShowTooltip(item, args));
            slot.AddEventListener(MouseEvent.MouseOut, HideTooltip);
        }
        AddEventListener(Event.RemovedFromStage, HideTooltip);
    }

    private void ShowTooltip(ItemDesc item, MouseEvent args)
    {
        HideTooltip();
        _tooltip = new EquipmentToolTip(item, null, null);
        // Below and right of the cursor, flipped left or up near the screen edge.
        int x = args.Coords.X + 16;
        int y = args.Coords.Y + 16;
        // For example, a cursor at x 1200 on a 1280-wide screen with a 200-wide tooltip gives 1216
        // + 200 > 1272, so x becomes 1200 − 200 − 16 = 984.
        if (x + _tooltip.ToolWidth > (int)State.Settings.ScreenWidth - 8)
            x = args.Coords.X - _tooltip.ToolWidth - 16;
        if (y + _tooltip.ToolHeight > (int)State.Settings.ScreenHeight - 8)
            y = args.Coords.Y - _tooltip.ToolHeight - 16;
        // After any flip, this keeps the tooltip at least 8 pixels from the left and top edges.
        _tooltip.X = Math.Max(8, x);
        _tooltip.Y = Math.Max(8, y);
        Display.TooltipManager.AddTooltip(_tooltip);
    }

    private void HideTooltip()
    {
        // This returns early when nothing is shown, so a mouse-out and a removal from the stage
        // can both call it.
        if (_tooltip is null) return;
        Display.TooltipManager.RemoveTooltip(_tooltip);
        _tooltip = null;
    }
}
