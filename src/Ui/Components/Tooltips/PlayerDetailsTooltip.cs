/*
 * Builds a fixed-size tooltip panel for a player, showing rank, name, class, level, account id,
 * stars, guild, fame, HP and MP bars, and item slots. The constructor draws the panel once. On
 * each frame after that, it redraws only when at least 250 units of Main.GetTime have passed since
 * the last redraw. Each redraw clears every child and rebuilds the panel in Refresh. Item slots
 * come from the player's Equipment array: four slots, then eight inventory slots, then eight
 * backpack slots, which are tinted as unavailable and left empty when the player has no backpack.
 */
using System;

namespace RenlaLio.Ui.Components.Tooltips;

public sealed class PlayerDetailsTooltip : Tooltip
{
    public const int PanelWidth = 264;
    public const int InventorySlotCount = 8;
    public const int PanelHeight = 609;
    /// <summary>
    /// Both heights equal PanelHeight, so the panel's size does not depend on whether the player
    /// has a backpack.
    /// </summary>
    public const int CompactHeight = PanelHeight;
    public const int BackpackHeight = PanelHeight;
    private const int BarHeight = 24;
    private const int SlotSize = 56;
    private const int SlotGap = 4;
    /// <summary>
    /// 4*60-4 = 236 wide and (264-236)/2 = 14 from the left. Text and bars use these values so they
    /// line up with the four-slot grid.
    /// </summary>
    private const int SlotRowWidth = (SlotSize + SlotGap) * 4 - SlotGap;
    private const int SlotRowX = (PanelWidth - SlotRowWidth) / 2;
    private readonly RenlaLio.Game.Objects.Player _player;
    /// <summary>
    /// Starting at double.MinValue means the first EnterFrame check always passes, so that frame
    /// refreshes and records the time.
    /// </summary>
    private double _updated = double.MinValue;

    public PlayerDetailsTooltip(RenlaLio.Game.Objects.Player player)
        : base(PanelWidth, CalculateHeight(player.HasBackPack))
    {
        _player = player;
        // Refresh runs before the listener is added, so the tooltip has content before its first
        // frame.
        Refresh();
        AddEventListener(Alloy.UiLib.Core.Event.EnterFrame, () =>
        {
            var time = Main.GetTime();
            // Throttles redraws, because each Refresh rebuilds every child.
            if (time - _updated < 250) return;
            _updated = time;
            Refresh();
        });
    }

    /// <summary>
    /// Ignores its argument and returns PanelHeight in both cases.
    /// </summary>
    public static int CalculateHeight(bool hasBackpack) => PanelHeight;

    public static string ClassName(RenlaLio.Game.Objects.Player player)
        => RenlaLio.Assets.Libraries.ObjectLibrary.TypeToObjectProps.TryGetValue(player.Type, out var @class)
            ? @class.DisplayName : "Unknown class";
    /// <summary>
    /// Thresholds are checked from the top, so 85 gives Moderator. Below 50, the supporter rank
    /// decides: 1 is Legendary, 2 is Mythical, and anything else is Player.
    /// </summary>
    public static string RankName(RenlaLio.Game.Objects.Player player) => player.AccountRank switch
    {
        >= 100 => "Admin",
        >= 90 => "Developer",
        >= 80 => "Moderator",
        >= 50 => "Creative",
        _ => player.SupporterRank switch { 1 => "Legendary", 2 => "Mythical", _ => "Player" }
    };

    public static Alloy.UiLib.BuiltIn.ObjectRect Icon(Alloy.UiLib.Core.Sprite parent, string name, int x, int y, int width = 20, int height = 20)
        => parent.AddChild(new Alloy.UiLib.BuiltIn.ObjectRect(new Alloy.UiLib.BuiltIn.ObjectRectConfig
        {
            Texture = Utils.TextureHelper.FromUiAtlas(name),
            X = x, Y = y, Width = width, Height = height,
            OutlineEnabled = false, GlowEnabled = false
        }));

    public static void Portrait(Alloy.UiLib.Core.Sprite parent, RenlaLio.Game.Objects.Player player, int x, int y, int size)
    {
        // When the player has no displayable texture, nothing is added and the portrait area stays
        // empty.
        if (!Utils.TextureHelper.TryGetDisplayTexture(player.TextureData, out var data)) return;
        parent.AddChild(new Alloy.UiLib.BuiltIn.ObjectRect(new Alloy.UiLib.BuiltIn.ObjectRectConfig
        {
            Texture = Utils.TextureHelper.Create(data, Alloy.UiLib.Enums.TextureType.Master, true),
            X = x, Y = y, Width = size, Height = size,
            OutlineEnabled = true, GlowEnabled = false
        }));
    }

    private void Refresh()
    {
        // Clears every child, including anything added from outside, before redrawing.
        RemoveChildren(0, int.MaxValue);
        ToolHeight = CalculateHeight(_player.HasBackPack);
        // A gold plate with a darker plate inset by 2 pixels on top of it forms a 2-pixel border.
        Screens.Components.MenuUi.Plate(this, 0, 0, PanelWidth, ToolHeight, 0x8A7448, 4);
        Screens.Components.MenuUi.Plate(this, 2, 2, PanelWidth - 4, ToolHeight - 4, 0x181A1E, 3);
        Screens.Components.MenuUi.Text(this, RankName(_player), PanelWidth / 2, 9, 18, 0xE7C85A,
            Alloy.UiLib.Enums.UiAnchor.TopCenter, PanelWidth - 30);
        Screens.Components.MenuUi.Rect(this, 12, 34, PanelWidth - 24, 1, 0x5D5545);

        Portrait(this, _player, 12, 44, 36);
        Screens.Components.MenuUi.Text(this, _player.Name, 56, 42, 22, 0xF2F2F2, Alloy.UiLib.Enums.UiAnchor.TopLeft, PanelWidth - 70);
        Screens.Components.MenuUi.Text(this, $"{ClassName(_player)}  Lv {_player.Level}", 56, 69, 16, 0xB8B8BE, Alloy.UiLib.Enums.UiAnchor.TopLeft, PanelWidth - 70);
        Screens.Components.MenuUi.Text(this, $"AccID: {_player.AccountId}", SlotRowX, 94, 18, 0xE7C85A,
            Alloy.UiLib.Enums.UiAnchor.TopLeft, SlotRowWidth);
        var rankText = Screens.Components.MenuUi.Text(this, $"Rank: {_player.Stars}", SlotRowX, 128, 18, 0xD4CDD5,
            Alloy.UiLib.Enums.UiAnchor.MiddleLeft, 180);
        // The star is placed from the measured width of the rank text, so the text has to be
        // created first.
        AddChild(new Elements.FameStar(18, _player.Stars)
        {
            X = rankText.X + rankText.Width + 6,
            Y = 117
        });
        if (string.IsNullOrWhiteSpace(_player.Guild))
            Screens.Components.MenuUi.Text(this, "No guild", SlotRowX, 153, 18, 0x98929B, Alloy.UiLib.Enums.UiAnchor.MiddleLeft, 0);
        else
        {
            // Rank values outside 10–40 show the Initiate icon.
            string rank = _player.GuildRank switch { 40 => "Founder", 30 => "Leader", 20 => "Officer", 10 => "Member", _ => "Initiate" };
            Icon(this, "Guild/Rank/" + rank, SlotRowX, 145, 16, 16);
            Screens.Components.MenuUi.Text(this, _player.Guild, 38, 153, 18, 0xE3DDE4,
                Alloy.UiLib.Enums.UiAnchor.MiddleLeft, 212);
        }

        AddFameBar(170);
        AddStatusBar("HP", _player.Hp, _player.MaxHp, 200, 0xE63737);
        AddStatusBar("MP", _player.Mp, _player.MaxMp, 230, 0x0072C6);
        // Slots 0–3 form one row at y 266. Slots 4–11 form two rows from y 329. Slots 12–19 form
        // two rows from y 452 and are drawn unavailable when the player has no backpack.
        DrawItemGrid(0, 4, 266);
        DrawItemGrid(4, InventorySlotCount, 329);
        DrawItemGrid(12, 8, 452, !_player.HasBackPack);
        Screens.Components.MenuUi.Text(this, "Click for player actions", PanelWidth / 2, 585, 13, 0xAFAFB4,
            Alloy.UiLib.Enums.UiAnchor.TopCenter, PanelWidth - 24);
        // Height is set after ToolHeight so that both match the rebuilt panel.
        Height = ToolHeight;
    }

    private void AddStatusBar(string label, int current, int maximum, int y, uint color)
    {
        var bar = AddChild(new Game.Components.Hud.StatusBar(SlotRowWidth, BarHeight, color, 0x545454, 0xFFFFFF, label) { X = SlotRowX, Y = y });
        bar.UpdateAlwaysVisible(current, maximum);
    }

    private void AddFameBar(int y)
    {
        var bar = AddChild(new Game.Components.Hud.StatusBar(SlotRowWidth, BarHeight, 0xE65A00, 0x545454, 0xFFFFFF, "Fame") { X = SlotRowX, Y = y });
        bar.UpdateLabel("Base Fame");
        bar.UpdateFame(_player.CurrentFame, _player.FameGoal);
    }

    private void DrawItemGrid(int firstSlot, int count, int y, bool unavailable = false)
    {
        // Rows are at most four slots wide. For example, with count 8: rowWidth is 4*56+3*4 = 236
        // and x is 14. Slot i=5 lands in column 1, row 1, at x 74 and y+60.
        int row = Math.Min(4, count);
        int rowWidth = row * SlotSize + (row - 1) * SlotGap;
        int x = (PanelWidth - rowWidth) / 2;
        for (int i = 0; i < count; i++) DrawItemSlot(firstSlot + i, x + i % 4 * (SlotSize + SlotGap), y + i / 4 * (SlotSize + SlotGap), unavailable);
    }

    private void DrawItemSlot(int slot, int x, int y, bool unavailable)
    {
        var holder = AddChild(new Alloy.UiLib.Core.Sprite { X = x, Y = y });
        const int inset = (SlotSize - 40) / 2;
        // Four copies, shifted by one pixel and tinted black, form an outline behind the slot
        // frame.
        ReadOnlySpan<(int X, int Y)> shadowOffsets = [(-1, 0), (1, 0), (0, -1), (0, 1)];
        foreach ((int offsetX, int offsetY) in shadowOffsets)
        {
            var shadow = new Elements.NineSliceImage("Inventory/Slot", SlotSize, SlotSize)
            {
                X = offsetX, Y = offsetY
            };
            shadow.SetTint(new Alloy.UiLib.Extra.ColorTransform(0, 0, 0, 1));
            holder.AddChild(shadow);
        }
        holder.AddChild(new Elements.NineSliceImage("Inventory/Slot", SlotSize, SlotSize))
            .SetTint(unavailable
                ? Game.Components.Hud.Inventory.CompactInventoryPanel.UnavailableBackpackTint
                : Game.Components.Hud.Inventory.CompactInventoryPanel.PanelAssetDimTint);
        // Slots past the end of Equipment are treated as empty.
        var item = slot < _player.Equipment.Length ? _player.Equipment[slot] : null;
        if (unavailable || item == null || item.ObjectType == 0) return;
        holder.AddChild(new Alloy.UiLib.BuiltIn.ObjectRect(new Alloy.UiLib.BuiltIn.ObjectRectConfig
        {
            Texture = Utils.TextureHelper.FromGameAtlas(item.ObjectType),
            X = inset, Y = inset, Width = 40, Height = 40,
            OutlineEnabled = true, GlowEnabled = false
        }));
        // Items with a negative Tier get no tier label.
        if (item.Tier >= 0) Screens.Components.MenuUi.Text(holder, $"T{item.Tier}", SlotSize - 3, 40, 12, 0xEEE5EC,
            Alloy.UiLib.Enums.UiAnchor.TopRight, 0);
    }
}
