/*
 * Shows one potion storage entry as a slot with an item icon and a count/capacity label, dimmed
 * when the count is zero. Slots on stage register in a shared static list so FindAt can return the
 * one under a screen point, and TryStore then checks a backpack item before asking
 * PotionStorageState to store it. A double-click withdraws through PotionStorageState, hovering
 * shows an item tooltip kept on screen, and UpdateEntry refreshes the label and tint from new
 * counts.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Alloy;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Assets.Libraries;
using RenlaLio.Display;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;
using OpenTK.Mathematics;
using RenlaLio.Game.Components.Hud.Inventory;

namespace RenlaLio.Game.Components.PotionStorage;

public sealed class PotionStorageSlot :
    Sprite
{
    /// <summary>
    /// Slots currently on stage, maintained by the added and removed stage handlers.
    /// </summary>
    static readonly List<PotionStorageSlot> Slots = new();
    const int Size = 56, DoubleClickMs = 300;
    static readonly ColorTransform EmptyTint = new(0.62f, 0.62f, 0.62f, 1f);
    PotionStorageEntry _entry;
    readonly NineSliceImage _frame;
    readonly Alloy.UiLib.BuiltIn.SimpleText _countText;
    EquipmentToolTip _tooltip;
    long _lastClickMs;

    public PotionStorageSlot(PotionStorageEntry entry)
    {
        _entry = entry;
        MouseEnabled = true;
        AddSlotAssetOutline();
        _frame = new NineSliceImage("Inventory/Slot", Size, Size, sourceSize: 64, corner: 20,
            scaleSlices: true, maxHorizontalTiles: 1, maxVerticalTiles: 1, fixedSegmentGrid: true, sliceScale: 1f)
        {
            MouseEnabled = true
        };
        _frame.SetTint(entry.Count > 0 ? Transforms.Default : EmptyTint);
        AddChild(_frame);
        if (TryGetItem(out var item))
            AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(item.ObjectType),
                X = 8,
                Y = 6,
                Width = 40,
                Height = 40,
                OutlineEnabled = true,
                GlowEnabled = false
            }));
        _countText = new Alloy.UiLib.BuiltIn.SimpleText(new TextConfig
        {
            Text = $"{entry.Count}/{entry.Capacity}",
            X = 52,
            Y = 51,
            FontSize = 12,
            FontType = FontType.BoldItalic,
            Color = entry.Count > 0 ? 0xFFFFFFu : 0x777777u,
            OutlineThickness = 1,
            Anchor = UiAnchor.BottomRight,
            MaxWidth = 50
        });
        AddChild(_countText);
        AddEventListener(Event.AddedToStage, OnAddedToStage);
        AddEventListener(Event.RemovedFromStage, OnRemovedFromStage);
        AddEventListener<MouseEvent>(MouseEvent.MouseOver, OnMouseOver);
        AddEventListener<MouseEvent>(MouseEvent.MouseOut, OnMouseOut);
        AddEventListener(MouseEvent.LeftClick, OnClick);
    }

    void AddSlotAssetOutline()
    {
        // Four black copies of the slot frame, shifted one pixel left, right, up and down, form a
        // one-pixel dark border around the real frame.
        ReadOnlySpan<(int x, int y)> offsets = [(-1, 0), (1, 0), (0, -1), (0, 1)];
        foreach (var (x, y) in offsets)
        {
            var panel = new NineSliceImage("Inventory/Slot", Size, Size, 64, 20, true,
                1, 1, true, 1, 1f) { X = x, Y = y };
            panel.SetTint(new(0, 0, 0, 1));
            AddChild(panel);
        }
    }

    /// <summary>
    /// Scans from the end so the most recently registered slot wins where slots overlap; hidden or
    /// off-stage slots are skipped, and null means no slot is under the point.
    /// </summary>
    public static PotionStorageSlot FindAt(Vector2i coords)
    {
        for (var i = Slots.Count - 1; i >= 0; i--)
            if (Slots[i].IsVisibleOnStage() && Slots[i].IsInBounds(coords)) return Slots[i];
        return null;
    }

    public void UpdateEntry(PotionStorageEntry entry)
    {
        _entry = entry;
        _countText.SetText($"{entry.Count}/{entry.Capacity}");
        _countText.SetColor(entry.Count > 0 ? 0xFFFFFFu : 0x777777u, 1);
        _frame.SetTint(entry.Count > 0 ? Transforms.Default : EmptyTint);
    }

    public bool TryStore(ItemTile source)
    {
        // Refuses a null tile or item, a tile not owned by the local player, a slot id below 4,
        // and an entry already at capacity.
        if (source?.ItemDesc == null ||
            source.Owner != Map.LocalPlayer || source.SlotId < 4 ||
            _entry.Count >= _entry.Capacity) return false;
        // The item matches when either its display name or its object id equals the entry name,
        // ignoring case.
        if (!string.Equals(source.ItemDesc.DisplayName, _entry.Name, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(source.ItemDesc.ObjectId, _entry.Name, StringComparison.OrdinalIgnoreCase))
            return false;
        // True only means the request was made; the label changes when UpdateEntry receives new
        // counts.
        PotionStorageState.Store(source.SlotId);
        return true;
    }

    void OnAddedToStage()
    {
        if (!Slots.Contains(this)) Slots.Add(this);
    }

    void OnRemovedFromStage()
    {
        Slots.Remove(this);
        HideTooltip();
    }

    bool IsVisibleOnStage()
    {
        if (Stage == null) return false;
        // Walks up the parent chain, so a slot inside any hidden container counts as not visible.
        for (Sprite current = this; current != null; current = current.Parent)
            if (!current.Visible) return false;
        return true;
    }

    void OnClick()
    {
        var now = Environment.TickCount64;
        // Example: clicks at 5000 and 5250 ms differ by 250, within 300, so the second withdraws;
        // every click updates _lastClickMs, so a third click at 5400 also counts as a second
        // click.
        var secondClick = now - _lastClickMs <= DoubleClickMs;
        _lastClickMs = now;
        if (secondClick && _entry.Count > 0) TryWithdrawToInventory();
    }

    void TryWithdrawToInventory() => PotionStorageState.TryWithdraw(_entry);

    bool TryGetItem(out ItemDesc item)
    {
        item = null;
        return ObjectLibrary.IdToObjectType.TryGetValue(_entry.Name, out var type) &&
               ObjectLibrary.TypeToItem.TryGetValue(type, out item);
    }

    void OnMouseOver(MouseEvent args)
    {
        if (!TryGetItem(out var item)) return;
        _tooltip = new EquipmentToolTip(item, null, null, false, null,
            true, true, true, false, null, false);
        // Places the tooltip 16 px below-right of the cursor and flips it past the cursor when it
        // would cross an 8 px margin. Example: screen width 1280, cursor x 1200 and tooltip width
        // 200 give 1216 + 200 > 1272, so x becomes 1200 - 200 - 16 = 984.
        var x = args.Coords.X + 16;
        var y = args.Coords.Y + 16;
        if (x + _tooltip.ToolWidth > (int)Settings.ScreenWidth - 8)
            x = args.Coords.X - _tooltip.ToolWidth - 16;
        if (y + _tooltip.ToolHeight > (int)Settings.ScreenHeight - 8)
            y = args.Coords.Y - _tooltip.ToolHeight - 16;
        _tooltip.X = Math.Max(8, x);
        _tooltip.Y = Math.Max(8, y);
        TooltipManager.AddTooltip(_tooltip);
    }

    void OnMouseOut() => HideTooltip();

    void HideTooltip()
    {
        if (_tooltip == null) return;
        TooltipManager.RemoveTooltip(_tooltip);
        _tooltip = null;
    }
}
