/*
 * Display names of stats by id. Vitality, Wisdom and Dexterity are known both as 23, 24 and 25
 * and as 26, 27 and 28.
 */
namespace RenlaLio.Utils;

public static class StatsUtil
{
    public static string FromId(int statId) => statId switch
    {
        0 => "Maximum HP",
        3 => "Maximum MP",
        20 => "Attack",
        21 => "Defense",
        22 => "Speed",
        23 or 26 => "Vitality",
        24 or 27 => "Wisdom",
        25 or 28 => "Dexterity",
        _ => "Unknown"
    };
}
