/*
 * Rolls and resolves key enchantments for levels 0 to MaxLevel. A key stores either a fixed affix
 * id, which Pick chooses from a 0–99 roll over cumulative weights, or three stats that PickStat
 * draws from ticket pools and RollStats packs into one int. Effect turns the level and that int
 * back into hp, damage and loot modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Game;

namespace Common.Game;

/// <summary>Random key affix catalog, stat roll odds, and level-scaled key effects.</summary>
public static class KeyEnchantCatalog
{
    public const int MaxLevel = 5, TotalTickets = 10000;
    /// <summary>
    /// Bit 30 marks a packed stat roll, and affix ids here run only from 1 to 8, so Effect can tell
    /// the two apart.
    /// </summary>
    const int StatsMarker = 1 << 30;
    /// <summary>
    /// The weights sum to 100, so every roll that Pick accepts lands on an affix.
    /// </summary>
    public static IReadOnlyList<Affix> Affixes { get; } = Array.AsReadOnly(new[] {
        new Affix(1,"Lucky",10,-10,-5,10), new Affix(2,"Fortunate",16,0,0,12),
        new Affix(3,"Frail",14,-12,0,0), new Affix(4,"Gentle",12,0,-8,0),
        new Affix(5,"Challenging",20,15,8,15), new Affix(6,"Frenzied",10,0,12,6),
        new Affix(7,"Cursed",10,12,8,-5,true), new Affix(8,"Barren",8,0,0,-10,true)
    });
    /// <summary>
    /// Each pool's tickets sum to TotalTickets. Pools 0, 1 and 2 feed the hp, damage and loot
    /// fields that Effect decodes.
    /// </summary>
    static readonly IReadOnlyList<StatOutcome>[] StatPools = {
        Array.AsReadOnly(new[]{new StatOutcome(-50,100),new StatOutcome(-35,300),new StatOutcome(-20,600),new StatOutcome(-10,1000),new StatOutcome(0,2500),new StatOutcome(10,2200),new StatOutcome(20,1800),new StatOutcome(35,1000),new StatOutcome(50,500)}),
        Array.AsReadOnly(new[]{new StatOutcome(-30,100),new StatOutcome(-20,300),new StatOutcome(-10,600),new StatOutcome(-5,1000),new StatOutcome(0,2500),new StatOutcome(5,2200),new StatOutcome(10,1800),new StatOutcome(20,1000),new StatOutcome(30,500)}),
        Array.AsReadOnly(new[]{new StatOutcome(-20,1000),new StatOutcome(-10,1500),new StatOutcome(0,3000),new StatOutcome(5,2000),new StatOutcome(10,1200),new StatOutcome(20,700),new StatOutcome(30,400),new StatOutcome(50,150),new StatOutcome(75,50)})
    };
    public static IReadOnlyList<StatOutcome> Outcomes(int stat)
    {
        if ((uint)stat >= 3) throw new ArgumentOutOfRangeException(nameof(stat));
        return StatPools[stat];
    }
    /// <summary>
    /// Walks the tickets cumulatively. In pool 0, ticket 450 passes -50 (100) and -35 (300),
    /// leaving 50, which is under -20's 600, so it returns -20.
    /// </summary>
    public static int PickStat(int stat, int ticket)
    {
        if (ticket < 0 || ticket >= TotalTickets) throw new ArgumentOutOfRangeException(nameof(ticket));
        foreach (var outcome in Outcomes(stat))
        {
            if (ticket < outcome.Tickets) return outcome.Value;
            ticket -= outcome.Tickets;
        }
        throw new InvalidOperationException("Invalid key stat weights.");
    }
    /// <summary>
    /// Each stat is offset by 100 so it fits one byte and stays non-negative; pool 2's 75 becomes
    /// 175. Stats are drawn in hp, damage, loot order.
    /// </summary>
    public static int RollStats(Func<int, int> random)
        => StatsMarker | (PickStat(0, random(TotalTickets)) + 100) << 16
            | (PickStat(1, random(TotalTickets)) + 100) << 8 | PickStat(2, random(TotalTickets)) + 100;
    /// <summary>
    /// Allows rerolling the current level or rising one step, so 5 to 5 passes but 3 to 5 fails.
    /// </summary>
    public static bool CanRoll(int current, int target) => current is >= 0 and <= MaxLevel && target is >= 1 and <= MaxLevel && (target == current || target == current + 1);
    public static Affix Pick(int roll)
    {
        if (roll is < 0 or >= 100) throw new ArgumentOutOfRangeException(nameof(roll));
        foreach (var affix in Affixes)
        {
            if (roll < affix.Weight) return affix;
            roll -= affix.Weight;
        }
        throw new InvalidOperationException("Invalid key enchant weights.");
    }
    public static Modifiers Effect(int level, int affix)
    {
        level = Math.Clamp(level, 0, MaxLevel);
        if (level == 0) return new("Normal", 0, 0, 0);
        // Packed stats ignore the level once it is above zero.
        if ((affix & StatsMarker) != 0)
            return new("Rolled key", ((affix >> 16) & 255) - 100, ((affix >> 8) & 255) - 100, (affix & 255) - 100);
        // Affix values scale linearly, so Challenging at level 3 gives 45 hp, 24 damage and 45
        // loot.
        foreach (var definition in Affixes)
            if (definition.Id == affix)
                return new(definition.Name, definition.Hp * level, definition.Damage * level, definition.Loot * level);
        // Ids that match no affix fall back to fixed tiers, and levels 3 to 5 all give Exalted.
        return Math.Min(level, 3) switch
        {
            1 => new("Empowered", 20, 10, 15),
            2 => new("Ascendant", 45, 20, 30),
            _ => new("Exalted", 75, 30, 50),
        };
    }
    public sealed record Affix(int Id, string Name, int Weight, int Hp, int Damage, int Loot, bool Negative = false);
    public sealed record Modifiers(string Name, int Hp, int Damage, int Loot);
    /// <summary>
    /// Tickets are out of 10000, so Chance is a percentage: 2500 tickets gives 25.
    /// </summary>
    public sealed record StatOutcome(int Value, int Tickets) { public decimal Chance => (decimal)Tickets / 100; }
}

/// <summary>Item enchant definition with its trigger, chance and cooldown.</summary>
public sealed record EnchantDefinition(
    string Id, string Code, string Name, string Description,
    EnchantTrigger Trigger, int Chance, int CooldownMs);
