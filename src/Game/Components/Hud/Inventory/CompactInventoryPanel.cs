/*
 * Builds a compact HUD panel over one player's Equipment array: a top row of four equipped tiles
 * (slots 0–3), a row of six mode buttons, a shared content area and a potion row. The content area
 * stacks four layers: inventory (slots 4–11), backpack (12–19), stats and talismans (20–27). Only
 * the layer that matches the current mode is visible. Player update events drive per-slot and stat
 * refreshes. A static list of live panels and a static set of pending owners let other code queue
 * a full refresh, which runs on the next frame. The constructor subscribes to those events and the
 * removed-from-stage handler unsubscribes. ActiveInventorySlotOffset is static, so the last mode
 * switch on any panel decides its value.
 */
using System;
using System.Collections.Generic;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Game.Objects;
using RenlaLio.Utils;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Tooltips;

namespace RenlaLio.Game.Components.Hud.Inventory;

public sealed class CompactInventoryPanel : Sprite
{
    public const int PanelWidth = 286;
    /// <summary>
    /// Traced through the constants below: PotionY is 240, so the height is 240 + 36 + 26 = 302
    /// pixels.
    /// </summary>
    public const int PanelHeight = PotionY + PotionSlotHeight + ContentBottomInset;
    public const int ContentTopInset = 20;
    private const int SlotSize = 56;
    private const int SlotGap = 4;
    private const int SlotRowWidth = SlotSize * 4 + SlotGap * 3;
    /// <summary>
    /// Four 56-pixel slots with three 4-pixel gaps give 236. The button row, stats background and
    /// potion row all take this width.
    /// </summary>
    private const int InventoryBlockWidth = SlotSize * 4 + SlotGap * 3;
    private const int InventoryBlockHeight = SlotSize * 2 + SlotGap;
    private const int ButtonSize = 36;
    /// <summary>
    /// (236 - 8) / 3 = 76 pixels per potion slot, so three slots plus two gaps fill the full 236
    /// again.
    /// </summary>
    public const int PotionSlotWidth = (InventoryBlockWidth - PotionSlotGap * 2) / 3;
    public const int PotionSlotHeight = 36;
    private const int PotionSlotGap = 4;
    private const int PotionRowWidth = PotionSlotWidth * 3 + PotionSlotGap * 2;
    private const int Padding = 20;
    /// <summary>
    /// Vertical stack from the constants: equipped row at 20, buttons at 80, layers at 120, potions
    /// at 240.
    /// </summary>
    private const int ButtonY = ContentTopInset + SlotSize + SlotGap;
    private const int InventoryY = ButtonY + ButtonSize + SlotGap;
    public const int PotionY = InventoryY + InventoryBlockHeight + SlotGap;
    public const int ContentRightInset = 25;
    public const int ContentBottomInset = 26;
    /// <summary>
    /// Panels that have been built and not yet removed. RefreshAllFor also drops any entry whose
    /// Stage is null while it walks the list.
    /// </summary>
    private static readonly List<CompactInventoryPanel> Panels = new List<CompactInventoryPanel>();
    /// <summary>
    /// Owners whose panels should fully refresh. Entries are consumed in OnFrameEnter, so repeated
    /// requests within one frame collapse into one refresh.
    /// </summary>
    private static readonly HashSet<Player> PendingRefreshOwners = new HashSet<Player>();
    internal static readonly ColorTransform PanelAssetTint = new ColorTransform(0.56f, 0.56f, 0.56f, 1f);
    internal static readonly ColorTransform PanelAssetDimTint = new ColorTransform(0.36f, 0.36f, 0.36f, 1f);
    internal static readonly ColorTransform UnavailableBackpackTint = new ColorTransform(0.95f, 0.25f, 0.25f, 1f);
    private static readonly ColorTransform ActiveButtonTint = new ColorTransform(0.34f, 0.34f, 0.34f, 1f);
    private static readonly ColorTransform ButtonHoverTint = new ColorTransform(0.72f, 0.72f, 0.72f, 1f);
    private static readonly ColorTransform ButtonPressedTint = new ColorTransform(0.42f, 0.42f, 0.42f, 1f);
    private static readonly ColorTransform LockedButtonTint = new ColorTransform(0.95f, 0.25f, 0.25f, 1f);
    /// <summary>
    /// False only in the stats and talisman modes, where the offset is -1.
    /// </summary>
    public static bool HasActiveInventorySlots => ActiveInventorySlotOffset >= 0;
    /// <summary>
    /// Index of the first Equipment slot shown by the visible grid: 4 for inventory, 12 for
    /// backpack, -1 otherwise. It starts at 4 to match the default Inventory mode.
    /// </summary>
    public static int ActiveInventorySlotOffset { get; private set; } = 4;

    private readonly Player _owner;
    private readonly ItemTile[] _equipTiles = new ItemTile[4];
    private readonly ItemTile[] _inventoryTiles = new ItemTile[8];
    private readonly ItemTile[] _backpackTiles = new ItemTile[8];
    private readonly ItemTile[] _talismanTiles = new ItemTile[8];
    private readonly Sprite _inventoryLayer = new Sprite();
    private readonly Sprite _backpackLayer = new Sprite();
    private readonly Sprite _statsLayer = new Sprite();
    private readonly Sprite _talismanLayer = new Sprite();
    private readonly SimpleText[] _statValueTexts = new SimpleText[9];
    private readonly Sprite[] _statCells = new Sprite[9];
    private readonly CompactPotionSlot _healthPotion;
    private readonly CompactPotionSlot _magicPotion;
    /// <summary>
    /// Indexed by button: 0 bag, 1 backpack, 2 talismans, 3 stats, 4 tree, 5 exaltations. The lock
    /// and active checks below rely on this order.
    /// </summary>
    private readonly NineSliceImage[] _modeButtonFrames = new NineSliceImage[6];
    private readonly Sprite[] _modeButtons = new Sprite[6];
    private readonly bool _lockWindowButtons;
    private readonly bool _lightweightWindowMode;
    private bool _nexusButtonsAvailable;
    private PlayerStatTooltip _statTooltip;
    private PanelMode _mode;

    /// <summary>
    /// Every tile reads _owner.Equipment while it is built, so the builders must run after _owner
    /// is set. Event subscriptions come after all tiles exist, so a handler never finds an empty
    /// tile array.
    /// </summary>
    public CompactInventoryPanel(Player owner, bool lockWindowButtons = false, bool lightweightWindowMode = false)
    {
        _owner = owner;
        _lockWindowButtons = lockWindowButtons;
        _lightweightWindowMode = lightweightWindowMode;
        MouseEnabled = true;
        Panels.Add(this);
        BuildEquippedSlots();
        BuildModeButtons();
        BuildInventorySlots();
        BuildStatsLayer();
        BuildTalismanLayer();
        // Centres the 236-pixel potion row: (286 - 236) / 2 = 25. The three slots then sit at x
        // 25, 105 and 185.
        int potionRowX = CenterPixelWidth(InventoryBlockWidth);
        _healthPotion = new CompactPotionSlot(_owner, true, PotionSlotWidth, PotionSlotHeight)
        {
            X = potionRowX,
            Y = PotionY
        };
        _magicPotion = new CompactPotionSlot(_owner, false, PotionSlotWidth, PotionSlotHeight)
        {
            X = potionRowX + PotionSlotWidth + PotionSlotGap,
            Y = PotionY
        };
        var consumableSlot = new CompactConsumableSlot(_owner, PotionSlotWidth, PotionSlotHeight)
        {
            X = potionRowX + (PotionSlotWidth + PotionSlotGap) * 2,
            Y = PotionY
        };
        AddChild(_healthPotion);
        AddChild(_magicPotion);
        AddChild(consumableSlot);

        _owner.InventoryUpdate!.Add(OnInventoryChange);
        _owner.StatsUpdate!.Add(RefreshStats);
        _owner.BackpackUpdate!.Add(OnBackpackUpdate);
        _owner.PotionBeltUpdate!.Add(UpdatePotionSlots);
        // Cached so OnFrameEnter can tell when the nexus state changes and re-tint the window
        // buttons only then.
        _nexusButtonsAvailable = GameSprite.IsNexus();
        // Status requests are sent only for full panels opened in the nexus, the only place where
        // buttons 4 and 5 can be unlocked.
        if (!_lightweightWindowMode && _nexusButtonsAvailable)
        {
            RenlaLio.Game.Components.SkillTree.SkillTreeState.RequestStatus();
            RenlaLio.Game.Components.Exaltations.ExaltationState.RequestStatus();
        }
        AddEventListener(Alloy.UiLib.Core.Event.EnterFrame, OnFrameEnter);
        AddEventListener(Alloy.UiLib.Core.Event.RemovedFromStage, OnRemovedFromStage);
        // _mode still holds its default, Inventory, so this makes only the inventory layer visible
        // at start.
        RefreshMode();
        UpdatePotionSlots();
    }

    /// <summary>
    /// Defers the work: the refresh runs on the next EnterFrame of a live panel for this owner. A
    /// null owner is ignored.
    /// </summary>
    public static void RequestRefreshAllFor(Player owner)
    {
        if (owner != null)
            PendingRefreshOwners.Add(owner);
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip the next entry. Panels that are off stage
    /// are pruned and are not refreshed.
    /// </summary>
    public static void RefreshAllFor(Player owner)
    {
        if (owner == null) return;

        for (int i = Panels.Count - 1; i >= 0; i--)
        {
            CompactInventoryPanel panel = Panels[i];
            if (panel.Stage == null)
            {
                Panels.RemoveAt(i);
                continue;
            }
            if (panel._owner == owner)
                panel.RefreshAll();
        }
    }

    /// <summary>
    /// Each tile array maps to a fixed Equipment range: equipped i, inventory 4+i, backpack 12+i,
    /// talisman 20+i. Any tile whose slot lies past the end of Equipment is left as it is.
    /// </summary>
    public void RefreshAll()
    {
        for (int i = 0; i < _equipTiles.Length; i++)
        {
            if (_equipTiles[i] != null && i < _owner.Equipment.Length)
                _equipTiles[i].SetItem(_owner.Equipment[i]);
        }

        for (int i = 0; i < _inventoryTiles.Length; i++)
        {
            int oi = 4 + i;
            if (_inventoryTiles[i] != null && oi < _owner.Equipment.Length)
                _inventoryTiles[i].SetItem(_owner.Equipment[oi]);
        }

        for (int i = 0; i < _backpackTiles.Length; i++)
        {
            int oi = 12 + i;
            if (_backpackTiles[i] != null && oi < _owner.Equipment.Length)
                _backpackTiles[i].SetItem(_owner.Equipment[oi]);
        }

        for (int i = 0; i < _talismanTiles.Length; i++)
        {
            int oi = 20 + i;
            if (_talismanTiles[i] != null && oi < _owner.Equipment.Length)
                _talismanTiles[i].SetItem(_owner.Equipment[oi]);
        }

        RefreshStats();
        RefreshMode();
        UpdatePotionSlots();
    }

    /// <summary>
    /// Equip tile 1 is dimmed while current MP is below the minimum that AbilityManaPreview reports
    /// for its item. Empty tiles and tiles holding object type 0 keep their state.
    /// </summary>
    public void UpdateAbilitySlot()
    {
        ItemTile tile = _equipTiles[1];
        if (tile.ItemDesc == null || tile.ItemDesc.ObjectType == 0)
            return;

        int required = AbilityManaPreview.RequiredMinimum(_owner, tile.ItemDesc);
        tile.SetDim(_owner.Mp < required);
    }

    public void ToggleInventoryBackpack()
    {
        CycleInventoryMode();
    }

    /// <summary>
    /// Lightweight panels only alternate between inventory and backpack. Full panels cycle
    /// Inventory → Backpack → Talismans → Inventory, skipping Backpack when the player has none.
    /// Stats mode falls to the default case and returns to Inventory.
    /// </summary>
    public void CycleInventoryMode()
    {
        if (_lightweightWindowMode)
        {
            if (_mode == PanelMode.Inventory && _owner.HasBackPack)
                ShowBackpack();
            else
                ShowInventory();

            return;
        }

        switch (_mode)
        {
            case PanelMode.Inventory:
                if (_owner.HasBackPack)
                    ShowBackpack();
                else
                    ShowTalismans();
                break;
            case PanelMode.Backpack:
                ShowTalismans();
                break;
            default:
                ShowInventory();
                break;
        }
    }

    private void BuildEquippedSlots()
    {
        for (byte i = 0; i < 4; i++)
        {
            // The slot type for each equipped tile comes from the owner's SlotTypes in the same
            // position.
            ItemTile tile = CreateTile(i, (byte)_owner.Properties.SlotTypes[i]);
            // CenterRow(4, 56) is 25, so the tiles sit at x 25, 85, 145 and 205.
            tile.X = CenterRow(4, SlotSize) + i * (SlotSize + SlotGap);
            tile.Y = ContentTopInset;
            AddChild(tile);
            _equipTiles[i] = tile;
        }
    }

    private void BuildModeButtons()
    {
        AddModeButton(0, "Inventory/BagIcon", 0, ShowInventory, true);
        AddModeButton(1, "Inventory/BackpackIcon", 0, ShowBackpack, true);
        AddModeButton(2, "Inventory/TalismanIcon", 0, ShowTalismans, true);
        AddModeButton(3, "Inventory/StatIcon", 0, ShowStats, true);
        // The null-conditional calls do nothing when no GameSprite exists.
        AddModeButton(4, "Inventory/TreeIcon", 0, () => Game.Map.GameSprite?.ToggleTechTree(), true);
        AddModeButton(5, "Hud/Exaltations", 0, () => Game.Map.GameSprite?.ToggleExaltations(), true);
    }

    /// <summary>
    /// Each button keeps its own pressed flag and icon position in the closures below. Its x is 25
    /// + index × 40, so six 36-pixel buttons end exactly at the right edge of the 236-pixel block.
    /// </summary>
    private void AddModeButton(int index, string atlas, int textureIndex, Action onClick, bool useUiAtlas = false)
    {
        int iconX = 9;
        int iconY = 9;
        bool pressed = false;
        var button = new Sprite
        {
            X = CenterPixelWidth(InventoryBlockWidth) + index * (ButtonSize + SlotGap),
            Y = ButtonY,
            MouseEnabled = true
        };
        _modeButtons[index] = button;

        var frame = new NineSliceImage("Inventory/Slot", ButtonSize, ButtonSize, 64, 20, true);
        frame.SetTint(PanelAssetTint);
        _modeButtonFrames[index] = frame;
        button.AddChild(frame);

        TextureInfo texture = useUiAtlas
            ? TextureHelper.FromUiAtlas(atlas, textureIndex)
            : TextureHelper.FromGameAtlas(atlas, textureIndex);
        // Black copies of the icon offset by one pixel go in first, so the real icon added next is
        // drawn over them as an outline.
        AddOutlinedIcon(button, texture, iconX, iconY, 18, 18);

        var icon = new ObjectRect(new()
        {
            Texture = texture,
            X = iconX,
            Y = iconY,
            Width = 18,
            Height = 18,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        button.AddChild(icon);
        button.AddEventListener(MouseEvent.MouseOver, () =>
        {
            // While pressed the tint is left alone. Locked buttons keep their locked tint instead
            // of showing the hover tint.
            if (!pressed)
                frame.SetTint(IsModeButtonLocked(index) ? GetModeButtonTint(index) : ButtonHoverTint);
        });

        button.AddEventListener(MouseEvent.MouseOut, () =>
        {
            // Leaving the button cancels a press, so a release outside it does not leave the icon
            // shifted.
            pressed = false;
            icon.X = iconX;
            icon.Y = iconY;
            frame.SetTint(GetModeButtonTint(index));
        });

        button.AddEventListener(MouseEvent.LeftDown, () =>
        {
            // Locked buttons ignore presses, so they never take the pressed look.
            if (IsModeButtonLocked(index)) return;
            pressed = true;
            // The icon shifts one pixel down and right to look pushed in, and LeftUp or MouseOut
            // moves it back.
            icon.X = iconX + 1;
            icon.Y = iconY + 1;
            frame.SetTint(ButtonPressedTint);
        });

        button.AddEventListener(MouseEvent.LeftUp, () =>
        {
            pressed = false;
            icon.X = iconX;
            icon.Y = iconY;
            frame.SetTint(IsModeButtonLocked(index)
                ? GetModeButtonTint(index)
                : IsModeButtonActive(index) ? ActiveButtonTint : ButtonHoverTint);
        });

        button.AddEventListener(MouseEvent.LeftClick, () =>
        {
            // The lock is checked again on click because it can change after the press, for
            // example when leaving the nexus.
            if (!IsModeButtonLocked(index))
            {
                SoundUtils.PlayButtonClick();
                onClick?.Invoke();
            }
        });
        AddChild(button);
    }

    private void BuildInventorySlots()
    {
        _inventoryLayer.Y = InventoryY;
        _backpackLayer.Y = InventoryY;
        AddChild(_inventoryLayer);
        AddChild(_backpackLayer);

        // Inventory and backpack tiles share positions in two overlapping layers. Index i sits at
        // column i % 4 and row i / 4, so i = 5 lands at x 85, y 60. Both rows are numbered 1–8.
        for (int i = 0; i < 8; i++)
        {
            byte slot = (byte)(4 + i);
            ItemTile inventoryTile = CreateTile(slot, 0, true);
            inventoryTile.X = CenterRow(4, SlotSize) + (i % 4) * (SlotSize + SlotGap);
            inventoryTile.Y = (i / 4) * (SlotSize + SlotGap);
            inventoryTile.SetTileNumber(i + 1);
            _inventoryLayer.AddChild(inventoryTile);
            _inventoryTiles[i] = inventoryTile;

            byte backpackSlot = (byte)(12 + i);
            ItemTile backpackTile = CreateTile(backpackSlot, 0, true);
            backpackTile.X = inventoryTile.X;
            backpackTile.Y = inventoryTile.Y;
            backpackTile.SetTileNumber(i + 1);
            _backpackLayer.AddChild(backpackTile);
            _backpackTiles[i] = backpackTile;
        }
    }

    private void BuildStatsLayer()
    {
        _statsLayer.Y = InventoryY;
        AddChild(_statsLayer);
        string[] labels = { "ATK", "DEX", "SPD", "DEF", "VIT", "WIS", "CRIT", "CDMG", "LOOT" };

        var background = new NineSliceImage("Inventory/Slot", InventoryBlockWidth, InventoryBlockHeight, 64, 20, false);
        background.SetTint(PanelAssetTint);
        background.X = CenterPixelWidth(InventoryBlockWidth);
        background.Y = 0;
        _statsLayer.AddChild(background);

        for (int i = 0; i < labels.Length; i++)
        {
            // Cells fill column by column: ATK, DEX and SPD in column 0, DEF, VIT and WIS in 1,
            // CRIT, CDMG and LOOT in 2. Their x values are 39, 108 and 177, and their y values are
            // 10, 46 and 82.
            int col = i / 3;
            int row = i % 3;
            int cellX = CenterPixelWidth(InventoryBlockWidth) + 14 + col * 69;
            int cellY = 10 + row * 36;
            Sprite cell = new Sprite { X = cellX, Y = cellY };

            cell.AddChild(new SimpleText(new TextConfig
            {
                Text = labels[i],
                X = 0,
                Y = 0,
                FontSize = 12,
                FontType = FontType.Bold,
                Color = 0xB9B9B9,
                OutlineThickness = 1.0f,
                Anchor = UiAnchor.TopLeft
            }));

            SimpleText value = new SimpleText(new TextConfig
            {
                Text = "",
                X = 0,
                Y = 17,
                FontSize = 15,
                FontType = FontType.Bold,
                Color = 0xFFFFFF,
                OutlineThickness = 1.0f,
                Anchor = UiAnchor.TopLeft
            });
            cell.AddChild(value);
            _statValueTexts[i] = value;
            _statCells[i] = cell;
            AddStatTooltipHandlers(cell, i);
            _statsLayer.AddChild(cell);
        }
        // The value texts now exist, so this first call fills them instead of returning early.
        RefreshStats();
    }

    private void BuildTalismanLayer()
    {
        _talismanLayer.Y = InventoryY;
        AddChild(_talismanLayer);

        for (int i = 0; i < 8; i++)
        {
            // Talisman tiles map to Equipment 20–27 and are all given slot type 29.
            ItemTile tile = CreateTile((byte)(20 + i), 29);
            tile.X = CenterRow(4, SlotSize) + (i % 4) * (SlotSize + SlotGap);
            tile.Y = (i / 4) * (SlotSize + SlotGap);
            _talismanLayer.AddChild(tile);
            _talismanTiles[i] = tile;
        }
    }

    /// <summary>
    /// Reads _owner.Equipment[slotId] directly, so the caller must pass a slot inside the array.
    /// </summary>
    private ItemTile CreateTile(byte slotId, byte slotType = 0, bool showSlotNumber = false, bool showSlotDetail = true)
    {
        var tile = new ItemTile(
            _owner,
            slotId,
            true,
            Alloy.UiLib.Enums.CutEdges.TopRight | Alloy.UiLib.Enums.CutEdges.BottomLeft,
            false,
            slotType,
            SlotSize,
            0x545454,
            40,
            42,
            2,
            3,
            0,
            0,
            4,
            40,
            1,
            showSlotNumber,
            null,
            true,
            showSlotDetail,
            true);
        tile.SetItem(_owner.Equipment[slotId]);
        tile.SetFrameStyle(PanelAssetTint);
        return tile;
    }

    /// <summary>
    /// Builds a tile with no owner, slot or item. Only the slot type and frame style are set.
    /// </summary>
    private ItemTile CreateDisplayTile(byte slotType)
    {
        var tile = new ItemTile(
            null,
            0,
            false,
            Alloy.UiLib.Enums.CutEdges.TopRight | Alloy.UiLib.Enums.CutEdges.BottomLeft,
            false,
            slotType,
            SlotSize,
            0x545454,
            40,
            42,
            2,
            3,
            0,
            0,
            4,
            40,
            1,
            false,
            32,
            true,
            true,
            true);
        tile.SetFrameStyle(PanelAssetTint);
        return tile;
    }

    internal static void AddOutlinedIcon(Sprite parent, TextureInfo texture, int x, int y, int width, int height)
    {
        (int dx, int dy)[] offsets = { (-1, 0), (1, 0), (0, -1), (0, 1) };
        foreach ((int dx, int dy) in offsets)
        {
            var outline = new ObjectRect(new()
            {
                Texture = texture,
                X = x + dx,
                Y = y + dy,
                Width = width,
                Height = height,
                OutlineEnabled = false,
                GlowEnabled = false
            })
            {
                ColorTransformation = new ColorTransform(0f, 0f, 0f, 1f)
            };
            parent.AddChild(outline);
        }
    }

    private static int CenterRow(int count, int itemSize)
    {
        // Left x that centres count items of itemSize with SlotGap between them. For 4 × 56 this
        // gives (286 - 236) / 2 = 25.
        return (PanelWidth - (count * itemSize + (count - 1) * SlotGap)) / 2;
    }

    private static int CenterPixelWidth(int width)
    {
        return (PanelWidth - width) / 2;
    }

    private void ShowInventory()
    {
        _mode = PanelMode.Inventory;
        // The static offset is updated along with the mode, so code reading
        // ActiveInventorySlotOffset follows the most recent switch on any panel.
        ActiveInventorySlotOffset = 4;
        RefreshMode();
    }

    private void ShowBackpack()
    {
        // Without a backpack this falls back to inventory, so the backpack mode is never set while
        // the player has no backpack.
        if (!_owner.HasBackPack)
        {
            ShowInventory();
            return;
        }

        _mode = PanelMode.Backpack;
        ActiveInventorySlotOffset = 12;
        RefreshMode();
    }

    private void ShowStats()
    {
        _mode = PanelMode.Stats;
        ActiveInventorySlotOffset = -1;
        RefreshMode();
    }

    private void ShowTalismans()
    {
        _mode = PanelMode.Talismans;
        ActiveInventorySlotOffset = -1;
        RefreshMode();
    }

    private void RefreshMode()
    {
        _inventoryLayer.Visible = _mode == PanelMode.Inventory;
        // The extra HasBackPack check hides the backpack layer even if the mode was set before the
        // backpack was lost.
        _backpackLayer.Visible = _owner.HasBackPack && _mode == PanelMode.Backpack;
        _statsLayer.Visible = _mode == PanelMode.Stats;
        _talismanLayer.Visible = _mode == PanelMode.Talismans;
        RefreshModeButtonTints();
        // Stat values are refreshed on entering stats mode because the cells may have been hidden
        // while stats changed.
        if (_mode == PanelMode.Stats)
            RefreshStats();
    }

    private void RefreshModeButtonTints()
    {
        for (int i = 0; i < _modeButtonFrames.Length; i++)
        {
            _modeButtonFrames[i]?.SetTint(GetModeButtonTint(i));
            if (_modeButtons[i] != null)
                _modeButtons[i].Alpha = IsNexusWindowButtonLocked(i) ? 0.65f : 1f;
        }
    }

    /// <summary>
    /// Checked in order: outside the nexus, buttons 4 and 5 take the pressed-grey tint. Otherwise a
    /// locked button is red, the button for the current mode is dark, and any other button uses the
    /// base tint.
    /// </summary>
    private ColorTransform GetModeButtonTint(int index)
    {
        if (IsNexusWindowButtonLocked(index))
            return ButtonPressedTint;
        if (IsModeButtonLocked(index))
            return LockedButtonTint;
        return IsModeButtonActive(index) ? ActiveButtonTint : PanelAssetTint;
    }

    /// <summary>
    /// Only the four layer buttons can be active. Buttons 4 and 5 open windows and never show as
    /// active.
    /// </summary>
    private bool IsModeButtonActive(int index)
    {
        return index switch
        {
            0 => _mode == PanelMode.Inventory,
            1 => _mode == PanelMode.Backpack,
            2 => _mode == PanelMode.Talismans,
            3 => _mode == PanelMode.Stats,
            _ => false
        };
    }

    private bool IsNexusWindowButtonLocked(int index)
    {
        return index is 4 or 5 && !GameSprite.IsNexus();
    }

    private bool IsModeButtonLocked(int index)
    {
        // Backpack is locked when the player has none. Buttons 4 and 5 are locked when the panel
        // was built with lockWindowButtons or the game is outside the nexus.
        return (index == 1 && !_owner.HasBackPack) || (index is 4 or 5 && (_lockWindowButtons || !GameSprite.IsNexus()));
    }

    /// <summary>
    /// Removes the open tooltip, leaves the live list, stops frame polling and drops the four
    /// player subscriptions added in the constructor.
    /// </summary>
    private void OnRemovedFromStage()
    {
        HideStatTooltip();
        Panels.Remove(this);
        RemoveEventListener(Alloy.UiLib.Core.Event.EnterFrame, OnFrameEnter);
        _owner.InventoryUpdate!.Remove(OnInventoryChange);
        _owner.StatsUpdate!.Remove(RefreshStats);
        _owner.BackpackUpdate!.Remove(OnBackpackUpdate);
        _owner.PotionBeltUpdate!.Remove(UpdatePotionSlots);
    }

    /// <summary>
    /// Polls the nexus state every frame, because nothing else in this class re-tints the window
    /// buttons when it changes.
    /// </summary>
    private void OnFrameEnter()
    {
        bool nexus = GameSprite.IsNexus();
        if (_nexusButtonsAvailable != nexus)
        {
            _nexusButtonsAvailable = nexus;
            RefreshModeButtonTints();
        }

        // Remove returns true for the first panel of this owner to see the request. That panel
        // refreshes every live panel of the owner, so each request is applied once.
        if (!PendingRefreshOwners.Remove(_owner))
            return;

        RefreshAllFor(_owner);
    }

    private void OnBackpackUpdate()
    {
        // When the backpack disappears while its layer is shown, the mode falls back to Inventory
        // so a visible layer remains.
        if (!_owner.HasBackPack && _mode == PanelMode.Backpack)
            _mode = PanelMode.Inventory;

        RefreshMode();
    }

    private void UpdatePotionSlots()
    {
        _healthPotion.UpdateState();
        _magicPotion.UpdateState();
    }

    private void RefreshStats()
    {
        // Returns until BuildStatsLayer has created the value texts.
        if (_statValueTexts[0] == null)
            return;

        PlayerStatKind[] kinds =
        {
            PlayerStatKind.Attack,
            PlayerStatKind.Dexterity,
            PlayerStatKind.Speed,
            PlayerStatKind.Defense,
            PlayerStatKind.Vitality,
            PlayerStatKind.Wisdom
        };

        // Only the first six cells use the breakdown display and its colour. Crit chance, crit
        // damage and loot are plain percentages in white.
        for (int i = 0; i < kinds.Length; i++)
        {
            PlayerStatBreakdown stat = PlayerStatDisplay.Get(_owner, kinds[i]);
            _statValueTexts[i].SetText(PlayerStatDisplay.FormatTotalOnly(stat));
            _statValueTexts[i].SetColor(GetStatTextColor(stat));
        }

        _statValueTexts[6].SetText($"{_owner.CriticalChance}%");
        _statValueTexts[6].SetColor(0xFFFFFF);
        _statValueTexts[7].SetText($"{_owner.CriticalDamage}%");
        _statValueTexts[7].SetColor(0xFFFFFF);
        _statValueTexts[8].SetText($"{GetLootBoost()}%");
        _statValueTexts[8].SetColor(0xFFFFFF);
    }

    private static uint GetStatTextColor(PlayerStatBreakdown stat)
    {
        return PlayerStatDisplay.GetTextColor(stat);
    }

    private int GetLootBoost()
    {
        int boost = 0;
        // Sums LootBoost over equipped and inventory slots, 0–11, plus backpack slots 12–19 when a
        // backpack exists. Talisman slots are not counted, and empty slots add 0. For example,
        // items with 5 and 10 in slots 0 and 7 give 15.
        int equipmentSlots = _owner.HasBackPack ? 20 : 12;
        for (int i = 0; i < Math.Min(equipmentSlots, _owner.Equipment.Length); i++)
        {
            boost += _owner.Equipment[i]?.LootBoost ?? 0;
        }
        return boost;
    }

    private void AddStatTooltipHandlers(Sprite cell, int index)
    {
        cell.MouseEnabled = true;
        // An invisible 74 × 34 rectangle covers the label and value, so hovering the gaps between
        // them still counts as hovering the cell.
        cell.AddChild(new ColorRect(new()
        {
            Width = 74,
            Height = 34,
            Color = 0,
            Alpha = 0f,
            MouseEnabled = true
        }));

        cell.AddEventListener(MouseEvent.MouseOver, (MouseEvent args) => ShowStatTooltip(index, args));
        cell.AddEventListener(MouseEvent.MouseOut, HideStatTooltip);
    }

    private void ShowStatTooltip(int index, MouseEvent args)
    {
        // Any earlier tooltip is removed first, so at most one stat tooltip is shown at a time.
        HideStatTooltip();
        _statTooltip = index switch
        {
            0 => new PlayerStatTooltip(PlayerStatDisplay.GetDetails(_owner, PlayerStatKind.Attack)),
            1 => new PlayerStatTooltip(PlayerStatDisplay.GetDetails(_owner, PlayerStatKind.Dexterity)),
            2 => new PlayerStatTooltip(PlayerStatDisplay.GetDetails(_owner, PlayerStatKind.Speed)),
            3 => new PlayerStatTooltip(PlayerStatDisplay.GetDetails(_owner, PlayerStatKind.Defense)),
            4 => new PlayerStatTooltip(PlayerStatDisplay.GetDetails(_owner, PlayerStatKind.Vitality)),
            5 => new PlayerStatTooltip(PlayerStatDisplay.GetDetails(_owner, PlayerStatKind.Wisdom)),
            6 => new PlayerStatTooltip("Critical Chance", $"{_owner.CriticalChance}%",
                ("Current", $"{_owner.CriticalChance}%"),
                ("Maximum", "100%")),
            7 => new PlayerStatTooltip("Critical Damage", $"{_owner.CriticalDamage}%",
                ("Current", $"{_owner.CriticalDamage}%"),
                ("Critical hit", $"x{_owner.CriticalDamage / 100.0:0.00}")),
            8 => new PlayerStatTooltip("LOOT", $"{GetLootBoost()}%",
                ("Equipment", $"+{GetLootBoost()}%")),
            _ => null
        };
        if (_statTooltip == null)
            return;

        PositionTooltip(_statTooltip, args);
        Display.TooltipManager.AddTooltip(_statTooltip);
    }

    private void HideStatTooltip()
    {
        if (_statTooltip == null)
            return;

        Display.TooltipManager.RemoveTooltip(_statTooltip);
        _statTooltip = null;
    }

    /// <summary>
    /// Places the tooltip 16 pixels below and right of the cursor. If that would pass within 8
    /// pixels of a screen edge, it flips to the other side of the cursor. The result is then kept
    /// at least 8 pixels from the top and left edges.
    /// </summary>
    private static void PositionTooltip(PlayerStatTooltip tooltip, MouseEvent args)
    {
        int x = args.Coords.X + 16;
        int y = args.Coords.Y + 16;
        if (x + tooltip.ToolWidth > State.Settings.ScreenWidth - 8)
            x = args.Coords.X - tooltip.ToolWidth - 16;
        if (y + tooltip.ToolHeight > State.Settings.ScreenHeight - 8)
            y = args.Coords.Y - tooltip.ToolHeight - 16;

        tooltip.X = Math.Max(8, x);
        tooltip.Y = Math.Max(8, y);
    }

    /// <summary>
    /// Updates only the tile that shows the changed slot, then refreshes the stats. Slots below 0
    /// or from 28 up are ignored.
    /// </summary>
    private void OnInventoryChange(int slot)
    {
        if (slot >= 0 && slot < 4)
        {
            _equipTiles[slot].SetItem(_owner.Equipment[slot]);
            RefreshStats();
        }
        else if (slot >= 4 && slot < 12)
        {
            _inventoryTiles[slot - 4].SetItem(_owner.Equipment[slot]);
            RefreshStats();
        }
        else if (slot >= 12 && slot < 20)
        {
            _backpackTiles[slot - 12].SetItem(_owner.Equipment[slot]);
            RefreshStats();
        }
        else if (slot >= 20 && slot < 28)
        {
            // This extra guard returns before touching the tile if the talisman tile is missing.
            if (_talismanTiles[slot - 20] == null)
                return;

            _talismanTiles[slot - 20].SetItem(_owner.Equipment[slot]);
            RefreshStats();
        }
    }

    private enum PanelMode
    {
        Inventory,
        Backpack,
        Stats,
        Talismans
    }
}
