/*
 * Holds a fixed table of encounter item types, each row keyed by a family number, a source object
 * name and a source role, and builds lookups from it once during static initialization.
 * GetForSource answers which item types one exact family, object and role yield, Contains answers
 * whether an item type appears in any row, and TryGetRarity turns an item's family into an arena
 * rarity. Every lookup reads the same row objects, so the table is the single place to change.
 */
namespace Common.Game;

/// Exact encounter items must have an explicit family and source-object mapping.
/// This is deliberately an approval gate, not an inference from colour, type or name.
public static class NativeEncounterItemCatalog
{
    /// <summary>
    /// Declared first because static field initializers run in textual order and every later
    /// initializer reads this array; moving it below them would leave them reading null.
    /// </summary>
    private static readonly NativeEncounterItemSource[] SourceEntries = CreateSourceEntries();

    /// <summary>
    /// ToDictionary throws on a repeated family, object and role triple, so a duplicate row makes
    /// the type's static initialization fail; the string part of the key compares ordinally and
    /// case-sensitively, and each value is the row's own array.
    /// </summary>
    private static readonly Dictionary<(int, string, NativeEncounterSourceRole), int[]> Sources =
        SourceEntries.ToDictionary(entry => (entry.FamilyId, entry.SourceObjectId, entry.SourceRole),
            entry => entry.ItemTypes);
    /// <summary>
    /// The set collapses items listed in several rows, e.g. 580 appears in six rows (two objects
    /// times three roles) but once here.
    /// </summary>
    private static readonly HashSet<int> Types =
        new(SourceEntries.SelectMany(entry => entry.ItemTypes));
    /// <summary>
    /// Sorted ascending and wrapped read-only, so callers get a stable order they cannot modify;
    /// the order plays no part in Contains.
    /// </summary>
    public static IReadOnlyCollection<int> ItemTypes { get; } =
        Array.AsReadOnly(Types.OrderBy(type => type).ToArray());
    /// <summary>
    /// Wraps the same array the lookups were built from, so callers see every row, including the
    /// repeats across roles, without being able to replace them.
    /// </summary>
    public static IReadOnlyList<NativeEncounterItemSource> Entries { get; } =
        Array.AsReadOnly(SourceEntries);
    public static bool Contains(int type) => Types.Contains(type);
    /// <summary>
    /// An unknown triple and a null object name both yield an empty span rather than null, so
    /// callers can iterate without checks; the match is exact, so a differently cased name or
    /// another role returns nothing.
    /// </summary>
    public static ReadOnlySpan<int> GetForSource(int familyId, string sourceObjectId,
        NativeEncounterSourceRole role) =>
        sourceObjectId != null && Sources.TryGetValue((familyId, sourceObjectId, role),
            out var types) ? types : Array.Empty<int>();
    /// Present authored encounter gear with the rarity of its destination arena.
    public static bool TryGetRarity(int type, out ItemRarityDefinition definition)
    {
        // The set check rejects unknown types in constant time before the linear scan over every
        // row.
        if (Types.Contains(type))
        {
            // The first row listing the type decides; in this table each item belongs to a single
            // family even when it appears under several roles or objects, so row order does not
            // change the result.
            foreach (var entry in SourceEntries)
                if (entry.ItemTypes.Contains(type))
                {
                    // Families are grouped five per arena: 1 to 5 map to arena 1 and 6 to 10 to
                    // arena 2, so family 38 gives 37 / 5 = 7, plus 1, arena 8, and family 50 gives
                    // 49 / 5 = 9, arena 10.
                    definition = ItemRarityCatalog.GetForArena((entry.FamilyId - 1) / 5 + 1);
                    return true;
                }
        }
        // The out value is default for unknown types, so callers must check the return value
        // before using it.
        definition = default;
        return false;
    }

    /// <summary>
    /// Each family, object and role triple must be unique because of the dictionary key; an object
    /// listed under three roles repeats its item list in each row, and one family may hold several
    /// objects.
    /// </summary>
    private static NativeEncounterItemSource[] CreateSourceEntries() => new NativeEncounterItemSource[]
    {
        new(1, "Dreadstump the Pirate King", NativeEncounterSourceRole.FinalBoss, [28754]),
        new(1, "Dreadstump the Pirate King", NativeEncounterSourceRole.Guardian, [28754]),
        new(1, "Dreadstump the Pirate King", NativeEncounterSourceRole.Mob, [28754]),
        new(2, "Mama Megamoth", NativeEncounterSourceRole.FinalBoss, [28755]),
        new(2, "Mama Megamoth", NativeEncounterSourceRole.Guardian, [28755]),
        new(2, "Mama Megamoth", NativeEncounterSourceRole.Mob, [28755]),
        new(3, "Arachna the Spider Queen", NativeEncounterSourceRole.FinalBoss, [1801]),
        new(3, "Arachna the Spider Queen", NativeEncounterSourceRole.Guardian, [1801]),
        new(3, "Arachna the Spider Queen", NativeEncounterSourceRole.Mob, [1801]),
        new(4, "Mixcoatl the Masked God", NativeEncounterSourceRole.FinalBoss, [3093]),
        new(4, "Mixcoatl the Masked God", NativeEncounterSourceRole.Guardian, [3093]),
        new(4, "Mixcoatl the Masked God", NativeEncounterSourceRole.Mob, [3093]),
        new(7, "Limon the Sprite God", NativeEncounterSourceRole.FinalBoss, [3075]),
        new(7, "Limon the Sprite God", NativeEncounterSourceRole.Guardian, [3075]),
        new(7, "Limon the Sprite God", NativeEncounterSourceRole.Mob, [3075]),
        new(8, "Ruins Boss Golem", NativeEncounterSourceRole.FinalBoss, [28756]),
        new(8, "Ruins Boss Golem", NativeEncounterSourceRole.Guardian, [28756]),
        new(8, "Ruins Boss Golem", NativeEncounterSourceRole.Mob, [28756]),
        new(10, "Cupcake", NativeEncounterSourceRole.FinalBoss, [3169]),
        new(10, "Cupcake", NativeEncounterSourceRole.Guardian, [3169]),
        new(10, "Cupcake", NativeEncounterSourceRole.Mob, [3169]),
        new(11, "Septavius the Ghost God", NativeEncounterSourceRole.FinalBoss, [3074]),
        new(11, "Septavius the Ghost God", NativeEncounterSourceRole.Guardian, [3074]),
        new(11, "Septavius the Ghost God", NativeEncounterSourceRole.Mob, [3074]),
        new(14, "Library Avalon the Archivist", NativeEncounterSourceRole.FinalBoss, [1408]),
        new(14, "Library Avalon the Archivist", NativeEncounterSourceRole.Guardian, [1408]),
        new(14, "Library Avalon the Archivist", NativeEncounterSourceRole.Mob, [1408]),
        new(15, "Dr Terrible", NativeEncounterSourceRole.FinalBoss, [3122]),
        new(15, "Dr Terrible", NativeEncounterSourceRole.Guardian, [3122]),
        new(15, "Dr Terrible", NativeEncounterSourceRole.Mob, [3122]),
        new(16, "Archdemon Malphas", NativeEncounterSourceRole.FinalBoss, [3073]),
        new(16, "Archdemon Malphas", NativeEncounterSourceRole.Guardian, [3073]),
        new(16, "Archdemon Malphas", NativeEncounterSourceRole.Mob, [3073]),
        new(20, "Davy Jones", NativeEncounterSourceRole.FinalBoss, [3113]),
        new(20, "Davy Jones", NativeEncounterSourceRole.Guardian, [3113]),
        new(20, "Davy Jones", NativeEncounterSourceRole.Mob, [3113]),
        new(21, "Thessal the Mermaid Goddess", NativeEncounterSourceRole.FinalBoss, [3088]),
        new(21, "Thessal the Mermaid Goddess", NativeEncounterSourceRole.Guardian, [3088]),
        new(21, "Thessal the Mermaid Goddess", NativeEncounterSourceRole.Mob, [3088]),
        new(23, "Murderous Megamoth", NativeEncounterSourceRole.FinalBoss, [3294]),
        new(23, "Murderous Megamoth", NativeEncounterSourceRole.Guardian, [3294]),
        new(23, "Murderous Megamoth", NativeEncounterSourceRole.Mob, [3294]),
        new(24, "DWD Jon Bilgewater the Pirate King", NativeEncounterSourceRole.FinalBoss,
            [3291]),
        new(24, "DWD Jon Bilgewater the Pirate King", NativeEncounterSourceRole.Guardian,
            [3291]),
        new(24, "DWD Jon Bilgewater the Pirate King", NativeEncounterSourceRole.Mob, [3291]),
        new(37, "EH King Bee", NativeEncounterSourceRole.FinalBoss, [28757]),
        new(37, "EH King Bee", NativeEncounterSourceRole.Guardian, [28757]),
        new(37, "EH King Bee", NativeEncounterSourceRole.Mob, [28757]),
        new(38, "LH Malus", NativeEncounterSourceRole.FinalBoss, [580, 594, 595]),
        new(38, "LH Malus", NativeEncounterSourceRole.Guardian, [580, 594, 595]),
        new(38, "LH Malus", NativeEncounterSourceRole.Mob, [580, 594, 595]),
        new(38, "LH Malus 2", NativeEncounterSourceRole.FinalBoss, [580, 594, 595]),
        new(38, "LH Malus 2", NativeEncounterSourceRole.Guardian, [580, 594, 595]),
        new(38, "LH Malus 2", NativeEncounterSourceRole.Mob, [580, 594, 595]),
        new(45, "LH Marble Colossus", NativeEncounterSourceRole.FinalBoss, [596, 597, 598]),
        new(45, "LH Marble Colossus", NativeEncounterSourceRole.Guardian, [596, 597, 598]),
        new(45, "LH Marble Colossus", NativeEncounterSourceRole.Mob, [596, 597, 598]),
        new(49, "LH Void Entity", NativeEncounterSourceRole.FinalBoss, [588]),
        new(49, "LH Void Entity", NativeEncounterSourceRole.Guardian, [588]),
        new(49, "LH Void Entity", NativeEncounterSourceRole.Mob, [588]),
        new(50, "shtrs Bridge Sentinel", NativeEncounterSourceRole.FinalBoss, [2989]),
        new(50, "shtrs Bridge Sentinel", NativeEncounterSourceRole.Guardian, [2989]),
        new(50, "shtrs Bridge Sentinel", NativeEncounterSourceRole.Mob, [2989]),
        new(50, "shtrs The Forgotten King", NativeEncounterSourceRole.FinalBoss,
            [2987]),
        new(50, "shtrs The Forgotten King", NativeEncounterSourceRole.Guardian,
            [2987]),
        new(50, "shtrs The Forgotten King", NativeEncounterSourceRole.Mob, [2987]),
        new(50, "shtrs Twilight Archmage", NativeEncounterSourceRole.FinalBoss, [2988]),
        new(50, "shtrs Twilight Archmage", NativeEncounterSourceRole.Guardian, [2988]),
        new(50, "shtrs Twilight Archmage", NativeEncounterSourceRole.Mob, [2988])};
}
