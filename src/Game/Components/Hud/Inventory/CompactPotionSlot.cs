/*
 * Draws compact HUD slots for the owner's health or magic potion stack, plus a consumable slot. A
 * potion slot shows a count out of ten, dims its frame when the stack is empty and shows an item
 * tooltip on hover. A left press starts tracking the mouse. A release on the slot without movement
 * uses a potion. Moving more than three pixels creates a floating preview that follows the cursor
 * until a stage-wide release passes the item tile under it to PotionSlot.TryWithdrawToSlot. Slots
 * on stage are kept in a shared static list so FindAt can hit-test them. The consumable slot only
 * tints its frame by whether the owner has a potion belt.
 */
using System;
using System.Collections.Generic;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Objects;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;
using OpenTK.Mathematics;
namespace RenlaLio.Game.Components.Hud.Inventory;

internal sealed class CompactPotionSlot : Sprite
{
    /// <summary>
    /// Slots currently on stage; the stage events add and remove entries, and FindAt scans the list
    /// from newest to oldest.
    /// </summary>
    private static readonly List<CompactPotionSlot> Slots = new();

    private readonly Player _owner;
    private readonly bool _health;
    private readonly SimpleText _countText;
    private readonly ObjectRect _icon;
    private readonly NineSliceImage _slotFrame;
    private readonly int _width;
    private readonly int _height;
    private EquipmentToolTip? _tooltip;
    private ObjectRect? _dragPreview;
    private Vector2i _dragStart;
    private Vector2i _dragPreviewOffset;
    /// <summary>
    /// Set between a press and either the drag threshold or the release.
    /// </summary>
    private bool _checkForDrag;
    /// <summary>
    /// True only while the drag preview exists.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Marks that the press began on this slot, so a release that started elsewhere does nothing.
    /// </summary>
    private bool _clickStarted;

    public bool Health => _health;

    public CompactPotionSlot(Player owner, bool health, int width, int height)
    {
        _owner = owner;
        _health = health;
        _width = width;
        _height = height;
        MouseEnabled = true;

        _slotFrame = new NineSliceImage("Inventory/Slot", _width, _height, 64, 20,
            true, 0, 0, false, 1, 1f);
        _slotFrame.SetTint(CompactInventoryPanel.PanelAssetTint);
        AddChild(_slotFrame);

        // The health flag picks one of two game-atlas types, the same pair that ItemType and
        // OnMouseOver use.
        TextureInfo icon = TextureHelper.FromGameAtlas(health ? PotionSlot.HealthPotionType : PotionSlot.MagicPotionType);
        // The panel helper adds an outlined copy first and the plain icon is drawn over it; _icon
        // is kept so its visibility and colour can be reset later.
        CompactInventoryPanel.AddOutlinedIcon(this, icon, 6, 3, 27, 27);
        _icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = icon,
            X = 6,
            Y = 3,
            Width = 27,
            Height = 27,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        AddChild(_icon);

        _countText = new SimpleText(new TextConfig
        {
            Text = "0/10",
            X = _width - 5,
            Y = _height / 2,
            FontSize = 14f,
            FontType = FontType.Bold,
            Color = 0xFFFFFFu,
            OutlineThickness = 1f,
            Anchor = UiAnchor.RightCenter
        });
        AddChild(_countText);

        // The cooldown overlay is inset 3 pixels on each side, and its callback returns 1 for
        // health and 2 for magic.
        AddChild(new SlotCooldownOverlay(_owner, _width - 6, _height - 6,
            () => _health ? 1 : 2)
        { X = 3, Y = 3 });
        AddEventListener(Event.AddedToStage, OnAddedToStage, false);
        AddEventListener(Event.RemovedFromStage, OnRemovedFromStage, false);
        AddEventListener(MouseEvent.LeftDown, OnMouseDown, false);
        AddEventListener(MouseEvent.LeftUp, OnMouseUp, false);
        AddEventListener(MouseEvent.MouseOver, OnMouseOver, false);
        AddEventListener(MouseEvent.MouseOut, HideTooltip, false);
        // Shows the current count before the first stats update arrives.
        UpdateState();
    }

    /// <summary>
    /// Returns the most recently registered slot that is visible through its whole parent chain and
    /// contains coords, or null. Iterating backwards makes the newest slot win when slots overlap.
    /// </summary>
    internal static CompactPotionSlot? FindAt(Vector2i coords)
    {
        for (int i = Slots.Count - 1; i >= 0; i--)
        {
            CompactPotionSlot slot = Slots[i];
            if (slot.IsVisibleOnStage() && slot.IsInBounds(coords)) return slot;
        }
        return null;
    }

    private void OnAddedToStage()
    {
        // The Contains check keeps a slot that is added to stage again from being listed twice.
        if (!Slots.Contains(this)) Slots.Add(this);
        // Recomputes the count text and tint whenever the owner's stats change while on stage.
        _owner.StatsUpdate.Add(UpdateState);
        UpdateState();
    }

    /// <summary>
    /// Cancels any press or drag in progress, so a slot removed mid-drag leaves no preview on the
    /// game sprite and no stage listener behind.
    /// </summary>
    private void OnRemovedFromStage()
    {
        Slots.Remove(this);
        _owner.StatsUpdate.Remove(UpdateState);
        StopDragTracking();
        if (_dragPreview is not null)
        {
            _dragPreview.StopDragWithoutDropCheck();
            ((DisplayContainer?)_dragPreview.Parent)?.RemoveChild(_dragPreview);
            _dragPreview = null;
        }
        _dragging = false;
        _clickStarted = false;
        _icon.Visible = true;
        HideTooltip();
    }

    /// <summary>
    /// A slot counts as visible only when it is on stage and neither it nor any ancestor is hidden.
    /// </summary>
    private bool IsVisibleOnStage()
    {
        if (Stage is null) return false;
        for (Sprite? current = this; current is not null; current = current.Parent)
            if (!current.Visible) return false;
        return true;
    }

    public bool TryStack(ItemTile source) =>
        PotionSlot.TryStack(_owner, _health, source);

    private int Count => _health ? _owner.HealthStackCount : _owner.MagicStackCount;
    private ushort ItemType => _health ? PotionSlot.HealthPotionType : PotionSlot.MagicPotionType;

    private void OnMouseDown(MouseEvent args)
    {
        // An empty stack ignores presses, so neither a use nor a drag can start.
        if (Count <= 0) return;
        _clickStarted = true;
        _checkForDrag = true;
        _dragStart = MousePosition;
        // The capture listener on the stage receives the release even after the cursor has left
        // the slot.
        Stage?.AddEventListener(MouseEvent.LeftUp, OnStageMouseUp, true);
        AddEventListener(Event.EnterFrame, OnFrameEnter, false);
    }

    private void OnMouseUp(MouseEvent args)
    {
        // A release that comes after a drag has begun is left to OnStageMouseUp.
        if (!_clickStarted || _dragging) return;
        StopDragTracking();
        _clickStarted = false;
        PotionSlot.Use(_owner, _health);
    }

    /// <summary>
    /// Ends an active drag with a drop; if no drag started and the release is off the slot, it
    /// cancels tracking without using a potion (a release on the slot is OnMouseUp's).
    /// </summary>
    private void OnStageMouseUp(MouseEvent args)
    {
        if (_dragging) EndDrag(args);
        else if (!IsInBounds(args.Coords)) { StopDragTracking(); _clickStarted = false; }
    }

    private void OnFrameEnter()
    {
        // While dragging, keeps the preview centred under the cursor by subtracting the 16-pixel
        // offset.
        if (_dragging && _dragPreview is not null)
        {
            Vector2i coords = MousePosition;
            _dragPreview.X = coords.X - _dragPreviewOffset.X;
            _dragPreview.Y = coords.Y - _dragPreviewOffset.Y;
            return;
        }
        if (!_checkForDrag) return;
        Vector2i delta = MousePosition - _dragStart;
        // The drag starts once the cursor is more than 3 pixels from the press point. For example,
        // a move of (3, 2) gives about 3.6 and starts it, while (2, 2) gives about 2.8 and does
        // not.
        if (MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y) > 3f) BeginDrag();
    }

    private void BeginDrag()
    {
        _checkForDrag = false;
        _dragging = true;
        HideTooltip();
        // Builds a 32 by 32 outlined preview of the stack's item type and puts it on the game
        // sprite at screen scale. Its centre is placed at the cursor before the UI library's drag
        // takes over.
        _dragPreview = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(ItemType),
            Width = 32,
            Height = 32,
            OutlineEnabled = true,
            GlowEnabled = false
        });
        _dragPreview.SetEffects(true, false);
        Map.GameSprite.AddChild(_dragPreview);
        _dragPreview.Scale = Stage.ScreenScale;
        _dragPreviewOffset = new Vector2i(16, 16);
        Vector2i start = MousePosition;
        _dragPreview.X = start.X - _dragPreviewOffset.X;
        _dragPreview.Y = start.Y - _dragPreviewOffset.Y;
        _dragPreview.StartDragWithOffset<Sprite>(_dragPreviewOffset);
    }

    /// <summary>
    /// Clears the state and removes the preview before looking up the tile under the release point.
    /// The target may be null and is passed unchanged to PotionSlot.TryWithdrawToSlot.
    /// </summary>
    private void EndDrag(MouseEvent args)
    {
        _dragging = false;
        _clickStarted = false;
        StopDragTracking();
        if (_dragPreview is not null)
        {
            _dragPreview.StopDragWithoutDropCheck();
            ((DisplayContainer?)_dragPreview.Parent)?.RemoveChild(_dragPreview);
            _dragPreview = null;
        }
        _icon.Visible = true;
        ItemTile? target = ItemTile.FindVisibleAt(args.Coords);
        PotionSlot.TryWithdrawToSlot(_owner, _health, target);
    }

    /// <summary>
    /// Removes both per-press listeners; every path that ends a press calls it.
    /// </summary>
    private void StopDragTracking()
    {
        _checkForDrag = false;
        Stage?.RemoveEventListener(MouseEvent.LeftUp, OnStageMouseUp, true);
        RemoveEventListener(Event.EnterFrame, OnFrameEnter, false);
    }

    private void OnMouseOver(MouseEvent args)
    {
        if (!ObjectLibrary.TypeToItem.TryGetValue(ItemType, out var item)) return;
        _tooltip = new EquipmentToolTip(item, null, null);
        int x = args.Coords.X + 16;
        int y = args.Coords.Y + 16;
        // The tooltip sits 16 pixels below and right of the cursor. It flips left or up if it
        // would come within 8 pixels of the screen edge, then is clamped to at least 8 from the
        // top-left. For example, with cursor x 1200, tooltip width 200 and screen width 1280, 1216
        // + 200 exceeds 1272, so x becomes 984.
        if (x + _tooltip.ToolWidth > (int)State.Settings.ScreenWidth - 8)
            x = args.Coords.X - _tooltip.ToolWidth - 16;
        if (y + _tooltip.ToolHeight > (int)State.Settings.ScreenHeight - 8)
            y = args.Coords.Y - _tooltip.ToolHeight - 16;
        _tooltip.X = Math.Max(8, x);
        _tooltip.Y = Math.Max(8, y);
        Display.TooltipManager.AddTooltip(_tooltip);
    }

    private void HideTooltip()
    {
        if (_tooltip is null) return;
        Display.TooltipManager.RemoveTooltip(_tooltip);
        _tooltip = null;
    }

    public void UpdateState()
    {
        // The count is clamped to 0..10 for display, so a stack of 12 shows 10/10.
        int count = Math.Clamp(_health ? _owner.HealthStackCount : _owner.MagicStackCount,
            0, PotionSlot.StackLimit);
        _countText.SetText($"{count}/{PotionSlot.StackLimit}");
        // An empty slot gets grey text and the dim frame tint.
        _countText.SetColor(count > 0 ? 0xFFFFFFu : 0x777777u, 1f);
        // Resets the icon to the default colour transform on every update.
        _icon.ColorTransformation = Utils.Transforms.Default;
        _slotFrame.SetTint(count > 0
            ? CompactInventoryPanel.PanelAssetTint
            : CompactInventoryPanel.PanelAssetDimTint);
    }
}

/// <summary>
/// A slot whose frame tint follows the owner's potion-belt state; it has no input handling.
/// </summary>
internal sealed class CompactConsumableSlot : Sprite
{
    private readonly Player _owner;
    private readonly NineSliceImage _frame;

    public CompactConsumableSlot(Player owner, int width, int height)
    {
        _owner = owner;
        MouseEnabled = true;
        _frame = new NineSliceImage("Inventory/Slot", width, height, 64, 20,
            true, 0, 0, false, 1, 1f);
        AddChild(_frame);
        TextureInfo icon = TextureHelper.FromGameAtlas(150);
        CompactInventoryPanel.AddOutlinedIcon(this, icon, 8, 6, 24, 24);
        AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = icon, X = 8, Y = 6, Width = 24, Height = 24,
            OutlineEnabled = false, GlowEnabled = false
        }));
        _owner.PotionBeltUpdate.Add(UpdateState);
        UpdateState();
    }

    private void UpdateState()
    {
        _frame.SetTint(_owner.HasPotionBelt
            ? CompactInventoryPanel.PanelAssetTint
            : CompactInventoryPanel.PanelAssetDimTint);
    }
}
