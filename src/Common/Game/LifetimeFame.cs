/*
 * Works out a character's end-of-life fame breakdown. Each bonus line is a percentage of base
 * fame, and tier thresholds or flat rule values pick that percentage. The bonus lines add up to
 * achievement fame. The equipment percentage is then applied to base plus achievement fame to give
 * the total, and a tenth of the total becomes battle pass XP. Every running value saturates at
 * uint.MaxValue instead of wrapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Game;

public static class LifetimeFame
{
    public static // Requirements progress grants a percentage of the character's base Fame, not a flat Fame value.
    LifetimeSummary Calculate(uint baseFame, string killedBy, ulong kills, ulong hits, LifetimeProgress progress, IEnumerable<string> maxedStats, int equipmentPercent, FameRules? rules = null)
    {
        rules ??= new FameRules();
        var result = new LifetimeSummary
        {
            BaseFame = baseFame,
            KilledBy = killedBy,
            Kills = kills,
            Hits = hits,
            Progress = progress,
            EquipmentPercent = Math.Clamp(equipmentPercent, 0, 10000)
        };

        // Clamps the percent to 0..10000 (up to 100 times base fame) and records the line, so the
        // sum at the end sees every bonus.
        void option(string name, ulong count, int percent)
        {
            percent = Math.Clamp(percent, 0, 10000);
            result.Bonuses.Add(new FameBonusLine { Name = name, Count = count, Percent = percent, Fame = Percent(baseFame, percent) });
        }

        // Returns the highest percent whose threshold the count meets, checking only indices
        // present in both arrays. For example, thresholds {10, 100} with percents {5, 10} and
        // count 50 give 5.
        int tier(ulong count, ulong[] thresholds)
        {
            var percent = 0;
            for(var i = 0; i < Math.Min(thresholds.Length, rules.Percents.Length); i++)
                if(count >= thresholds[i]) percent = Math.Max(percent, rules.Percents[i]);
            return percent;
        }

        option("Enemy kills", kills, tier(kills, rules.Kills));
        option("Boss kills", progress.BossKills, tier(progress.BossKills, rules.BossKills));
        option("Combat proficiency", hits, tier(hits, rules.Hits));
        option("Ability uses", progress.AbilitiesUsed, tier(progress.AbilitiesUsed, rules.Abilities));
        var potions = SaturatingAdd(progress.HealthPotions, progress.ManaPotions);
        option("HP / MP potions", potions, tier(potions, rules.Potions));
        var maxed = maxedStats.ToHashSet();
        // Every listed stat always adds a line; stats that are not maxed get count 0 and 0 fame.
        foreach (var stat in new[] { "HP", "MP", "ATK", "DEF", "SPD", "DEX", "VIT", "WIS" })
            option($"Maxed {stat}", maxed.Contains(stat) ? 1ul : 0, maxed.Contains(stat) ? rules.MaxStatPercent : 0);
        // Each completed arena Id counts once, and the first entry is kept. A negative cleared
        // wave is shown as 0, and the fame comes from the flat ArenaPercent.
        foreach (var arena in progress.Arenas.Where(a => a.Completed).DistinctBy(a => a.Id))
            option(arena.Name, (ulong)Math.Max(0, arena.ClearedWave), rules.ArenaPercent);

        result.AchievementFame = Clamp(result.Bonuses.Aggregate(0ul, (sum, b) => sum + b.Fame));
        var earnedBase = Clamp((ulong)baseFame + result.AchievementFame);
        result.EquipmentFame = Percent(earnedBase, result.EquipmentPercent);
        result.TotalFame = Clamp((ulong)earnedBase + result.EquipmentFame);
        // Integer division, so 1234 total fame gives 123 XP.
        result.BattlePassXp = result.TotalFame / 10;
        return result;
    }

    /// <summary>
    /// Multiplies in ulong so that uint.MaxValue times 10000 cannot overflow. For example, 1000 at
    /// 25 percent gives 250.
    /// </summary>
    private static uint Percent(uint value, int percent) => Clamp((ulong)value * (uint)percent / 100);
    private static uint Clamp(ulong value) => (uint)Math.Min(uint.MaxValue, value);
    /// <summary>
    /// Caps at ulong.MaxValue instead of wrapping when both potion counts are huge.
    /// </summary>
    private static ulong SaturatingAdd(ulong a, ulong b) => a > ulong.MaxValue - b ? ulong.MaxValue : a + b;
}
