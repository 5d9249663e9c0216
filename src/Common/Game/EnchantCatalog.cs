/*
 * Holds a fixed, ordered table of enchant definitions and looks them up by id, returning either
 * the definition or a single-bit mask. An entry's position in the table is shared by three things:
 * the index stored in Indices, the bit that Mask returns and the cooldown slot EnchantProcState
 * keeps for it. Reordering or inserting entries shifts all three.
 */
namespace Common.Game;

public static class EnchantCatalog
{
    /// <summary>
    /// Order matters because each entry's array position is its bit in Mask and its cooldown slot,
    /// and a uint mask can only address the first 32 entries. Passive entries carry zero for both
    /// trailing numbers. second_wind uses 100, so a roll of random.Next(100) always falls below it.
    /// </summary>
    private static readonly EnchantDefinition[] Definitions =
    {
        new("god_bless", "GB", "God Bless", "Taking damage: 2% chance for Invulnerable for 3s. Cooldown: 30s.", EnchantTrigger.Damaged, 2, 30000),
        new("guardian_shell", "GS", "Guardian Shell", "Taking damage: 8% chance for Armored for 4s. Cooldown: 15s.", EnchantTrigger.Damaged, 8, 15000),
        new("blood_pact", "BP", "Blood Pact", "Dealing damage: 5% chance to heal 3% of max HP. Cooldown: 8s.", EnchantTrigger.Hit, 5, 8000),
        new("arcane_surge", "AS", "Arcane Surge", "Ability use: 6% chance to refund 25% of MP spent. Cooldown: 10s.", EnchantTrigger.Ability, 6, 10000),
        new("treasure_sense", "TS", "Treasure Sense", "+10% Loot Boost while carried in your inventory or equipped.", EnchantTrigger.Passive, 0, 0),
        new("frenzy", "FR", "Frenzy", "Dealing damage: 3% chance for Berserk for 3s. Cooldown: 12s.", EnchantTrigger.Hit, 3, 12000),
        new("iron_skin", "IS", "Iron Skin", "Taking damage: 4% chance to remove Armor Broken and gain +20 DEF for 3s. Cooldown: 20s.", EnchantTrigger.Damaged, 4, 20000),
        new("swift_step", "SS", "Swift Step", "Weapon attack: 4% chance for Speedy for 2s. Cooldown: 10s.", EnchantTrigger.Shoot, 4, 10000),
        new("battle_focus", "BF", "Battle Focus", "Dealing damage: 4% chance for Damaging for 2s. Cooldown: 12s.", EnchantTrigger.Hit, 4, 12000),
        new("mana_siphon", "MS", "Mana Siphon", "Dealing damage: 6% chance to restore 3% of max MP. Cooldown: 8s.", EnchantTrigger.Hit, 6, 8000),
        new("renewal", "RN", "Renewal", "Ability use: 8% chance to heal 4% of max HP. Cooldown: 12s.", EnchantTrigger.Ability, 8, 12000),
        new("arcane_reservoir", "AR", "Arcane Reservoir", "Ability use: 8% chance for Energized for 3s. Cooldown: 14s.", EnchantTrigger.Ability, 8, 14000),
        new("purifying_light", "PL", "Purifying Light", "Ability use: 10% chance to remove Sick, Weak, Slowed and Dazed. Cooldown: 15s.", EnchantTrigger.Ability, 10, 15000),
        new("stone_ward", "SW", "Stone Ward", "Taking damage: 6% chance to remove Exposed and Weak. Cooldown: 18s.", EnchantTrigger.Damaged, 6, 18000),
        new("frostbite", "FB", "Frostbite", "Dealing damage: 5% chance to Slow the enemy for 2s (bosses: 1s). Cooldown: 10s.", EnchantTrigger.Hit, 5, 10000),
        new("crippling_strike", "CS", "Crippling Strike", "Dealing damage: 3% chance to Weaken the enemy for 2s (bosses: 1s). Cooldown: 14s.", EnchantTrigger.Hit, 3, 14000),
        new("sundering_strike", "SD", "Sundering Strike", "Dealing damage: 3% chance to Expose the enemy for 2s (bosses: 1s). Cooldown: 16s.", EnchantTrigger.Hit, 3, 16000),
        new("second_wind", "WD", "Second Wind", "Surviving damage below 35% HP restores 6% of max HP. Cooldown: 45s.", EnchantTrigger.Damaged, 100, 45000),
        new("venom_ward", "VW", "Venom Ward", "Taking damage: 6% chance to remove Sick and gain Healing for 3s. Cooldown: 18s.", EnchantTrigger.Damaged, 6, 18000),
        new("bulwark_aura", "BA", "Bulwark Aura", "Ability use: 8% chance for Armored for 2s. Cooldown: 16s.", EnchantTrigger.Ability, 8, 16000)
    };
    /// <summary>
    /// Maps each id to its array position, ignoring case. ToDictionary throws during type
    /// initialization if two ids match case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, int> Indices = Definitions.Select((definition, index) => (definition, index)).ToDictionary(pair => pair.definition.Id, pair => pair.index, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<EnchantDefinition> All { get; } = Array.AsReadOnly(Definitions);

    public static EnchantDefinition? Find(string? id)
    {
        // Trims the id before lookup, so " FRENZY " still finds the frenzy entry. A null or
        // unknown id yields null.
        return id is not null && Indices.TryGetValue(id.Trim(), out var index) ? Definitions[index] : null;
    }

    public static uint Mask(string? id)
    {
        // Returns the entry's bit, e.g. "frenzy" at position 5 gives 1u << 5 = 32, so masks of
        // several enchants can be OR-ed together. Unlike Find, this does not trim the id, and a
        // null or unknown id gives 0.
        return id is not null && Indices.TryGetValue(id, out var index) ? 1u << index : 0;
    }
}
