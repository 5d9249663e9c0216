/*
 * Computes an ability's mana cost under the player's current gear: the catalog multipliers of the
 * items in equipment slots 2 and 3 are multiplied together, and the result scales the cost, which
 * is then rounded up.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects;

namespace RenlaLio.Utils;

/// <summary>
/// Previews an ability's mana cost from the multipliers of the locally equipped gear.
/// </summary>
public static class AbilityManaPreview
{
    public static int RequiredMinimum(Player player, ItemDesc ability)
    {
        if (ability == null)
            return 0;
        decimal multiplier =
            Factor(player, 2) *
            Factor(player, 3);
        return Apply(ability.AbilityMpCost, multiplier);
    }

    /// <summary>
    /// Returns 1 when the slot is out of range, empty, not catalog equipment, or holds an item
    /// whose slot type does not fit that slot. Slot 2 accepts slot types 6, 7 or 14, and slot 3
    /// accepts 9.
    /// </summary>
    private static decimal Factor(Player player, int slot)
    {
        ItemDesc equipped = player != null && player.Equipment.Length > slot
            ? player.Equipment[slot] : null;
        ItemDesc item = equipped == null ? null : ObjectLibrary.GetItem(equipped.ObjectType);
        bool authored = ActiveItemPool.IsEquipment(item);
        if (authored)
        {
            bool armor = slot == 2 && item.SlotType is ItemSlotType.Leather or ItemSlotType.Heavy or ItemSlotType.Robe;
            bool ring = slot == 3 && item.SlotType == ItemSlotType.Ring;
            authored = armor || ring;
        }
        return authored ? item.AbilityUseCostMultiplier : 1m;
    }

    /// <summary>
    /// The multiplier is clamped to 0.01..1, so gear can only lower the cost, and the product is
    /// rounded up. For example, cost 50 with multipliers 0.9 × 0.85 = 0.765 gives 38.25, which is
    /// returned as 39.
    /// </summary>
    public static int Apply(int cost, decimal multiplier) =>
        cost <= 0 ? 0 : (int)Math.Min(int.MaxValue, decimal.Ceiling(
            cost * Math.Clamp(
                multiplier,
                0.01m,
                1m)));
}
