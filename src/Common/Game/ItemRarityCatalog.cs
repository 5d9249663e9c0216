/*
 * Defines five item rarities, each with a rank, an arena range and a color value, found by
 * case-insensitive name or mapped from an arena number 1–10.
 */
namespace Common.Game;

public readonly record struct ItemRarityDefinition(
    string Name,
    int Rank,
    int FirstArena,
    int LastArena,
    uint ColorArgb);

public static class ItemRarityCatalog
{
    private static readonly ItemRarityDefinition[] Definitions =
    {
        new("Rare", 1, 1, 2, 0xFF51B9FF),
        new("Epic", 2, 3, 4, 0xFFB486F5),
        new("Legendary", 3, 5, 6, 0xFFFFB953),
        new("Mythical", 4, 7, 8, 0xFFFF668E),
        new("Divine", 5, 9, 10, 0xFFFFE9A3)
    };

    public static IReadOnlyList<ItemRarityDefinition> All { get; } = Array.AsReadOnly(Definitions);

    /// <summary>
    /// Case-insensitive name match; a null or unknown name returns false with a default definition.
    /// </summary>
    public static bool TryGet(string? name, out ItemRarityDefinition definition)
    {
        foreach (var candidate in Definitions)
            if (string.Equals(name, candidate.Name, StringComparison.OrdinalIgnoreCase))
            {
                definition = candidate;
                return true;
            }

        definition = default;
        return false;
    }

    public static ItemRarityDefinition GetForArena(int arena)
    {
        if (arena is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(arena));
        // Each rarity covers two consecutive arenas, so (arena - 1) / 2 picks it, e.g. arena 7 → 6
        // / 2 = 3 → Mythical.
        return Definitions[(arena - 1) / 2];
    }
}
