/*
 * Builds one HUD potion stack tile, for either HP or MP, and turns pointer input on it into server
 * requests. A press starts a click-or-drag check. Releasing on the tile without moving more than 3
 * pixels drinks a potion through Use. Moving further spawns a floating icon, and releasing it over
 * an empty backpack tile withdraws one potion through TryWithdrawToSlot. The withdraw paths also
 * write the item into the player's Equipment and fire InventoryUpdate, so other views redraw
 * before any reply arrives. The count label and tints follow the player's counters through
 * StatsUpdate.
 */
using System;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;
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
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud.Inventory;

/// <summary>
/// One half of the stacked potion slot: a 101×26 cut-edged tile for either HP or MP,
/// with the potion's item sprite and its stack count.
/// The whole half is the use button.
/// </summary>
public sealed class PotionSlot : Sprite
{
    /// <summary>
    /// Highest count a stack holds: TryStack refuses once the matching counter reaches it, and
    /// UpdateCount clamps the label to 0..StackLimit.
    /// </summary>
    public const int StackLimit = 10;
    public const ushort HealthPotionType = 2594;
    public const ushort MagicPotionType = 2595;
    /// <summary>
    /// Slot ids sent on the wire for the two stacks; they lie above the 0–19 Equipment indices used
    /// for the equipment and inventory tiles.
    /// </summary>
    public const byte HealthPotionSlotId = 255;
    public const byte MagicPotionSlotId = 254;

    private readonly Player _owner;
    /// <summary>
    /// True for the HP half and false for MP; the slot id, item type, count and cooldown channel (1
    /// or 2) are all chosen from this flag.
    /// </summary>
    private readonly bool _health;
    private readonly ObjectRect _icon;
    private readonly SimpleText _countText;
    private readonly CutEdgeRect _inner;

    private EquipmentToolTip _tooltip;
    private ObjectRect _dragPreview;
    private Vector2i _dragStart;
    private Vector2i _dragPreviewOffset;
    private bool _checkForDrag;
    /// <summary>
    /// _dragging makes the tile's own LeftUp ignore the release, so only the stage handler resolves
    /// a drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Set only by a press on this tile with a nonzero count, so a release that began elsewhere
    /// does not drink.
    /// </summary>
    private bool _clickStarted;

    public byte SlotId => _health ? HealthPotionSlotId : MagicPotionSlotId;
    public ushort ItemType => _health ? HealthPotionType : MagicPotionType;
    /// <summary>
    /// Read from the player on every access, so it always reflects the latest counter.
    /// </summary>
    public int Count => _health ? _owner.HealthStackCount : _owner.MagicStackCount;

    /// <summary>
    /// A null item gives a null ObjectType, which matches neither constant, so the result is false.
    /// </summary>
    public static bool IsStackPotion(ItemDesc item)
        => item?.ObjectType is HealthPotionType or MagicPotionType;

    /// <summary>Stack the wire item in this slot into the matching stack slot (no item swap).</summary>
    public static bool TryStack(Player owner, bool health, ItemTile source)
    {
        if (owner == null || source?.ItemDesc == null) return false;
        ushort type = health ? HealthPotionType : MagicPotionType;
        int count = health ? owner.HealthStackCount : owner.MagicStackCount;
        // Refuses a potion of the other kind or a full stack; for example, an HP stack at 10
        // rejects another HP potion.
        if (source.ItemDesc.ObjectType != type || count >= StackLimit) return false;

        // Only a packet and a sound come out of this path; no local Equipment or counter is
        // changed here.
        var packet = BasePacket<InvSwap>.CreatePacket();
        packet.Time = (int)Map.LastGameTime.TotalMs;
        // The position is taken from Map.LocalPlayer rather than from owner.
        packet.Position = new Position(Map.LocalPlayer.Position.X, Map.LocalPlayer.Position.Y);
        packet.SlotObj1 = new ObjectSlot
        {
            ObjectId = source.Owner.ObjectId,
            SlotId = source.SlotId,
            ObjectType = source.ItemDesc.ObjectType
        };
        packet.SlotObj2 = new ObjectSlot
        {
            ObjectId = owner.ObjectId,
            SlotId = health ? HealthPotionSlotId : MagicPotionSlotId,
            ObjectType = type
        };
        Networking.Client.QueuePacket(packet);
        PlayInventoryMoveSound();
        return true;
    }

    public PotionSlot(Player owner, bool health)
    {
        _owner = owner;
        _health = health;
        MouseEnabled = true;

        // Outer 101×26 frame. The inner fill is inset 3 px on each side (95×20), and the cooldown
        // overlay below covers that same 95×20 area.
        var frame = new CutEdgeRect(new CutEdgeConfig
        {
            Width = 101,
            Height = 26,
            CutX = 4,
            CutY = 4,
            Cuts = (CutEdges)(health ? 18u : 12u),
            Color = 0x4B5057
        });
        AddChild(frame);

        _inner = new CutEdgeRect(new CutEdgeConfig
        {
            Width = 95,
            Height = 20,
            CutX = 3,
            CutY = 3,
            Cuts = (CutEdges)(health ? 18u : 12u),
            Color = health ? 0x35272Au : 0x242F3Au
        });
        _inner.X = 3;
        _inner.Y = 3;
        AddChild(_inner);

        _icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(ItemType),
            Width = 26,
            Height = 26,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        _icon.X = 3;
        AddChild(_icon);

        // The label starts at X 31, just right of the 26-wide icon placed at X 3.
        var letter = new SimpleText(new TextConfig
        {
            Text = health ? "HP" : "MP",
            FontSize = 11,
            FontType = FontType.Bold,
            Color = health ? 0xFF8A92u : 0x79C8FFu,
            OutlineThickness = 1f,
            X = 31,
            Y = 13,
            Anchor = UiAnchor.CenterLeft,
            MaxWidth = 24
        });
        AddChild(letter);

        // The placeholder text is replaced by UpdateCount at the end of the constructor. The text
        // is right-anchored at X 92, inside the inner fill.
        _countText = new SimpleText(new TextConfig
        {
            Text = "0/10",
            FontSize = 13,
            FontType = FontType.Bold,
            Color = 0x9AA2ACu,
            OutlineThickness = 1f,
            X = 92,
            Y = 13,
            Anchor = UiAnchor.CenterRight,
            MaxWidth = 38
        });
        AddChild(_countText);

        // Channel 1 for HP and 2 for MP, the same channels Use requests, so the sweep shows the
        // wait after a drink.
        AddChild(new SlotCooldownOverlay(owner, 95, 20, () => health ? 1 : 2)
        {
            X = 3,
            Y = 3
        });

        AddEventListener(Event.AddedToStage, OnAddedToStage);
        AddEventListener(Event.RemovedFromStage, OnRemovedFromStage);
        AddEventListener<MouseEvent>(MouseEvent.LeftDown, OnMouseDown);
        AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnMouseUp);
        AddEventListener<MouseEvent>(MouseEvent.MouseOver, OnMouseOver);
        AddEventListener(MouseEvent.MouseOut, OnMouseOut);
        // Initial paint, so the counts show before any stats update arrives.
        UpdateCount();
    }

    public bool TryStack(ItemTile source) => TryStack(_owner, _health, source);

    /// <summary>Drink this slot's potion: send UseItem (type 1) for the player.</summary>
    public static void Use(Player player, bool health)
    {
        if (player == null)
            return;
        int count = health ? player.HealthStackCount : player.MagicStackCount;
        if (count <= 0)
            return;
        // Sickness blocks only the HP drink; the MP drink is still allowed.
        if (health && player.HasConditionEffect(ConditionEffects.Sick))
            return;
        // The packet is sent only when Request returns true for this channel at the current game
        // time. The local count is not lowered here; the label changes only when StatsUpdate
        // fires.
        if (!player.Cooldowns.Request(health ? 1 : 2, Main.GameTime.TotalMs))
            return;
        byte slotId = health ? HealthPotionSlotId : MagicPotionSlotId;
        ushort type = health ? HealthPotionType : MagicPotionType;
        var packet = BasePacket<UseItem>.CreatePacket();
        packet.Time = (int)Map.LastGameTime.TotalMs;
        packet.SlotObject = new ObjectSlot { ObjectId = player.ObjectId, SlotId = slotId, ObjectType = type };
        packet.ItemUsePos = new Position(player.Position.X, player.Position.Y);
        packet.UseType = 1;
        Networking.Client.QueuePacket(packet);
    }

    /// <summary>
    /// Move one potion from this stack into the first free backpack inventory slot (empty inventory, no replace).
    /// </summary>
    public static bool WithdrawToInventory(Player player, bool health)
    {
        if (player == null)
            return false;

        int count = health ? player.HealthStackCount : player.MagicStackCount;
        if (count <= 0)
            return false;

        // The first empty slot from 4 upward is used; -1 means all are full, and the method aborts
        // before anything is sent.
        int destSlot = FindFirstFreeInventorySlot(player);
        if (destSlot < 0)
            return false;

        ushort type = health ? HealthPotionType : MagicPotionType;
        // desc is needed both for the packet and for the local Equipment write, so a missing
        // library entry aborts the whole move.
        if (!ObjectLibrary.TypeToItem.TryGetValue(type, out ItemDesc desc))
            return false;

        var packet = BasePacket<InvSwap>.CreatePacket();
        packet.Time = (int)Map.LastGameTime.TotalMs;
        packet.Position = new Position(player.Position.X, player.Position.Y);
        packet.SlotObj1 = new ObjectSlot
        {
            ObjectId = player.ObjectId,
            SlotId = health ? HealthPotionSlotId : MagicPotionSlotId,
            ObjectType = desc.ObjectType
        };
        // The destination is sent with type 0; it is only ever a slot just found empty.
        packet.SlotObj2 = new ObjectSlot
        {
            ObjectId = player.ObjectId,
            SlotId = (byte)destSlot,
            ObjectType = 0
        };
        Networking.Client.QueuePacket(packet);
        PlayInventoryMoveSound();

        // Local update right after queueing: the potion goes into Equipment, and InventoryUpdate
        // lets listeners such as StorageInventoryPanel redraw at once. The stack counter is left
        // unchanged.
        player.Equipment[destSlot] = desc;
        player.InventoryUpdate.Dispatch(destSlot);
        CompactInventoryPanel.RequestRefreshAllFor(player);
        return true;
    }

    /// <summary>Drop one potion from this stack onto a valid backpack inventory slot.</summary>
    public static bool TryWithdrawToSlot(Player player, bool health, ItemTile target)
    {
        // The drop must land on one of this player's own tiles, and that tile must accept input.
        if (player == null || target == null || target.Owner != player)
            return false;
        if (!target.Interactive || target.OneWay)
            return false;

        // Slots 0–3 are equipment, so the valid range is 4–11, or 4–19 with a backpack. For
        // example, slot 12 without a backpack gives 12 >= 12, and the drop is refused.
        int inventoryLength = player.HasBackPack ? 20 : 12;
        if (target.SlotType != 0 ||
            target.SlotId < 4 ||
            target.SlotId >= inventoryLength ||
            target.ItemDesc != null)
        {
            return false;
        }

        int count = health ? player.HealthStackCount : player.MagicStackCount;
        if (count <= 0)
            return false;

        ushort type = health ? HealthPotionType : MagicPotionType;
        if (!ObjectLibrary.TypeToItem.TryGetValue(type, out ItemDesc desc))
            return false;

        var packet = BasePacket<InvSwap>.CreatePacket();
        packet.Time = (int)Map.LastGameTime.TotalMs;
        packet.Position = new Position(player.Position.X, player.Position.Y);
        packet.SlotObj1 = new ObjectSlot
        {
            ObjectId = player.ObjectId,
            SlotId = health ? HealthPotionSlotId : MagicPotionSlotId,
            ObjectType = desc.ObjectType
        };
        packet.SlotObj2 = new ObjectSlot
        {
            ObjectId = player.ObjectId,
            SlotId = target.SlotId,
            ObjectType = 0
        };
        Networking.Client.QueuePacket(packet);
        PlayInventoryMoveSound();

        player.Equipment[target.SlotId] = desc;
        // Unlike WithdrawToInventory, the tile dropped on is also updated directly.
        target.SetItem(desc);
        player.InventoryUpdate.Dispatch(target.SlotId);
        CompactInventoryPanel.RequestRefreshAllFor(player);
        return true;
    }

    private void OnMouseDown(MouseEvent args)
    {
        // An empty stack neither drinks nor drags.
        if (Count <= 0)
            return;

        _clickStarted = true;
        _checkForDrag = true;
        _dragStart = MousePosition;

        // Also listens on the stage, so a release away from the tile is still seen.
        Stage?.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnStageMouseUp, true);
        AddEventListener(Event.EnterFrame, OnFrameEnter);
    }

    private void OnMouseUp(MouseEvent args)
    {
        // A release is ignored during a drag, which EndDrag handles, or when the press did not
        // start here.
        if (!_clickStarted || _dragging)
            return;

        StopDragTracking();
        _clickStarted = false;
        Use(_owner, _health);
    }

    private void OnStageMouseUp(MouseEvent args)
    {
        // A drag release goes on to a drop attempt; any other release off the tile ends tracking
        // (a release on the tile is OnMouseUp's).
        if (_dragging)
            EndDrag(args);
        else if (!IsInBounds(args.Coords))
        {
            StopDragTracking();
            _clickStarted = false;
        }
    }

    private void OnFrameEnter()
    {
        // During a drag the preview follows the pointer. The 16,16 offset keeps the 32×32 icon
        // centred under it.
        if (_dragging && _dragPreview != null)
        {
            Vector2i currentPos = MousePosition;
            _dragPreview.X = currentPos.X - _dragPreviewOffset.X;
            _dragPreview.Y = currentPos.Y - _dragPreviewOffset.Y;
            return;
        }

        if (!_checkForDrag)
            return;

        // A drag starts only past 3 px. For example, a move of (2,2) is about 2.83 and stays a
        // click, while (3,1) is about 3.16 and starts a drag.
        Vector2i delta = MousePosition - _dragStart;
        float distance = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        if (distance <= 3f)
            return;

        BeginDrag();
    }

    private void BeginDrag()
    {
        _checkForDrag = false;
        _dragging = true;
        // Removes any tooltip, so it does not stay over the moving icon.
        OnMouseOut();

        _dragPreview = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(ItemType),
            Width = 32,
            Height = 32,
            OutlineEnabled = true,
            GlowEnabled = false
        });
        _dragPreview.SetEffects(true, false);
        // The preview is added to the game sprite rather than this tile, so it can cross the
        // screen; it must be removed explicitly in EndDrag or OnRemovedFromStage.
        Map.GameSprite.AddChild(_dragPreview);
        _dragPreview.Scale = Stage.ScreenScale;
        _dragPreviewOffset = new Vector2i(16, 16);

        Vector2i mousePos = MousePosition;
        _dragPreview.X = mousePos.X - _dragPreviewOffset.X;
        _dragPreview.Y = mousePos.Y - _dragPreviewOffset.Y;

        _dragPreview.StartDragWithOffset<Sprite>(_dragPreviewOffset);
    }

    private void EndDrag(MouseEvent args)
    {
        _dragging = false;
        _clickStarted = false;
        StopDragTracking();

        if (_dragPreview != null)
        {
            // The library drop check is skipped, because the drop is resolved below from the tile
            // under the release point.
            _dragPreview.StopDragWithoutDropCheck();
            _dragPreview.Parent?.RemoveChild(_dragPreview);
            _dragPreview = null;
        }

        _icon.Visible = true;
        ItemTile target = ItemTile.FindVisibleAt(args.Coords);
        // A null or unsuitable target is refused by TryWithdrawToSlot's guards, so the drop does
        // nothing.
        TryWithdrawToSlot(_owner, _health, target);
    }

    private void StopDragTracking()
    {
        _checkForDrag = false;
        Stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnStageMouseUp, true);
        RemoveEventListener(Event.EnterFrame, OnFrameEnter);
    }

    private static void PlayInventoryMoveSound()
    {
        Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("inventory_move_item"));
    }

    private void OnAddedToStage()
    {
        _owner.StatsUpdate.Add(UpdateCount);
        UpdateCount();
    }

    private void OnRemovedFromStage()
    {
        // Tears down any drag in progress, so no stage listener, frame listener, floating preview
        // or tooltip outlives the tile.
        _owner.StatsUpdate.Remove(UpdateCount);
        StopDragTracking();
        if (_dragPreview != null)
        {
            _dragPreview.StopDragWithoutDropCheck();
            _dragPreview.Parent?.RemoveChild(_dragPreview);
            _dragPreview = null;
        }
        _dragging = false;
        _clickStarted = false;
        _icon.Visible = true;
        OnMouseOut();
    }

    /// <summary>First free backpack slot (4–11 base, 12–19 with backpack). Active inventory only; no auto-swap.</summary>
    private static int FindFirstFreeInventorySlot(Player player)
    {
        int inventorySize = player.HasBackPack ? 20 : 12;
        // Starts at 4 to skip the equipment slots 0–3.
        for (int i = 4; i < inventorySize; i++)
        {
            if (player.Equipment[i] == null)
                return i;
        }

        return -1;
    }

    private void UpdateCount()
    {
        // For example, a counter of 12 shows 10/10, and a negative counter shows 0/10.
        int count = System.Math.Clamp(Count, 0, StackLimit);
        _countText.SetText($"{count}/{StackLimit}");
        _countText.SetColor(count > 0 ? 0xFFFFFFu : 0x7D858Fu, 1f);
        // At zero the text greys, the icon darkens and the fill switches to its empty shade.
        _icon.ColorTransformation = count > 0 ? Transforms.Default : Transforms.Dark;
        _inner.SetColor(_health
            ? (count > 0 ? 0x452B30u : 0x2A2729u)
            : (count > 0 ? 0x263B4Du : 0x25292Du), 1f);
    }

    private void OnMouseOver(MouseEvent args)
    {
        // Without a library entry for the type, no tooltip is shown.
        if (!ObjectLibrary.TypeToItem.TryGetValue(ItemType, out ItemDesc desc))
            return;
        _tooltip = new EquipmentToolTip(desc);
        // The tooltip goes 16 px below-right of the pointer. It flips left or up when it would
        // come within 8 px of the screen edge, then is kept at least 8 px from the top-left
        // corner. Example: with a pointer at x 1200, a screen 1280 wide and a tooltip 200 wide,
        // 1216+200 > 1272, so x becomes 1200−200−16 = 984.
        int x = args.Coords.X + 16;
        int y = args.Coords.Y + 16;
        if (x + _tooltip.ToolWidth > (int)Settings.ScreenWidth - 8)
            x = args.Coords.X - _tooltip.ToolWidth - 16;
        if (y + _tooltip.ToolHeight > (int)Settings.ScreenHeight - 8)
            y = args.Coords.Y - _tooltip.ToolHeight - 16;
        _tooltip.X = System.Math.Max(8, x);
        _tooltip.Y = System.Math.Max(8, y);
        TooltipManager.AddTooltip(_tooltip);
    }

    private void OnMouseOut()
    {
        // Only a tooltip this tile added is removed, so repeated calls are harmless.
        if (_tooltip == null)
            return;
        TooltipManager.RemoveTooltip(_tooltip);
        _tooltip = null;
    }
}
