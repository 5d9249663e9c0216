/*
 * Chooses the heading for an object's sprite. Resolve first checks that the XML record is a
 * projectile with no nonzero Rotation. It then reads the File and Index of the record's Texture
 * element and looks that pair up in the Corrections table. A hit replaces the authored heading
 * outright. Any miss, including a missing Texture, returns the authored value untouched. The table
 * is built once as a static property and the shown code only reads it, so Resolve can be called
 * any number of times in any order.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Assets;

using Utils = Alloy.Common.Utils;

/// <summary>Native projectile sprite headings cannot be recovered from its seamless tiling.</summary>
public static class NativeProjectileOrientation
{
    /// <summary>
    /// Returns the heading to use for one object record, given the value its author wrote. The
    /// result comes either from the table or from authored, never from a mix of both. Example: a
    /// record with Class "Projectile", no Rotation and Texture File "lofiProjs" Index 111 returns
    /// 1, whatever authored was. The same record with Class "Wall" returns authored. With Index 112
    /// the key is absent, so authored comes back as well.
    /// </summary>
    public static float Resolve(XElement xml, float authored)
    {
        // Only projectiles are corrected, and a record that sets its own Rotation keeps its
        // authored heading. A missing Rotation is read with 0 as the fallback, so a record with no
        // Rotation and one with Rotation 0 are treated alike and both go on to the lookup. The
        // comparison is exact, so any nonzero value, however small, skips the table. A missing
        // Class element makes the left side null, which also returns authored.
        if (xml.Element("Class")?.Value != "Projectile" || Utils.GetValue<float>(xml, "Rotation", 0) != 0)
            return authored;
        // A record with no Texture child has no sheet key, so the null check below short-circuits
        // and the authored heading is kept.
        var sprite = xml.Element("Texture");
        // The key pairs the Texture's File text with its Index, read with null and 0 as fallbacks.
        // Tuple keys compare the string with ordinal, case-sensitive equality, so "LofiProjs"
        // would not match "lofiProjs". A missing File gives a null string, which matches no entry.
        // A missing Index reads as 0, which is the index every arenaExportProjectiles entry uses,
        // so those entries match whether or not an Index element is present.
        return sprite != null &&
            Corrections.TryGetValue(
                (Utils.GetValue<string?>(sprite, "File", null), Utils.GetValue<int>(sprite, "Index", 0)),
                out var correction)
            ? correction
            : authored;
    }

    /// <summary>
    /// Maps a sprite sheet name and cell index to the heading that Resolve returns in place of the
    /// authored one. The initializer uses indexer assignment, so a key listed twice does not throw
    /// at startup; the later line silently wins. Search for an existing key before adding a line.
    /// Values are returned verbatim, so entries may be negative or fractional, such as -1, -2 or
    /// .5, and nothing here brings them into any range.
    /// </summary>
    public static IReadOnlyDictionary<(string File, int Index), float> Corrections { get; } =
        new Dictionary<(string File, int Index), float>
        {
            // Entry order has no effect on lookup. An entry whose value is 0 still matters,
            // because it replaces a nonzero authored heading for that cell. Keys must use the
            // exact File text found in the XML, including any folder prefix such as
            // arenaExportProjectiles/, together with the Index that the Texture element gives.
            [("lofiObj", 254)] = 0f,
            [("lofiObjShiny", 35)] = 0f,
            [("moonlightVillageObjects8x8", 521)] = 0f,
            [("d2LofiObjEmbed", 1121)] = 1f,
            [("ancientRuinsObjects8x8", 70)] = 0f,
            [("arenaExportProjectiles/0x004b_0_Beam", 0)] = 2f,
            [("arenaExportProjectiles/0x003d_0_Leaf_Bolt", 0)] = 1f,
            [("campaignNativeEnvironment8x8", 760)] = 3f,
            [("arenaExportProjectiles/0x6ff3_1_Spear_Wave", 0)] = 3f,
            [("campaignNativeEnvironment8x8", 2114)] = 3f,
            [("campaignNativeEnvironment8x8", 1817)] = 3f,
            [("arenaExportProjectiles/0xc48b_4_KSW_Core_Spear", 0)] = 2f,
            [("campaignNativeEnvironment8x8", 816)] = 2f,
            [("campaignNativeEnvironment8x8", 1740)] = 1f,
            [("campaignNativeEnvironment8x8", 981)] = 1f,
            [("campaignNativeEnvironment8x8", 1776)] = 1f,
            [("campaignNativeEnvironment8x8", 1804)] = 2f,
            [("campaignNativeEnvironment8x8", 1810)] = 2f,
            [("campaignNativeEnvironment8x8", 1816)] = 1f,
            [("campaignNativeEnvironment8x8", 2184)] = 1f,
            [("campaignNativeEnvironment8x8", 1840)] = 1f,
            [("campaignNativeEnvironment8x8", 1841)] = 1f,
            [("campaignNativeEnvironment8x8", 1739)] = 1f,
            [("campaignNativeEnvironment8x8", 1741)] = 1f,
            [("campaignNativeEnvironment8x8", 1742)] = 1f,
            [("campaignNativeEnvironment8x8", 1744)] = 1f,
            [("parasiteDenObjects8x8", 44)] = 1f,
            [("parasiteDenObjects8x8", 45)] = 1f,
            [("parasiteDenObjects8x8", 41)] = 1f,
            [("parasiteDenObjects8x8", 42)] = 1f,
            [("campaignNativeEnvironment16x16", 476)] = 1f,
            [("campaignNativeEnvironment8x8", 953)] = 1f,
            [("campaignNativeEnvironment8x8", 1150)] = 1f,
            [("campaignNativeEnvironment8x8", 1565)] = 1f,
            [("campaignNativeEnvironment8x8", 1590)] = 1f,
            [("campaignNativeEnvironment8x8", 1593)] = 1f,
            [("campaignNativeEnvironment8x8", 1663)] = 1f,
            [("campaignNativeEnvironment8x8", 1783)] = 1f,
            [("campaignNativeEnvironment8x8", 1796)] = 1f,
            [("campaignNativeEnvironment8x8", 1801)] = 1f,
            [("campaignNativeEnvironment8x8", 1802)] = 1f,
            [("campaignNativeEnvironment8x8", 1803)] = 1f,
            [("campaignNativeEnvironment8x8", 1818)] = 1f,
            [("campaignNativeEnvironment8x8", 1819)] = 1f,
            [("campaignNativeEnvironment8x8", 1827)] = 1f,
            [("campaignNativeEnvironment8x8", 1830)] = 1f,
            [("campaignNativeEnvironment8x8", 2141)] = 1f,
            [("campaignNativeEnvironment8x8", 2142)] = 1f,
            [("campaignNativeEnvironment8x8", 2144)] = 1f,
            [("campaignNativeEnvironment8x8", 2165)] = 1f,
            [("campaignNativeEnvironment8x8", 2173)] = 1f,
            [("campaignNativeEnvironment8x8", 2177)] = 1f,
            [("campaignNativeEnvironment8x8", 2178)] = 1f,
            [("campaignNativeEnvironment8x8", 2179)] = 1f,
            [("campaignNativeEnvironment8x8", 2180)] = 1f,
            [("campaignNativeEnvironment8x8", 2181)] = 1f,
            [("campaignNativeEnvironment8x8", 2182)] = 1f,
            [("campaignNativeEnvironment8x8", 2501)] = 1f,
            [("campaignNativeEnvironment8x8", 2586)] = 1f,
            [("campaignNativeEnvironment8x8", 2587)] = 1f,
            [("campaignNativeEnvironment8x8", 2588)] = 1f,
            [("campaignNativeEnvironment8x8", 2592)] = 1f,
            [("campaignNativeEnvironment8x8", 2597)] = 1f,
            [("campaignNativeEnvironment8x8", 2604)] = 1f,
            [("campaignNativeEnvironment8x8", 2631)] = 1f,
            [("campaignNativeEnvironment8x8", 2654)] = 1f,
            [("campaignNativeEnvironment8x8", 2914)] = 1f,
            [("campaignNativeEnvironment8x8", 2915)] = 1f,
            [("campaignNativeEnvironment8x8", 3008)] = 1f,
            [("d3LofiObjEmbed", 74)] = 1f,
            [("lairOfDraconisObjects8x8", 21)] = 1f,
            [("lairOfDraconisObjects8x8", 24)] = 1f,
            [("lairOfDraconisObjects8x8", 26)] = 1f,
            [("lairOfDraconisObjects8x8", 29)] = 1f,
            [("lofiProjs", 111)] = 1f,
            [("lofiProjs", 117)] = 1f,
            [("lostHallsObjects8x8", 152)] = 1f,
            [("lostHallsObjects8x8", 153)] = 1f,
            [("lostHallsObjects8x8", 154)] = 1f,
            [("lostHallsObjects8x8", 441)] = 1f,
            [("mountainTempleObjects8x8", 178)] = 1f,
            [("mountainTempleObjects8x8", 179)] = 1f,
            [("crystalCaveObjects8x8", 26)] = 2f,
            [("crystalCaveObjects8x8", 42)] = 1f,
            [("crystalCaveObjects8x8", 30)] = 2f,
            [("crystalCaveObjects8x8", 46)] = 1f,
            [("crystalCaveObjects8x8", 58)] = 2f,
            [("crystalCaveObjects8x8", 74)] = 1f,
            [("crystalCaveObjects8x8", 62)] = 2f,
            [("crystalCaveObjects8x8", 78)] = 1f,
            [("crystalCaveObjects8x8", 90)] = 2f,
            [("crystalCaveObjects8x8", 94)] = 2f,
            [("crystalCaveObjects8x8", 110)] = 1f,
            [("projectileLibrary", 4)] = 3f,
            [("projectileLibrary", 9)] = 3f,
            [("projectileLibrary", 12)] = 3f,
            [("projectileLibrary", 16)] = 3f,
            [("projectileLibrary", 34)] = -1f,
            [("projectileLibrary", 48)] = 3f,
            [("projectileLibrary", 51)] = 3f,
            [("projectileLibrary", 54)] = 3f,
            [("projectileLibrary", 69)] = -1f,
            [("projectileLibrary", 80)] = 3f,
            [("projectileLibrary", 5)] = 0f,
            [("projectileLibrary", 52)] = 0f,
            [("projectileLibrary", 55)] = 0f,
            [("projectileLibrary", 2)] = 0f,
            [("magicWoodsObjects8x8", 26)] = 2f,
            [("mountainTempleObjects8x8", 177)] = 3f,
            [("oryxSanctuaryObjects8x8", 327)] = 0f,
            [("lairOfDraconisObjects16x16", 19)] = -2f,
            [("d2LofiObjEmbed", 216)] = 1f,
            [("d2LofiObjEmbed", 217)] = 1f,
            [("lofiProjs", 113)] = 1f,
            [("lofiProjs", 114)] = 1f,
            [("lofiProjs", 115)] = 1f,
            [("lofiProjs", 116)] = 1f,
            [("lofiObj2", 100)] = 1f,
            [("lofiObj2", 101)] = 1f,
            [("lofiObj2", 102)] = 1f,
            [("lofiObj2", 103)] = 1f,
            [("lofiObj2", 115)] = 1f,
            [("lofiObj2", 66)] = 1f,
            [("lofiObj4", 136)] = 2f,
            [("lofiProjs", 39)] = 0f,
            [("epicHiveObjects8x8", 99)] = 1f,
            [("epicHiveObjects8x8", 100)] = 1f,
            [("lofiObj5new", 189)] = 1f,
            [("lofiObj5new", 190)] = 1f,
            [("d2LofiObjEmbed", 373)] = 1f,
            [("oryxSanctuaryObjects8x8", 355)] = 2f,
            [("lofiObj6", 57)] = 1f,
            [("secludedThicketObjects8x8", 33)] = 3f,
            [("arenaExportProjectiles/0x0090_0_Coral_Arrow", 0)] = 1f,
            [("arenaExportProjectiles/0xa231_1_Indigo_Dark_Arrow", 0)] = 1f,
            [("buffedBunnyObjects8x8", 45)] = 0f,
            [("d2LofiObjEmbed", 35)] = 1f,
            [("epicHiveObjects8x8", 78)] = 1f,
            [("epicHiveObjects8x8", 79)] = 1f,
            [("epicHiveObjects8x8", 80)] = 1f,
            [("lofiObj3", 75)] = 0f,
            [("lofiProjs", 55)] = 1f,
            [("lofiProjs", 121)] = 1f,
            [("lostHallsObjects8x8", 194)] = 1f,
            [("oryxSanctuaryObjects8x8", 361)] = 0f,
            [("oryxSanctuaryObjects8x8", 369)] = 0f,
            [("campaignNativeEnvironment8x8", 1731)] = 1f,
            [("campaignNativeEnvironment8x8", 1734)] = 1f,
            [("campaignNativeEnvironment8x8", 1736)] = 1f,
            [("campaignNativeEnvironment8x8", 1737)] = 1f,
            [("campaignNativeEnvironment8x8", 1745)] = 1f,
            [("campaignNativeEnvironment8x8", 1772)] = 1f,
            [("campaignNativeEnvironment8x8", 1773)] = 1f,
            [("campaignNativeEnvironment8x8", 1775)] = 1f,
            [("campaignNativeEnvironment8x8", 1785)] = 1f,
            [("campaignNativeEnvironment8x8", 1787)] = 3f,
            [("campaignNativeEnvironment8x8", 1020)] = 1f,
            [("campaignNativeEnvironment8x8", 1182)] = -1f,
            [("campaignNativeEnvironment8x8", 2115)] = 1f,
            [("campaignNativeEnvironment8x8", 2118)] = 1f,
            [("campaignNativeEnvironment8x8", 2123)] = 1f,
            [("campaignNativeEnvironment8x8", 2127)] = 1f,
            [("campaignNativeEnvironment8x8", 2129)] = 1f,
            [("campaignNativeEnvironment8x8", 2145)] = 1f,
            [("campaignNativeEnvironment8x8", 2157)] = 1f,
            [("campaignNativeEnvironment8x8", 1790)] = 1f,
            [("campaignNativeEnvironment8x8", 1791)] = 1f,
            [("campaignNativeEnvironment8x8", 1792)] = 1f,
            [("campaignNativeEnvironment8x8", 1793)] = 1f,
            [("campaignNativeEnvironment8x8", 1797)] = 1f,
            [("campaignNativeEnvironment8x8", 1815)] = 1f,
            [("campaignNativeEnvironment8x8", 2162)] = 1f,
            [("campaignNativeEnvironment8x8", 1820)] = 1f,
            [("campaignNativeEnvironment8x8", 1821)] = 1f,
            [("campaignNativeEnvironment8x8", 1822)] = 1f,
            [("campaignNativeEnvironment8x8", 1825)] = 1f,
            [("campaignNativeEnvironment8x8", 2595)] = 1f,
            [("campaignNativeEnvironment8x8", 1538)] = 1f,
            [("campaignNativeEnvironment8x8", 2605)] = 1f,
            [("campaignNativeEnvironment8x8", 2610)] = 1f,
            [("campaignNativeEnvironment8x8", 1831)] = .5f,
            [("campaignNativeEnvironment8x8", 964)] = 1f,
            [("campaignNativeEnvironment8x8", 2619)] = 1f,
            [("campaignNativeEnvironment8x8", 2620)] = 1f,
            [("campaignNativeEnvironment8x8", 2621)] = 1f,
            [("campaignNativeEnvironment8x8", 2623)] = 1f,
            [("campaignNativeEnvironment8x8", 2196)] = 1f,
            [("lofiProjs", 72)] = 3f,
            [("campaignNativeEnvironment8x8", 2660)] = 1f,
            [("campaignNativeEnvironment8x8", 2755)] = 1f,
            [("campaignNativeEnvironment8x8", 2756)] = 1f,
            [("campaignNativeEnvironment8x8", 2757)] = 1f,
            [("campaignNativeEnvironment8x8", 2758)] = 1f,
            [("campaignNativeEnvironment8x8", 2759)] = 1f,
            [("campaignNativeEnvironment8x8", 3009)] = 1f,
            [("campaignNativeEnvironment8x8", 3011)] = 1f,
            [("campaignNativeEnvironment8x8", 2708)] = 1f,
            [("campaignNativeEnvironment8x8", 2709)] = 1f,
            [("campaignNativeEnvironment8x8", 2710)] = 1f,
            [("campaignNativeEnvironment8x8", 2485)] = 1f,
            [("campaignNativeEnvironment8x8", 2116)] = 1f,
            [("campaignNativeEnvironment8x8", 2918)] = 1f,
            [("campaignNativeEnvironment8x8", 2917)] = 1f,
            [("campaignNativeEnvironment8x8", 1499)] = 1f,
            [("campaignNativeEnvironment8x8", 1895)] = 1f,
            [("campaignNativeEnvironment8x8", 2478)] = 1f,
            [("campaignNativeEnvironment8x8", 2482)] = 1f,
            [("campaignNativeEnvironment8x8", 2489)] = 1f,
            [("campaignNativeEnvironment8x8", 2488)] = 1f,
            [("campaignNativeEnvironment16x16", 478)] = 1f,
            [("campaignNativeEnvironment8x8", 2497)] = 1f,
            [("campaignNativeEnvironment8x8", 2500)] = 1f,
            [("campaignNativeEnvironment8x8", 2486)] = 1f,
            [("campaignNativeEnvironment8x8", 2131)] = 1f,
            [("campaignNativeEnvironment8x8", 2336)] = 1f,
            [("campaignNativeEnvironment8x8", 2337)] = 1f,
            [("campaignNativeEnvironment8x8", 1838)] = 1f,
            [("campaignNativeEnvironment8x8", 1863)] = .5f,
            [("campaignNativeEnvironment8x8", 987)] = 1f,
            [("campaignNativeEnvironment8x8", 1943)] = 1f,
            [("campaignNativeEnvironment16x16", 193)] = 1f,
            [("campaignNativeEnvironment16x16", 200)] = 1f,
            [("lofiProjs", 105)] = 1f
        };
}
