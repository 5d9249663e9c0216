/*
 * The slots of a container entity (a loot bag or chest), four to a row, from a first slot up to
 * the end of its equipment. Each tile follows the entity's InventoryUpdate; a read-only grid's
 * tiles take no input.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Game.Objects;

namespace RenlaLio.Game.Components.Hud.Inventory;

public class InventoryGrid : Sprite
{
    private const int SlotSize = 56;
    private const int SlotGap = 4;
    private const int Columns = 4;

    private readonly Entity _entity;
    private readonly int _firstSlot;
    private readonly ItemTile[] _tiles;

    /// <summary>
    /// wearableDropMode is kept for the callers that ask for it; drops onto equipment follow the
    /// slot types either way.
    /// </summary>
    public readonly bool WearableDropMode;

    public InventoryGrid(Entity entity, int firstSlot, bool oneWay, bool readOnly = false, bool interactive = true,
        bool wearableDropMode = false, ColorTransform? tint = null)
    {
        _entity = entity;
        _firstSlot = firstSlot;
        WearableDropMode = wearableDropMode;
        int count = System.Math.Max(0, entity.Equipment.Length - firstSlot);
        _tiles = new ItemTile[count];
        for (int i = 0; i < count; i++)
        {
            var tile = new ItemTile(entity, (byte)(firstSlot + i), interactive && !readOnly, CutEdges.None, oneWay, 0, SlotSize)
            {
                X = i % Columns * (SlotSize + SlotGap),
                Y = i / Columns * (SlotSize + SlotGap)
            };
            if (tint != null) tile.SetFrameStyle(tint.Value);
            tile.SetItem(entity.Equipment[firstSlot + i]);
            _tiles[i] = AddChild(tile);
        }

        AddEventListener(Event.AddedToStage, () => _entity.InventoryUpdate.Add(OnInventoryChange));
        AddEventListener(Event.RemovedFromStage, () => _entity.InventoryUpdate.Remove(OnInventoryChange));
    }

    private void OnInventoryChange(int slot)
    {
        int index = slot - _firstSlot;
        if (index >= 0 && index < _tiles.Length && slot < _entity.Equipment.Length)
            _tiles[index].SetItem(_entity.Equipment[slot]);
    }
}
