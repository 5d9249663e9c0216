/*
 * Collects static item-type tables: a retired type range and potion set, name-based reward
 * schedules for daily rewards and both battle pass tracks, and the set of item types allowed in
 * the base pool. The pool merges its own category arrays with NativeEncounterItemCatalog.ItemTypes
 * into hash sets for lookups. It also exposes sorted read-only copies of those sets. Answers come
 * from constant tables and arithmetic on the inputs.
 */
namespace Common.Game;

/// <summary>
/// Describes one item source by pairing a family id and source object id with its role and the item
/// types it can yield. ItemTypes is a plain array, so copies of the struct share the same array.
/// </summary>
public readonly record struct NativeEncounterItemSource(
    int FamilyId,
    string SourceObjectId,
    NativeEncounterSourceRole SourceRole,
    int[] ItemTypes);
public static class RetiredItemCatalog
{
    /// <summary>
    /// FirstType and LastType bound an inclusive range of retired types. Contains also counts the
    /// four critical potion types 32016–32019.
    /// </summary>
    public const ushort FirstType = 35891;
    public const ushort LastType = 36214;

    private static readonly string[] Families =
    {
        "Corsair", "Wildbound", "Necrotic", "Infernal", "Clockwork", "Astral", "Draconic", "Legion", "Kingforged"
    };

    public static bool IsCriticalPotion(int itemType)
    {
        return itemType is >= 32016 and <= 32019;
    }

    public static bool Contains(int itemType)
    {
        return itemType is >= FirstType and <= LastType || IsCriticalPotion(itemType);
    }

    public static bool IsFamily(string? rarity)
    {
        // Case-insensitive membership test against the family names; null returns false.
        return rarity is not null && Array.Exists(Families, family => string.Equals(family, rarity, StringComparison.OrdinalIgnoreCase));
    }
}

public static class BaseItemRewardCatalog
{
    /// <summary>
    /// Eight stat potions, cycled by (level - 1) % 8 in both battle pass tracks.
    /// </summary>
    private static readonly string[] StatPotions =
    {
        "Potion of Attack", "Potion of Defense", "Potion of Speed", "Potion of Dexterity",
        "Potion of Vitality", "Potion of Wisdom", "Potion of Life", "Potion of Mana"
    };

    public static IReadOnlyList<string> DailyRewardNames { get; } = Array.AsReadOnly(
        new[]
        {
            "Potion of Attack", "Potion of Defense", "Potion of Speed", "Potion of Dexterity",
            "Potion of Wisdom", "Greater Potion of Life", "Backpack", "Lucky Clover", "Ring of Celestial Health"
        });

    /// <summary>
    /// Ordered list of milestone names, in which the same name can repeat at different positions.
    /// </summary>
    public static IReadOnlyList<string> DailyMilestoneRewardNames { get; } = Array.AsReadOnly(
        new[] { "Lucky Clover", "Greater Potion of Life", "Lucky Clover", "Greater Potion of Life", "Ring of Celestial Health" });

    public static string GetFreeBattlePassReward(int level)
    {
        // Levels outside 1–100 give an empty string, which is also the result for any level with
        // no free reward.
        if (level is < 1 or > 100)
            return "";
        if (level == 100)
            return "Lucky Clover";
        // Only levels with level % 3 == 2 (2, 5, 8, … 98) reward anything on the free track.
        if (level < 2 || level % 3 != 2)
            return "";

        // Of those levels, the ones with level % 15 == 5 (5, 20, 35, 50, 65, 80, 95) give Greater
        // Potion of Life. The rest get a stat potion, e.g. level 8 → (8 - 1) % 8 = 7 → Potion of
        // Mana.
        return level % 15 == 5 ? "Greater Potion of Life" : StatPotions[(level - 1) % StatPotions.Length];
    }

    public static string GetPremiumBattlePassReward(int level)
    {
        if (level is < 1 or > 100)
            return "";
        if (level == 100)
            return "Ring of Celestial Health";
        // The checks run in this order and the first match wins. So 50 and 75 give Backpack, 40
        // and 80 give Greater Potion of Mana, and 20 and 60 give Greater Potion of Life. 10, 30,
        // 70 and 90 give Lucky Clover, and the remaining multiples of 5 give Greater Potion of
        // Life.
        if (level % 25 == 0)
            return "Backpack";
        if (level % 40 == 0)
            return "Greater Potion of Mana";
        if (level % 20 == 0)
            return "Greater Potion of Life";
        if (level % 10 == 0)
            return "Lucky Clover";
        if (level % 5 == 0)
            return "Greater Potion of Life";
        // Every other level gets a stat potion, e.g. level 9 → (9 - 1) % 8 = 0 → Potion of Attack.
        return StatPotions[(level - 1) % StatPotions.Length];
    }
}

public static class BaseItemPoolCatalog
{
    public const string PolicyId = "base-and-native-encounters-2026-10-21-v2";
    /// <summary>
    /// Tiered equipment types. TieredEquipmentTypes exposes this array in its declared order,
    /// unlike the sorted collections below.
    /// </summary>
    private static readonly int[] EquipmentIds =
    {
        586, 587, 2320, 2496, 2497, 2499, 2500, 2501, 2502, 2503, 2504, 2505, 2506, 2508, 2509, 2511, 2512, 2513,
        2560, 2561, 2562, 2564, 2565, 2566, 2567, 2568, 2569, 2570, 2571, 2572, 2573, 2574, 2575, 2576, 2577, 2578,
        2579, 2580, 2581, 2582, 2583, 2584, 2585, 2586, 2587, 2588, 2589, 2590, 2596, 2597, 2598, 2599, 2600, 2601,
        2602, 2603, 2604, 2605, 2606, 2607, 2608, 2609, 2610, 2611, 2614, 2615, 2616, 2617, 2618, 2619, 2620, 2621,
        2626, 2627, 2628, 2629, 2630, 2631, 2637, 2638, 2639, 2642, 2643, 2644, 2645, 2646, 2647, 2648, 2649, 2651,
        2652, 2653, 2654, 2655, 2656, 2657, 2658, 2659, 2660, 2661, 2662, 2663, 2664, 2665, 2666, 2667, 2668, 2669,
        2670, 2671, 2672, 2673, 2674, 2675, 2676, 2677, 2678, 2679, 2680, 2681, 2682, 2683, 2684, 2685, 2686, 2687,
        2688, 2690, 2691, 2692, 2693, 2694, 2695, 2696, 2697, 2698, 2699, 2700, 2701, 2702, 2703, 2704, 2705, 2706,
        2707, 2708, 2709, 2710, 2711, 2712, 2713, 2714, 2715, 2716, 2717, 2718, 2719, 2720, 2721, 2722, 2723, 2724,
        2725, 2726, 2727, 2728, 2730, 2731, 2732, 2733, 2734, 2735, 2737, 2738, 2739, 2740, 2741, 2742, 2743, 2744,
        2745, 2746, 2747, 2748, 2749, 2750, 2751, 2752, 2753, 2754, 2755, 2756, 2757, 2758, 2759, 2760, 2761, 2762,
        2763, 2764, 2765, 2766, 2767, 2768, 2769, 2770, 2771, 2772, 2773, 2774, 2775, 2776, 2777, 2778, 2779, 2780,
        2782, 2783, 2784, 2785, 2787, 2788, 2789, 2806, 2809, 2812, 2815, 2818, 2821, 2824, 2827, 2844, 2845, 2846,
        2847, 2848, 2850, 2851, 2852, 2853, 2854, 2855, 2856, 2857, 2858, 2859, 2860, 2861, 2862, 2863, 2864, 2865,
        2866, 2867, 2979, 2980, 2981, 2982, 2983, 2984, 2985, 2986, 3140, 3141, 3142, 3143, 3144, 3145, 3146, 3147,
        3148, 3149, 3150, 3151, 3152, 3155, 3156, 3157, 3158, 3159, 3160, 3161, 6826, 6827, 6828, 6829, 6830, 6831,
        6832, 8277, 8278, 8279, 8280, 8281, 8282, 8283, 8284, 8285, 8286, 8287, 8288, 8289, 8290, 8291, 20512,
        20513, 20514, 20515, 20516, 20517, 20518, 20519, 20520, 28800, 28801, 28802, 28803, 28804, 28805, 28806,
        28807, 28808, 28809, 28816, 28817, 28818, 28819, 28820, 28928, 28929, 28930, 28931, 28932, 28933, 28934, 28935
    };
    private static readonly int[] KeysIds =
    {
        303, 573, 1793, 1797, 1798, 1802, 1803, 1823, 2991, 3089, 3107, 3118, 3119, 3183, 3278, 3279, 3290,
        3293, 8852, 9042, 24109, 29836, 32695, 39424, 39425, 39426, 39427, 39428, 39429, 39430, 39431, 39432, 39433,
        39434, 39435, 39436, 39437, 39438, 39439, 39440, 39441, 39442, 39443, 39444, 39445, 39446, 39447, 39448,
        39449, 39450, 39451, 39452, 39453, 39454, 39455, 39456, 39457, 39458, 39459, 39460, 39461, 39462, 39463,
        39464, 39465, 39466, 39467, 39468, 39469, 39470, 39471, 39472, 39473, 58353, 59648, 59649, 59650, 59651,
        59652, 59653, 59654, 59655, 59656, 59657, 59658, 59659, 59660, 59661, 59662, 59663, 59664, 59665, 59666,
        59667, 59668, 59669, 59670, 59671, 59672, 59673, 59674, 59675, 59676, 59677, 59678, 59679, 59680, 59681,
        59682, 59683, 59684, 59685, 59686, 59687, 64474
    };
    private static readonly int[] PotionsIds =
    {
        1799, 1915, 1916, 2108, 2414, 2591, 2592, 2593, 2594, 2595, 2612, 2613, 2623, 2632, 2633, 2634, 2636,
        2689, 2736, 2781, 2793, 2794, 2795, 2796, 2797, 2798, 2828, 2829, 2830, 2831, 2832, 2833, 2834, 2835,
        2836, 2837, 2838, 2839, 2840, 2841, 2842, 2843, 2868, 2869, 2870, 2871, 2872, 2873, 2874, 2875, 2876,
        2877, 3090, 3098, 3105, 3129, 3130, 3131, 3132, 3163, 3164, 3165, 3171, 3172, 3173, 3174, 3175, 3265,
        3267, 3432, 3433, 3434, 3435, 3436, 3437, 3438, 3439, 5465, 5466, 5467, 5468, 5469, 5470, 5471, 5472,
        8764, 8765, 8779, 8780, 8795, 8798, 9064, 9065, 9066, 9067, 9068, 9069, 9070, 9071, 9077, 9724, 9725,
        9726, 9727, 9728, 9729, 9730, 9731, 10243, 10244, 10245, 14077, 16874, 28901
    };
    private static readonly int[] CandiesIds = { 8261, 8271 };
    private static readonly int[] BoostsIds = { 3138, 3176, 3177, 3178, 3179, 3266, 3277, 29652 };
    private static readonly int[] BackpackIds = { 3180 };
    private static readonly int[] AdventureBeltIds = { 32654 };
    /// <summary>
    /// Union of every base category array; the HashSet drops any type listed in more than one
    /// array.
    /// </summary>
    private static readonly HashSet<int> BaseAllowed = new(EquipmentIds.Concat(KeysIds).Concat(PotionsIds).Concat(CandiesIds)
        .Concat(BoostsIds).Concat(BackpackIds).Concat(AdventureBeltIds));
    /// <summary>
    /// Equipment and Allowed both add NativeEncounterItemCatalog.ItemTypes, so native encounter
    /// items count as equipment and as allowed. BaseAllowed and TieredEquipmentTypes leave them
    /// out.
    /// </summary>
    private static readonly HashSet<int> Equipment = new(EquipmentIds.Concat(NativeEncounterItemCatalog.ItemTypes));
    private static readonly HashSet<int> Allowed = new(BaseAllowed.Concat(NativeEncounterItemCatalog.ItemTypes));

    /// <summary>
    /// Sorted ascending copies are taken once at type initialization, which gives callers a stable
    /// order that HashSet enumeration does not promise.
    /// </summary>
    public static IReadOnlyCollection<int> BaseAllowedTypes { get; } = Array.AsReadOnly(BaseAllowed.OrderBy(type => type).ToArray());
    public static IReadOnlyCollection<int> TieredEquipmentTypes { get; } = Array.AsReadOnly(EquipmentIds);
    public static IReadOnlyCollection<int> AllowedTypes { get; } = Array.AsReadOnly(Allowed.OrderBy(type => type).ToArray());
    public static IReadOnlyCollection<int> EquipmentTypes { get; } = Array.AsReadOnly(Equipment.OrderBy(type => type).ToArray());

    /// <summary>
    /// Hash lookups against the merged sets, so native encounter types are included in both checks.
    /// </summary>
    public static bool IsAllowed(int type) => Allowed.Contains(type);
    public static bool IsEquipment(int type) => Equipment.Contains(type);
}
