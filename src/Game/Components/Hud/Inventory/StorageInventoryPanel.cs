/*
 * Lays out a player's 20 equipment and inventory tiles in a fixed grid and keeps them in step with
 * the player's item events. Slots 0–3 fill the top row, 4–11 the next two rows and 12–19 the
 * backpack rows, each filled from Equipment. InventoryUpdate redraws a single tile, and
 * BackpackUpdate rebuilds the whole grid. Both subscriptions are dropped when the panel leaves the
 * stage.
 */
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Game.Components.Hud.Inventory;

/// <summary>
/// Left storage pane: the player's own equipment and inventory in a four-by-five
/// grid, with the backpack rows dimmed when there is no backpack.
/// </summary>
public sealed class StorageInventoryPanel : Sprite
{
    public const int SlotSize = 56;
    public const int Gap = 6;
    /// <summary>
    /// 62 px from one tile's origin to the next. Four columns span 3×62+56 = 242, the panel width,
    /// and five rows span 4×62+56 = 304, its height.
    /// </summary>
    public const int RowStride = SlotSize + Gap;
    public const int PanelWidth = 242;
    public const int PanelHeight = 304;

    private readonly Player _owner;
    /// <summary>
    /// Indexed by slot id, so _tiles[i] shows Equipment[i].
    /// </summary>
    private readonly ItemTile[] _tiles = new ItemTile[20];

    public StorageInventoryPanel(Player owner)
    {
        _owner = owner;
        MouseEnabled = true;
        BuildSlots();
        _owner.InventoryUpdate.Add(OnInventoryChange);
        _owner.BackpackUpdate.Add(OnBackpackUpdate);
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }

    private void BuildSlots()
    {
        // Clears old tiles first, so a rebuild does not stack a second grid.
        while (NumChildren > 0)
            RemoveChildAt(0);

        for (int index = 0; index < _tiles.Length; index++)
        {
            // Backpack rows (3-4) render dimly when the account has no backpack.
            bool isBackpackRow = index >= 12;
            // Example: index 9 is row 1+5/4 = 2, column 5%4 = 1; index 14 is row 3+2/4 = 3, column
            // 2.
            int row = index < 4 ? 0 : index < 12 ? 1 + (index - 4) / 4 : 3 + (index - 12) / 4;
            int col = index < 4 ? index : (index - 4) % 4;
            // Only equipment tiles take a slot type, and only when SlotTypes is long enough.
            // Inventory tiles get 0, the type TryWithdrawToSlot requires.
            byte slotType = index < 4 && index < _owner.Properties.SlotTypes.Count
                ? (byte)_owner.Properties.SlotTypes[index]
                : (byte)0;

            var tile = new ItemTile(
                _owner,
                (byte)index,
                !isBackpackRow || _owner.HasBackPack,
                default(CutEdges),
                false,
                slotType,
                SlotSize,
                0x4A4848u,
                40,
                42,
                2,
                3,
                0,
                0,
                4,
                40,
                0,
                index >= 4,
                null,
                true,
                index < 4,
                true);
            tile.SetFrameStyle(isBackpackRow && !_owner.HasBackPack
                ? CompactInventoryPanel.PanelAssetDimTint
                : CompactInventoryPanel.PanelAssetTint);
            // Index 4 shows 1 and index 11 shows 8; index 12 shows B1 and index 19 shows B8.
            if (index >= 4)
                tile.SetTileNumber(index < 12 ? $"{index - 3}" : $"B{index - 11}");
            // Guards against an Equipment array shorter than the 20 tiles.
            tile.SetItem(index < _owner.Equipment.Length ? _owner.Equipment[index] : null);
            tile.X = col * RowStride;
            tile.Y = row * RowStride;
            AddChild(tile);
            _tiles[index] = tile;
        }
    }

    private void OnInventoryChange(int slot)
    {
        // Slot ids outside the grid or past Equipment are ignored.
        if (slot >= 0 && slot < _tiles.Length && slot < _owner.Equipment.Length)
            _tiles[slot]?.SetItem(_owner.Equipment[slot]);
    }

    private void OnBackpackUpdate()
    {
        // A full rebuild re-applies each backpack tile's enabled state and its dim or normal tint.
        BuildSlots();
    }

    private void OnRemoved()
    {
        _owner.InventoryUpdate.Remove(OnInventoryChange);
        _owner.BackpackUpdate.Remove(OnBackpackUpdate);
    }
}
