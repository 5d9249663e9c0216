/*
 * One item slot of an entity (the player, a vault, a bag) or a display-only slot (owner null). It
 * draws the cut-edged frame, the empty-slot placeholder, the item icon, the slot number and the
 * tier, quality, enchant and key tags, and shows the item's tooltip on hover (with the equipped
 * item of the same kind beside it, and the item's history once /itemdetails answers). An
 * interactive tile can be dragged: the release is offered first to a potion stack, then to a
 * potion storage slot, and otherwise to the tile under the pointer, which sends InvSwap and moves
 * the items locally before the server confirms. A double-click uses a consumable (UseItem) or
 * equips gear into the local player's slot of its kind (the same swap). A player's tile shows the
 * cooldown of the item it holds. Tiles on stage are kept in a shared list so FindVisibleAt can
 * hit-test them.
 */
using System;
using System.Collections.Generic;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Display;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.PotionStorage;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Networking.Structs.DataObjects;
using RenlaLio.State;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud.Inventory;

public sealed class ItemTile : Sprite
{
    private static readonly List<ItemTile> Tiles = new();
    private const int DoubleClickMs = 300;

    public readonly Entity Owner;
    public readonly byte SlotId;
    public readonly byte SlotType;
    public readonly bool Interactive;
    public readonly bool OneWay;

    private readonly int _size;
    private readonly int _iconSize;
    private readonly bool _showTooltip;
    private readonly bool _showSlotDetail;
    private readonly CutEdgeRect _frame;
    private readonly ObjectRect _placeholder;
    private readonly ObjectRect _icon;
    private readonly SimpleText _number;
    private readonly SimpleText _tier;
    private readonly SimpleText _tag;
    private readonly SimpleText _keyLevel;

    private QualityInfo? _tradeQuality;
    private EnchantInfo? _tradeEnchant;
    private bool _hasTradeDetails;
    private bool _dim;
    private EquipmentToolTip? _tooltip;
    private EquipmentToolTip? _compareTooltip;
    private ItemDetailsState.Details? _shownDetails;
    private long _detailsToken;
    private ObjectRect? _dragPreview;
    private Vector2i _dragStart;
    private bool _checkForDrag;
    private bool _dragging;
    private long _lastClickMs;

    public ItemDesc? ItemDesc { get; private set; }

    public ItemTile(
        Entity owner,
        byte slotId,
        bool interactive,
        CutEdges cutEdges,
        bool oneWay = false,
        byte slotType = 0,
        int size = 56,
        uint backgroundColor = 0x545454,
        int iconSize = 40,
        int innerSize = 42,
        int numberOffsetX = 2,
        int numberOffsetY = 3,
        int detailOffsetX = 0,
        int detailOffsetY = 0,
        int cutSize = 4,
        int placeholderSize = 40,
        int outlineThickness = 1,
        bool showSlotNumber = false,
        int? placeholderIconSize = null,
        bool showTooltip = true,
        bool showSlotDetail = true,
        bool showQuickTransfer = true)
    {
        Owner = owner;
        SlotId = slotId;
        Interactive = interactive;
        OneWay = oneWay;
        SlotType = slotType;
        _size = size;
        _iconSize = iconSize;
        _showTooltip = showTooltip;
        _showSlotDetail = showSlotDetail;
        MouseEnabled = true;

        _frame = AddChild(new CutEdgeRect(new CutEdgeConfig
        {
            Width = size,
            Height = size,
            CutX = cutSize,
            CutY = cutSize,
            Cuts = cutEdges,
            Color = backgroundColor
        }));

        // The empty-slot picture of the slot's kind, faint, only for typed slots.
        int placeholder = placeholderIconSize ?? placeholderSize;
        _placeholder = AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = ItemConstants.GetSlot(slotType),
            Width = placeholder,
            Height = placeholder,
            X = (size - placeholder) / 2 + ItemIconMetrics.GetSlotPlaceholderOffsetX(slotType, placeholder),
            Y = (size - placeholder) / 2,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
        _placeholder.Alpha = 0.3f;
        _placeholder.Visible = slotType != 0;

        _icon = AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas((ushort)0),
            Width = iconSize,
            Height = iconSize,
            X = (size - iconSize) / 2,
            Y = (size - iconSize) / 2,
            OutlineEnabled = outlineThickness > 0,
            OutlineThickness = outlineThickness,
            GlowEnabled = false
        }));
        _icon.Visible = false;

        _number = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xB8B8B8,
            OutlineThickness = 1,
            X = numberOffsetX,
            Y = numberOffsetY
        }));
        _number.Visible = showSlotNumber;

        _tier = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 1,
            X = size - 3 - detailOffsetX,
            Y = size - 2 - detailOffsetY,
            Anchor = UiAnchor.BottomRight
        }));

        _tag = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 11,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 1,
            X = size - 3 - detailOffsetX,
            Y = 2 + detailOffsetY,
            Anchor = UiAnchor.TopRight
        }));

        _keyLevel = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xC78DFF,
            OutlineThickness = 1,
            X = 3 + detailOffsetX,
            Y = size - 2 - detailOffsetY,
            Anchor = UiAnchor.BottomLeft
        }));

        // As on the potion stacks, inset 3 pixels; the channel follows the item the slot holds.
        if (owner is Player player)
            AddChild(new SlotCooldownOverlay(player, size - 6, size - 6, () => UseCooldownState.Channel(SlotId, ItemDesc?.ObjectType ?? 0)) { X = 3, Y = 3 });

        AddEventListener(Event.AddedToStage, OnAddedToStage);
        AddEventListener(Event.RemovedFromStage, OnRemovedFromStage);
        AddEventListener<MouseEvent>(MouseEvent.LeftDown, OnMouseDown);
        AddEventListener(MouseEvent.LeftClick, OnClick);
        AddEventListener<MouseEvent>(MouseEvent.MouseOver, OnMouseOver);
        AddEventListener(MouseEvent.MouseOut, HideTooltip);
    }

    /// <summary>
    /// The most recently staged visible tile under the point, or null.
    /// </summary>
    public static ItemTile? FindVisibleAt(Vector2i coords)
    {
        for (int i = Tiles.Count - 1; i >= 0; i--)
            if (Tiles[i].IsVisibleOnStage() && Tiles[i].IsInBounds(coords)) return Tiles[i];
        return null;
    }

    public void SetItem(ItemDesc? item)
    {
        bool changed = item != ItemDesc;
        ItemDesc = item;
        bool has = item != null && item.ObjectType != 0;
        _icon.Visible = has && !_dragging;
        _placeholder.Visible = !has && SlotType != 0;
        if (has)
        {
            _icon.ChangeTexture(TextureHelper.FromGameAtlas(item.ObjectType));
            _icon.X = (_size - _iconSize) / 2 + ItemIconMetrics.GetInventoryIconOffsetX(item.ObjectType, _iconSize);
        }

        _icon.ColorTransformation = _dim ? Transforms.Dark : Transforms.Default;
        RefreshDetails();
        if (changed && _tooltip != null) HideTooltip();
    }

    public void SetDim(bool dim)
    {
        if (_dim == dim) return;
        _dim = dim;
        _icon.ColorTransformation = dim ? Transforms.Dark : Transforms.Default;
    }

    public void SetTileNumber(int number) => SetTileNumber(number.ToString());

    public void SetTileNumber(string text)
    {
        _number.SetText(text ?? "");
        _number.Visible = true;
    }

    public void SetFrameStyle(ColorTransform transform) => _frame.ColorTransformation = transform;

    /// <summary>
    /// Quality and enchant given by the caller (trade offers), used instead of the owner's slot data.
    /// </summary>
    public void SetTradeDetails(QualityInfo? quality, EnchantInfo? enchant)
    {
        _hasTradeDetails = true;
        _tradeQuality = quality;
        _tradeEnchant = enchant;
        RefreshDetails();
    }

    /// <summary>
    /// A key's enchant level, shown in the lower left.
    /// </summary>
    public void SetInstanceDetails(ItemDetailsState.Details? details)
    {
        _shownDetails = details;
        _keyLevel.SetText(details != null && details.KeyEnchantLevel > 0 ? $"+{details.KeyEnchantLevel}" : "");
    }

    private QualityInfo? Quality =>
        _hasTradeDetails ? _tradeQuality :
        Owner == null ? null :
        Owner == Map.LocalPlayer ? ForgeState.GetPlayerQuality(SlotId) : ForgeState.GetContainerQuality(Owner.ObjectId, SlotId);

    private EnchantInfo? Enchant =>
        _hasTradeDetails ? _tradeEnchant :
        Owner == null ? null :
        Owner == Map.LocalPlayer ? ForgeState.GetPlayerEnchant(SlotId) : ForgeState.GetContainerEnchant(Owner.ObjectId, SlotId);

    private void RefreshDetails()
    {
        var item = ItemDesc;
        bool has = item != null && item.ObjectType != 0;
        // Tier in the lower right: UT for untiered equipment, nothing for consumables.
        _tier.SetText(has && _showSlotDetail && !item.Consumable
            ? item.Tier >= 0 ? $"T{item.Tier}" : "UT"
            : "");
        if (has && item.HasCustomRarity) _tier.SetColor(item.RarityColor);
        else _tier.SetColor(0xFFFFFFu);

        var quality = has ? Quality : null;
        var enchant = has ? Enchant : null;
        string tag = enchant != null ? enchant.Code : quality != null ? quality.Display : "";
        _tag.SetText(tag);
        _tag.SetColor(enchant != null ? 0xC78DFFu : quality?.Color ?? 0xFFFFFFu);
    }

    private string SlotKey(int slot) => Owner == Map.LocalPlayer ? $"p{slot}" : $"e{Owner.ObjectId}:{slot}";

    private bool CanDrag => Interactive && Owner != null && ItemDesc != null && ItemDesc.ObjectType != 0;

    private void OnMouseDown(MouseEvent args)
    {
        if (!CanDrag) return;
        _checkForDrag = true;
        _dragStart = MousePosition;
        Stage?.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnStageMouseUp, true);
        AddEventListener(Event.EnterFrame, OnFrameEnter);
    }

    private void OnStageMouseUp(MouseEvent args)
    {
        if (_dragging) EndDrag(args);
        else StopDragTracking();
    }

    private void OnFrameEnter()
    {
        if (_dragging && _dragPreview != null)
        {
            Vector2i position = MousePosition;
            _dragPreview.X = position.X - 20;
            _dragPreview.Y = position.Y - 20;
            return;
        }

        if (!_checkForDrag) return;
        // As for the potion stacks, a drag starts only past 3 pixels.
        Vector2i delta = MousePosition - _dragStart;
        if (MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y) <= 3f) return;
        BeginDrag();
    }

    private void BeginDrag()
    {
        _checkForDrag = false;
        _dragging = true;
        HideTooltip();
        _dragPreview = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(ItemDesc.ObjectType),
            Width = 40,
            Height = 40,
            OutlineEnabled = true,
            GlowEnabled = false
        });
        _dragPreview.SetEffects(true, false);
        // The preview lives on the game sprite so it can cross the screen.
        if (Map.GameSprite != null) Map.GameSprite.AddChild(_dragPreview);
        else Stage?.AddChild(_dragPreview);
        _dragPreview.Scale = Stage.ScreenScale;
        Vector2i position = MousePosition;
        _dragPreview.X = position.X - 20;
        _dragPreview.Y = position.Y - 20;
        _dragPreview.StartDragWithOffset<Sprite>(new Vector2i(20, 20));
        _icon.Visible = false;
    }

    private void EndDrag(MouseEvent args)
    {
        _dragging = false;
        StopDragTracking();
        RemovePreview();
        _icon.Visible = ItemDesc != null && ItemDesc.ObjectType != 0;

        if (Owner is Player && CompactPotionSlot.FindAt(args.Coords) is { } stack)
        {
            stack.TryStack(this);
            return;
        }

        if (PotionStorageSlot.FindAt(args.Coords) is { } storage)
        {
            storage.TryStore(this);
            return;
        }

        var target = FindVisibleAt(args.Coords);
        if (target != null && target != this) TrySwap(target);
    }

    /// <summary>
    /// Swaps this tile's item with the target's: refused when the target takes no input, or when
    /// either item does not fit the other slot's kind.
    /// </summary>
    public bool TrySwap(ItemTile target)
    {
        var item = ItemDesc;
        if (item == null || Owner == null || target.Owner == null || !target.Interactive || target.OneWay)
            return false;
        var other = target.ItemDesc;
        if (target.SlotType != 0 && item.SlotType != target.SlotType) return false;
        if (other != null && SlotType != 0 && other.SlotType != SlotType) return false;
        // A missing backpack leaves slots 12-19 closed.
        if (target.Owner is Player targetPlayer && !targetPlayer.HasBackPack && target.SlotId >= 12 && target.SlotId < 20)
            return false;

        var local = Map.LocalPlayer;
        var packet = BasePacket<InvSwap>.CreatePacket();
        packet.Time = (int)Map.LastGameTime.TotalMs;
        packet.Position = local != null ? new Position(local.Position.X, local.Position.Y) : new Position(0, 0);
        packet.SlotObj1 = new ObjectSlot { ObjectId = Owner.ObjectId, SlotId = SlotId, ObjectType = item.ObjectType };
        packet.SlotObj2 = new ObjectSlot { ObjectId = target.Owner.ObjectId, SlotId = target.SlotId, ObjectType = other?.ObjectType ?? 0 };
        Client.QueuePacket(packet);
        Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("inventory_move_item"));

        // The move shows at once; the server's next update of both owners settles it.
        ForgeState.SwapSlotData(SlotKey(SlotId), target.SlotKey(target.SlotId));
        if (SlotId < Owner.Equipment.Length) Owner.Equipment[SlotId] = other;
        if (target.SlotId < target.Owner.Equipment.Length) target.Owner.Equipment[target.SlotId] = item;
        SetItem(other);
        target.SetItem(item);
        Owner.InventoryUpdate.Dispatch(SlotId);
        target.Owner.InventoryUpdate.Dispatch(target.SlotId);
        if (Owner is Player p) CompactInventoryPanel.RequestRefreshAllFor(p);
        if (target.Owner is Player q && q != Owner) CompactInventoryPanel.RequestRefreshAllFor(q);
        return true;
    }

    private void OnClick()
    {
        // As on the potion storage slots, a click within 300 ms of the last one is a double-click.
        long now = Environment.TickCount64;
        bool secondClick = now - _lastClickMs <= DoubleClickMs;
        _lastClickMs = now;
        if (!secondClick || !CanDrag) return;

        var item = ItemDesc;
        if (item.Consumable || item.SlotType == ItemSlotType.Potion)
        {
            var local = Map.LocalPlayer;
            var packet = BasePacket<UseItem>.CreatePacket();
            packet.Time = (int)Map.LastGameTime.TotalMs;
            packet.SlotObject = new ObjectSlot { ObjectId = Owner.ObjectId, SlotId = SlotId, ObjectType = item.ObjectType };
            packet.ItemUsePos = local != null ? new Position(local.Position.X, local.Position.Y) : new Position(0, 0);
            packet.UseType = 1;
            Client.QueuePacket(packet);
            return;
        }

        var slot = Tiles.Find(t => t != this && t.Owner == Map.LocalPlayer && t.SlotId < 4 && t.SlotType == item.SlotType && t.IsVisibleOnStage());
        if (slot != null) TrySwap(slot);
    }

    private void StopDragTracking()
    {
        _checkForDrag = false;
        Stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnStageMouseUp, true);
        RemoveEventListener(Event.EnterFrame, OnFrameEnter);
    }

    private void RemovePreview()
    {
        if (_dragPreview == null) return;
        _dragPreview.StopDragWithoutDropCheck();
        _dragPreview.Parent?.RemoveChild(_dragPreview);
        _dragPreview = null;
    }

    private void OnMouseOver(MouseEvent args)
    {
        var item = ItemDesc;
        if (!_showTooltip || _dragging || item == null || item.ObjectType == 0) return;
        HideTooltip();

        // The item's history is asked for once per hover of an owned slot; the tooltip is rebuilt
        // when it arrives.
        if (Owner != null && _shownDetails == null)
            _detailsToken = ItemDetailsState.Request(Owner.ObjectId, SlotId, item.ObjectType);
        ShowTooltip(args.Coords);
        AddEventListener(Event.EnterFrame, WatchDetails);
    }

    private void WatchDetails()
    {
        if (_tooltip == null || _detailsToken == 0 || ItemDetailsState.Current == null ||
            ItemDetailsState.PendingToken != _detailsToken) return;
        _detailsToken = 0;
        var coords = new Vector2i(_tooltip.X, _tooltip.Y);
        RemoveTooltips();
        ShowTooltip(coords, ItemDetailsState.Current, true);
    }

    private void ShowTooltip(Vector2i coords, ItemDetailsState.Details? details = null, bool placed = false)
    {
        var item = ItemDesc;
        details ??= _shownDetails;
        bool equipped = Owner is Player && SlotId < 4;
        // The tile places its tooltips itself, so they do not follow the mouse.
        _tooltip = new EquipmentToolTip(item, Quality, Enchant, equipped, tooltipMode: false,
            showInstanceDetails: details != null, instanceDetails: details);
        int x = placed ? coords.X : coords.X + 16;
        int y = placed ? coords.Y : coords.Y + 16;
        if (!placed)
        {
            if (x + _tooltip.ToolWidth > (int)Settings.ScreenWidth - 8) x = coords.X - _tooltip.ToolWidth - 16;
            if (y + _tooltip.ToolHeight > (int)Settings.ScreenHeight - 8) y = coords.Y - _tooltip.ToolHeight - 16;
        }
        _tooltip.X = Math.Max(8, x);
        _tooltip.Y = Math.Max(8, y);
        TooltipManager.AddTooltip(_tooltip);

        // An item not worn by the local player is compared with the worn item of the same kind.
        var local = Map.LocalPlayer;
        if (local == null || equipped || item.SlotType == 0) return;
        for (int slot = 0; slot < 4 && slot < local.Equipment.Length; slot++)
        {
            var worn = local.Equipment[slot];
            if (worn == null || worn.SlotType != item.SlotType || local.Properties == null ||
                slot >= local.Properties.SlotTypes.Count || local.Properties.SlotTypes[slot] != item.SlotType) continue;
            _compareTooltip = new EquipmentToolTip(worn, ForgeState.GetPlayerQuality(slot), ForgeState.GetPlayerEnchant(slot), true, tooltipMode: false);
            int cx = _tooltip.X - _compareTooltip.ToolWidth - 8;
            if (cx < 8) cx = _tooltip.X + _tooltip.ToolWidth + 8;
            _compareTooltip.X = cx;
            _compareTooltip.Y = _tooltip.Y;
            // The manager keeps one tooltip, so the worn item's goes beside it in the same layer.
            _tooltip.Parent?.AddChild(_compareTooltip);
            break;
        }
    }

    private void RemoveTooltips()
    {
        if (_tooltip != null) TooltipManager.RemoveTooltip(_tooltip);
        _compareTooltip?.Parent?.RemoveChild(_compareTooltip);
        _tooltip = null;
        _compareTooltip = null;
    }

    private void HideTooltip()
    {
        RemoveEventListener(Event.EnterFrame, WatchDetails);
        if (_detailsToken != 0) ItemDetailsState.Invalidate(_detailsToken);
        _detailsToken = 0;
        RemoveTooltips();
    }

    private void OnAddedToStage()
    {
        if (!Tiles.Contains(this)) Tiles.Add(this);
    }

    private void OnRemovedFromStage()
    {
        Tiles.Remove(this);
        StopDragTracking();
        RemovePreview();
        _dragging = false;
        _icon.Visible = ItemDesc != null && ItemDesc.ObjectType != 0;
        HideTooltip();
    }

    private bool IsVisibleOnStage()
    {
        if (Stage is null) return false;
        for (Sprite? current = this; current is not null; current = current.Parent)
            if (!current.Visible) return false;
        return true;
    }
}
