/*
 * Decides whether an item can be salvaged at the forge and, if so, which Scrap and material ranges
 * it yields. TryGet first rejects empty, retired, family-rarity, slotless, slot-10, consumable,
 * potion and tier-0 items. It then takes a range from the item's native encounter rarity rank if
 * one exists, otherwise from a named rarity, and otherwise from the tier.
 */
namespace Common.Game;

/// <summary>One possible Scrap/material result for a disposable item.</summary>
public readonly record struct ForgeSalvageRange(
    int ScrapMin,
    int ScrapMax,
    int MaterialMin,
    int MaterialMax);

/// <summary>Salvage table for discardable equipment and armor.</summary>
public static class ForgeSalvageCatalog
{
    public static bool TryGet(ushort objectType, int slotType, int tier, string? rarity,
        bool consumable, bool potion, out ForgeSalvageRange range)
    {
        range = default;
        if (objectType == 0 || RetiredItemCatalog.Contains(objectType) ||
            RetiredItemCatalog.IsFamily(rarity) || slotType <= 0 || slotType == 10 ||
            consumable || potion || tier == 0)
        {
            return false;
        }
        // A null rarity counts as Common, so an untiered item with a negative tier and no rarity
        // still gets the flat 25–40 Scrap range.
        rarity ??= "Common";
        if (NativeEncounterItemCatalog.TryGetRarity(objectType, out ItemRarityDefinition definition))
        {
            // Ranks above 4, as well as zero or negative ranks, fall through to the top range.
            range = definition.Rank switch
            {
                1 => new(20, 35, 1, 1),
                2 => new(40, 65, 1, 1),
                3 => new(70, 105, 1, 2),
                4 => new(130, 190, 2, 3),
                _ => new(200, 280, 3, 4)
            };
            return true;
        }
        if (rarity.Equals("Legendary", StringComparison.OrdinalIgnoreCase))
        {
            range = new(70, 105, 1, 2);
            return true;
        }
        if (rarity.Equals("Mythical", StringComparison.OrdinalIgnoreCase))
        {
            range = new(130, 190, 2, 3);
            return true;
        }
        if (rarity.Equals("Talisman", StringComparison.OrdinalIgnoreCase))
        {
            range = new(100, 160, 1, 2);
            return true;
        }
        if (tier < 0 && !rarity.Equals("Common", StringComparison.OrdinalIgnoreCase))
            return false;
        // Scrap grows with the square of the tier. Tier 10 gives a minimum of 100/5=20 and a
        // maximum of 20+10=30. Tier 3 gives a minimum of 2 and a maximum of 4. Materials start at
        // tier 16.
        int scrapMin = tier < 0 ? 25 : Math.Max(2, tier * tier / 5);
        int scrapMax = tier < 0 ? 40 : scrapMin + Math.Max(2, scrapMin / 2);
        int materials = tier >= 16 ? 1 : 0;
        range = new(scrapMin, scrapMax, materials, materials);
        return true;
    }
}
