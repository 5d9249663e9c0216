/*
 * Assigns each editor asset a display category, first by matching its asset id against a prefix
 * table and otherwise by looking at the atlas files its texture data came from. Each atlas file is
 * either skipped by an exclusion prefix, matched to a category by prefix, or turned into a
 * readable fallback name built from the file name. When an asset's source files yield several
 * categories, the one earliest in CategoryOrder wins, else the alphabetically first.
 * GetCategorySort turns any category into a sort key for that same fixed order. All matching is
 * ordinal and ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using AlloyEngine;
using OpenTK.Mathematics;

namespace RenlaLio.Assets;

public static class CleanAssetCatalog
{
    /// <summary>
    /// Returned by GetEditorAssetCategory when nothing matches, and given sort key -1 so it comes
    /// before every other category.
    /// </summary>
    public const string AllCategory = "All";

    /// <summary>
    /// The index of a name here is its sort key, and it also decides which category wins when an
    /// asset's files give several. Names not listed, such as fallback names, sort after all 56
    /// entries.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "Core",
        "Classic",
        "Original ROTMG",
        "Portals & Stations",
        "Nexus",
        "Alien Invasion",
        "Ancient Ruins",
        "Archbishop",
        "Battle Oryx",
        "Buffed Bunny",
        "Cave Of A Thousand Treasures",
        "Cnidarian Reef",
        "Crystal Cave",
        "Cursed Library",
        "Deadwater Docks",
        "Epic Hive",
        "Epic Forest Maze",
        "Forbidden Jungle",
        "Forest Maze",
        "Fungal Cavern",
        "Grassland",
        "Haunted Cemetery",
        "Ice Cave",
        "Inner Workings",
        "Lair Of Draconis",
        "Lair Of Shaitan",
        "Lost Halls",
        "Mad Lab",
        "Magic Woods",
        "Manor Of The Immortals",
        "Moonlight Village",
        "Mountain Temple",
        "Mountains",
        "Oryx Horde",
        "Oryx Sanctuary",
        "Parasite Den",
        "Permafrost Lord",
        "Pirate Cave",
        "Puppet Master",
        "Puppet Master Encore",
        "Santa Workshop",
        "Sakura",
        "Secluded Thicket",
        "Snake Pit",
        "Spider Den",
        "Sprite World",
        "St Patricks",
        "The Machine",
        "The Hive",
        "The Shatters",
        "Third Dimension",
        "Tomb Of The Ancients",
        "Tropics",
        "Tundra",
        "Undead Lair",
        "Xmas"
    ];

    /// <summary>
    /// Scanned top to bottom and the first prefix that matches wins, so "PuppetMasterEncore" must
    /// stay above "PuppetMaster", or encore ids would land in "Puppet Master". Since case is
    /// ignored, spelling pairs like "Thehive"/"TheHive" match exactly the same ids.
    /// </summary>
    private static readonly (string Prefix, string Category)[] AssetIdCategoryRules =
    [
        ("Vault Chest", "Portals & Stations"),
        ("Gift Chest", "Portals & Stations"),
        ("Potion Storage", "Portals & Stations"),
        ("AlienInvasion", "Alien Invasion"),
        ("AncientRuins", "Ancient Ruins"),
        ("Archbishop", "Archbishop"),
        ("BattleOryx", "Battle Oryx"),
        ("BuffedBunny", "Buffed Bunny"),
        ("CaveOfAThousandTreasures", "Cave Of A Thousand Treasures"),
        ("CnidarianReef", "Cnidarian Reef"),
        ("CrystalCave", "Crystal Cave"),
        ("CursedLibrary", "Cursed Library"),
        ("DeadwaterDocks", "Deadwater Docks"),
        ("EpicforestMaze", "Epic Forest Maze"),
        ("EpicForestMaze", "Epic Forest Maze"),
        ("EpicHive", "Epic Hive"),
        ("ForbiddenJungle", "Forbidden Jungle"),
        ("ForestMaze", "Forest Maze"),
        ("FungalCavern", "Fungal Cavern"),
        ("Grassland", "Grassland"),
        ("Hanaminexus", "Nexus"),
        ("HanamiNexus", "Nexus"),
        ("HauntedCemetery", "Haunted Cemetery"),
        ("IceCave", "Ice Cave"),
        ("InnerWorkings", "Inner Workings"),
        ("LairOfDraconis", "Lair Of Draconis"),
        ("LairOfShaitan", "Lair Of Shaitan"),
        ("LostHalls", "Lost Halls"),
        ("MadLab", "Mad Lab"),
        ("MagicWoods", "Magic Woods"),
        ("ManorOfTheImmortals", "Manor Of The Immortals"),
        ("MoonlightVillage", "Moonlight Village"),
        ("MountainTemple", "Mountain Temple"),
        ("Mountains", "Mountains"),
        ("OryxHorde", "Oryx Horde"),
        ("OryxSanctuary", "Oryx Sanctuary"),
        ("ParasiteDen", "Parasite Den"),
        ("PermaFrostLord", "Permafrost Lord"),
        ("PirateCave", "Pirate Cave"),
        ("PuppetMasterEncore", "Puppet Master Encore"),
        ("PuppetMaster", "Puppet Master"),
        ("SantaWorkshop", "Santa Workshop"),
        ("Sakura", "Sakura"),
        ("SecludedThicket", "Secluded Thicket"),
        ("SnakePit", "Snake Pit"),
        ("SpiderDen", "Spider Den"),
        ("SpriteWorld", "Sprite World"),
        ("StPatricks", "St Patricks"),
        ("TheMachine", "The Machine"),
        ("Thehive", "The Hive"),
        ("TheHive", "The Hive"),
        ("TheShatters", "The Shatters"),
        ("ThirdDimension", "Third Dimension"),
        ("TombOfTheAncients", "Tomb Of The Ancients"),
        ("Tropics", "Tropics"),
        ("Tundra", "Tundra"),
        ("UndeadLair", "Undead Lair")
    ];

    /// <summary>
    /// Tested before any category rule, so a match here drops the file entirely:
    /// "GrasslandProjectiles..." gets no category even though the "Grassland" atlas rule would
    /// match it.
    /// </summary>
    private static readonly string[] ExcludedAtlasPrefixes =
    [
        "chars",
        "CustomItems",
        "Equipment",
        "Fallback_",
        "Fallback16",
        "Fallback32",
        "Fallback64",
        "Fallback8",
        "invisible",
        "lofiChar",
        "lofiInterface",
        "lofiProjs",
        "LootBoostItems",
        "pets",
        "petsDivine",
        "players",
        "PlayersSkins",
        "ExaltWardrobe",
        "Potions",
        "ProjectileLibrary",
        "GrasslandProjectiles",
        "Talismans",
        "theGoldenArcher",
        "TropicsProjectiles",
        "TundraProjectiles"
    ];

    /// <summary>
    /// CreateFallbackCategory strips only the first entry here that the name ends with, so a name
    /// keeps any second size suffix.
    /// </summary>
    private static readonly string[] AtlasCategorySuffixes =
    [
        "Objects128x128",
        "Objects64x64",
        "Objects40x40",
        "Objects32x32",
        "Objects24x24",
        "Objects16x16",
        "Objects16x8",
        "Objects8x8",
        "Object128x128",
        "Object64x64",
        "Object40x40",
        "Object32x32",
        "Object24x24",
        "Object16x16",
        "Object16x8",
        "Object8x8",
        "Environment16x16",
        "Environment8x8",
        "Environment",
        "Ground8x8",
        "Ground",
        "Tiles8x8",
        "Tiles",
        "Tile8x8",
        "Tile"
    ];

    /// <summary>
    /// Entries and their prefixes are tried in array order and the first prefix match wins; files
    /// that match none fall through to a fallback name built from the file name.
    /// </summary>
    private static readonly (string Category, string[] Prefixes)[] AtlasCategoryRules =
    [
        (
            "Core",
            [
                "cleanEditorTiles",
                "customAssets",
                "customUV",
                "editorMapGround",
                "editorMapObjects",
                "FallbackTileAlphaBlend",
                "UserDark",
                "UserGround",
                "UserRed",
                "UserWater"
            ]
        ),
        (
            "Classic",
            [
                "d1lofiObj",
                "d2LofiObj",
                "d3LofiObj",
                "lofiEnvironment",
                "lofiGravestone",
                "lofiObj",
                "lofiParts"
            ]
        ),
        (
            "Original ROTMG",
            [
                "RotmgOriginalObjects",
                "RotmgOriginalTiles"
            ]
        ),
        (
            "Portals & Stations",
            [
                "AnvilStation",
                "arenaPortal",
                "AscendencyStation",
                "BagBrown",
                "BagDarkBlue",
                "BagPurple",
                "BagWhite",
                "EnchantingTableStation",
                "ForgeStation",
                "GiftChestStation",
                "GuildHallPortalCustom",
                "GuildStation",
                "Mad_god_portal",
                "MarketStation",
                "NameChangerStation",
                "PotionStorageStation",
                "redLootBag",
                "VaultChestStation"
            ]
        ),
        (
            "Nexus",
            [
                "autumnNexus",
                "HanamiParts",
                "hanaminexus",
                "summerNexus",
                "xmasNexus"
            ]
        ),
        (
            "Alien Invasion",
            [
                "alienInvasion"
            ]
        ),
        (
            "Ancient Ruins",
            [
                "ancientRuins"
            ]
        ),
        (
            "Archbishop",
            [
                "archbishop"
            ]
        ),
        (
            "Battle Oryx",
            [
                "battleOryx"
            ]
        ),
        (
            "Buffed Bunny",
            [
                "buffedBunny"
            ]
        ),
        (
            "Cnidarian Reef",
            [
                "cnidarianReef"
            ]
        ),
        (
            "Crystal Cave",
            [
                "crystalCave"
            ]
        ),
        (
            "Cursed Library",
            [
                "cursedLibrary"
            ]
        ),
        (
            "Epic Hive",
            [
                "epicHive"
            ]
        ),
        (
            "Fungal Cavern",
            [
                "fungalCavern"
            ]
        ),
        (
            "Grassland",
            [
                "Grassland"
            ]
        ),
        (
            "Inner Workings",
            [
                "innerWorkings"
            ]
        ),
        (
            "Lair Of Draconis",
            [
                "lairOfDraconis"
            ]
        ),
        (
            "Lair Of Shaitan",
            [
                "lairOfShaitan"
            ]
        ),
        (
            "Lost Halls",
            [
                "lostHalls"
            ]
        ),
        (
            "Magic Woods",
            [
                "magicWoods"
            ]
        ),
        (
            "Moonlight Village",
            [
                "moonlightVillage"
            ]
        ),
        (
            "Mountain Temple",
            [
                "mountainTemple"
            ]
        ),
        (
            "Oryx Horde",
            [
                "oryxHorde"
            ]
        ),
        (
            "Oryx Sanctuary",
            [
                "oryxSanctuary"
            ]
        ),
        (
            "Parasite Den",
            [
                "parasiteDen"
            ]
        ),
        (
            "Santa Workshop",
            [
                "santaWorkshop"
            ]
        ),
        (
            "Sakura",
            [
                "SakuraEnvironment"
            ]
        ),
        (
            "Secluded Thicket",
            [
                "secludedThicket"
            ]
        ),
        (
            "Spider Den",
            [
                "spiderDen"
            ]
        ),
        (
            "St Patricks",
            [
                "stPatricks"
            ]
        ),
        (
            "The Machine",
            [
                "theMachine"
            ]
        ),
        (
            "The Shatters",
            [
                "theShatters"
            ]
        ),
        (
            "Tropics",
            [
                "Tropics"
            ]
        ),
        (
            "Tundra",
            [
                "Tundra"
            ]
        ),
        (
            "Xmas",
            [
                "EmbeddedData_xmasNexusObjects"
            ]
        )
    ];

    /// <summary>
    /// Uses only the texture's source files; true when at least one file yields a category.
    /// </summary>
    public static bool IsCleanEditorAsset(TextureData? textureData)
    {
        return TryGetEditorAssetCategory(textureData, out _);
    }

    /// <summary>
    /// The asset id is tried first, so a matching id counts even when textureData is null.
    /// </summary>
    public static bool IsCleanEditorAsset(string? assetId, TextureData? textureData)
    {
        return TryGetEditorAssetCategory(assetId, textureData, out _);
    }

    public static string GetEditorAssetCategory(TextureData? textureData)
    {
        // The null-forgiving operator is sound because every true return sets the category.
        return TryGetEditorAssetCategory(textureData, out string? category) ? category! : AllCategory;
    }

    public static string GetEditorAssetCategory(string? assetId, TextureData? textureData)
    {
        return TryGetEditorAssetCategory(assetId, textureData, out string? category) ? category! : AllCategory;
    }

    /// <summary>
    /// Example: "All" gives -1, "Core" gives 0, "classic" gives 1 because case is ignored, and any
    /// unlisted name gives 56. All unlisted names share that key, so it does not order them among
    /// themselves.
    /// </summary>
    public static int GetCategorySort(string category)
    {
        if (string.Equals(category, AllCategory, StringComparison.OrdinalIgnoreCase))
            return -1;

        for (int i = 0; i < CategoryOrder.Length; i++)
        {
            if (string.Equals(CategoryOrder[i], category, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return CategoryOrder.Length;
    }

    private static bool TryGetEditorAssetCategory(TextureData? textureData, out string? category)
    {
        category = null;
        // A null texture, a null file list or an empty list gives no category.
        if (textureData?.SourceFiles == null || textureData.SourceFiles.Count == 0)
            return false;

        // Created only once a file matches; the case-insensitive comparer keeps "Core" and "core"
        // as one entry.
        HashSet<string>? categories = null;
        foreach (string file in textureData.SourceFiles)
        {
            if (!TryGetAtlasCategory(file, out string? atlasCategory))
                continue;

            categories ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            categories.Add(atlasCategory!);
        }

        if (categories == null || categories.Count == 0)
            return false;

        // Picks by display order, not file order: files yielding "Tundra" and "Core" give "Core".
        foreach (string orderedCategory in CategoryOrder)
        {
            if (categories.Contains(orderedCategory))
            {
                category = orderedCategory;
                return true;
            }
        }

        // Reached only when every category is a fallback name. It takes the smallest ordinal value
        // ignoring case, e.g. "Alpha Town" over "Zeta", so the result does not depend on the set's
        // enumeration order.
        foreach (string value in categories)
        {
            if (category == null || string.Compare(value, category, StringComparison.OrdinalIgnoreCase) < 0)
                category = value;
        }

        // Always true here, since the set is non-empty and the loop assigns on its first pass.
        return category != null;
    }

    private static bool TryGetEditorAssetCategory(string? assetId, TextureData? textureData, out string? category)
    {
        // If the id misses, the texture lookup below sets the out value again before it is used.
        if (TryGetAssetIdCategory(assetId, out category))
            return true;

        return TryGetEditorAssetCategory(textureData, out category);
    }

    private static bool TryGetAssetIdCategory(string? assetId, out string? category)
    {
        category = null;
        // Null or whitespace ids never match, so the texture lookup decides.
        if (string.IsNullOrWhiteSpace(assetId))
            return false;

        foreach ((string Prefix, string Category) rule in AssetIdCategoryRules)
        {
            if (!StartsWith(assetId, rule.Prefix))
                continue;

            category = rule.Category;
            return true;
        }

        return false;
    }

    private static bool TryGetAtlasCategory(string file, out string? category)
    {
        category = null;
        if (string.IsNullOrWhiteSpace(file))
            return false;

        // Exclusions must be checked before the rules below, which could otherwise claim the same
        // file. "PotionStorageStation" also starts with "Potions" when case is ignored, so it is
        // kept for its station rule.
        foreach (string prefix in ExcludedAtlasPrefixes)
        {
            if (StartsWith(file, prefix) && !StartsWith(file, "PotionStorageStation"))
                return false;
        }

        foreach ((string Category, string[] Prefixes) rule in AtlasCategoryRules)
        {
            foreach (string prefix in rule.Prefixes)
            {
                if (!StartsWith(file, prefix))
                    continue;

                category = rule.Category;
                return true;
            }
        }

        // Any file that is neither excluded nor matched by a rule still gets a category unless its
        // fallback name comes out empty.
        category = CreateFallbackCategory(file);
        return !string.IsNullOrWhiteSpace(category);
    }

    private static bool StartsWith(string value, string prefix)
    {
        // Ordinal comparison ignores culture, so results do not change with the machine's locale.
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "MyDungeonObjects16x16-2.png" loses ".png", then "-2", then "Objects16x16", leaving
    /// "MyDungeon", which becomes "My Dungeon".
    /// </summary>
    private static string? CreateFallbackCategory(string file)
    {
        string value = file;
        int extension = value.LastIndexOf('.');
        // Requiring a position above 0 keeps a name that starts with a dot whole; only the text
        // after the last dot is cut.
        if (extension > 0)
            value = value[..extension];

        int variant = value.IndexOf('-');
        // Everything from the first dash on is dropped, but a dash at position 0 is kept and later
        // becomes a space.
        if (variant > 0)
            value = value[..variant];

        // If the whole remaining name is a suffix, e.g. "Tiles.png", the value becomes empty and
        // the method returns null.
        foreach (string suffix in AtlasCategorySuffixes)
        {
            if (!value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            value = value[..^suffix.Length];
            break;
        }

        // Turns any remaining separators into spaces and trims, so names made only of separators
        // give null and the caller reports no category.
        value = value.Replace('_', ' ').Replace('-', ' ').Trim();
        if (value.Length == 0)
            return null;

        // The extra capacity leaves room for the spaces inserted below.
        System.Text.StringBuilder readable = new(value.Length + 8);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Inserts a space only where an uppercase letter follows a lowercase letter or a
            // digit: "MyDungeon2Area" becomes "My Dungeon2 Area", while a run of capitals like
            // "ABCTown" stays unchanged.
            if (i > 0 && char.IsUpper(c) && !char.IsWhiteSpace(value[i - 1]))
            {
                if (char.IsLower(value[i - 1]) || char.IsDigit(value[i - 1]))
                    readable.Append(' ');
            }

            readable.Append(c);
        }

        return readable.ToString();
    }
}
