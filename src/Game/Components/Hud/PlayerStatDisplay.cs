/*
 * Builds per-stat readouts for a player from the player's live stat values, equipment boosts,
 * exaltation arenas, skill tree levels and class level progression. Get returns a
 * PlayerStatBreakdown that Format, FormatTotalOnly and GetTextColor turn into text and a color.
 * GetDetails splits a stat into level base, potion, equipment, skill tree and unexplained parts.
 * Both entry points share the private per-kind lookups, and both rate how far potions have pushed
 * the stat through GetPotionTier, which needs the class properties in ObjectLibrary.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Exaltations;
using RenlaLio.Game.Components.SkillTree;
using RenlaLio.Game.Objects;
using System;
using System.Linq;

namespace RenlaLio.Game.Components.Hud
{
    /// <summary>
    /// Split of one stat returned by GetDetails. ExaltationBonus carries whatever is left over
    /// after the base, potion and skill tree parts. ExaltationPercent carries the summed arena
    /// percent.
    /// </summary>
    public readonly record struct PlayerStatDetails(
        PlayerStatKind Kind,
        string Label,
        int Current,
        int BaseValue,
        int PotionBonus,
        int EquipmentBonus,
        int ExaltationBonus,
        int ExaltationPercent,
        int SkillTreeBonus,
        PotionMaxTier PotionTier);

    public static class PlayerStatDisplay
    {
        /// <summary>
        /// Multipliers on the per-potion bonuses from GetPotionProgression, used to set the Regular
        /// and Greater tier thresholds.
        /// </summary>
        private const int RegularPotionLimit = 2;
        private const int GreaterPotionLimit = 2;

        public static PlayerStatBreakdown Get(Player player, PlayerStatKind kind)
        {
            var current = kind switch
            {
                PlayerStatKind.Hp => player.MaxHp,
                PlayerStatKind.Mp => player.MaxMp,
                PlayerStatKind.Attack => player.Attack,
                PlayerStatKind.Defense => player.Defense,
                PlayerStatKind.Speed => player.Speed,
                PlayerStatKind.Dexterity => player.Dexterity,
                PlayerStatKind.Vitality => player.Vitality,
                PlayerStatKind.Wisdom => player.Wisdom,
                _ => 0,
            };
            // Equipment boost for the same stat, kept apart from current so Format can show it on
            // its own.
            var gear = kind switch
            {
                PlayerStatKind.Hp => player.MaxHpBoost,
                PlayerStatKind.Mp => player.MaxMpBoost,
                PlayerStatKind.Attack => player.AttackBoost,
                PlayerStatKind.Defense => player.DefenseBoost,
                PlayerStatKind.Speed => player.SpeedBoost,
                PlayerStatKind.Dexterity => player.DexterityBoost,
                PlayerStatKind.Vitality => player.VitalityBoost,
                PlayerStatKind.Wisdom => player.WisdomBoost,
                _ => 0,
            };
            var exalt = GetExaltBonus(kind);
            var rawPotionValue = GetRawPotionValue(player, kind);
            // With no raw value, the potion tier is judged on the current value with the
            // exaltation percent taken back out.
            if (rawPotionValue <= 0)
                rawPotionValue = RemovePercentBonus(current, exalt);

            return new PlayerStatBreakdown(current, gear, exalt, GetPotionTier(player, kind, rawPotionValue));
        }

        public static string Format(PlayerStatBreakdown stat, string suffix = "")
        {
            var text = $"{stat.Total}{suffix}";
            // Gear bonuses show with an explicit sign in either direction. The exaltation figure
            // shows only when it is positive.
            if (stat.GearBonus != 0)
                text += stat.GearBonus > 0 ? $" (+{stat.GearBonus})" : $" ({stat.GearBonus})";
            if (stat.ExaltBonus > 0)
                text += $" (+{stat.ExaltBonus})";

            return text;
        }

        public static string FormatTotalOnly(PlayerStatBreakdown stat, string suffix = "")
        {
            return $"{stat.Total}{suffix}";
        }

        public static PlayerStatDetails GetDetails(Player player, PlayerStatKind kind)
        {
            var withoutEquipment = GetCurrentValue(player, kind);
            var gear = GetGearBonus(player, kind);
            var rawPotionValue = GetRawPotionValue(player, kind);
            var exalt = GetExaltBonus(kind);
            var skillTree = GetSkillTreeBonus(kind);
            var baseValue = GetLevelBaseValue(player, kind, withoutEquipment, exalt, skillTree, rawPotionValue);
            // Potions count only for what the raw value exceeds the level base. Example: base 100
            // and raw 110 give 10, while raw 95 gives 0.
            var potion = rawPotionValue > 0 ? Math.Max(0, rawPotionValue - baseValue) : 0;
            var accountedBase = baseValue + potion + skillTree;
            // Remainder not covered by base, potions or skill tree, clamped at zero. Example: base
            // 100, potion 10 and skill tree 5 against a stat of 121 leave 6.
            var unknownBonus = Math.Max(0, withoutEquipment - accountedBase);

            // The base stat excludes equipment. Exaltation and evaluated skill bonuses remain visible separately.
            return new PlayerStatDetails(kind, GetLabel(kind), withoutEquipment + gear, baseValue, potion, gear, unknownBonus, exalt, skillTree, GetPotionTier(player, kind, rawPotionValue > 0 ? rawPotionValue : RemovePercentBonus(withoutEquipment, exalt)));
        }

        public static int GetExaltBonus(PlayerStatKind kind)
        {
            var statCode = kind switch
            {
                PlayerStatKind.Hp => "HP",
                PlayerStatKind.Mp => "MP",
                PlayerStatKind.Attack => "ATK",
                PlayerStatKind.Defense => "DEF",
                PlayerStatKind.Speed => "SPD",
                PlayerStatKind.Dexterity => "DEX",
                PlayerStatKind.Vitality => "VIT",
                PlayerStatKind.Wisdom => "WIS",
                _ => "",
            };

            // Sums every matching arena, so several arenas on one stat stack. Negative percents
            // count as zero, and the result is a percent, not a stat amount.
            return ExaltationState.Arenas
                .Where(arena => string.Equals(arena.Stat, statCode, StringComparison.OrdinalIgnoreCase))
                .Sum(arena => Math.Max(0, arena.Percent));
        }

        public static string GetLabel(PlayerStatKind kind)
        {
            return kind switch
            {
                PlayerStatKind.Hp => "HP",
                PlayerStatKind.Mp => "MP",
                PlayerStatKind.Attack => "ATK",
                PlayerStatKind.Defense => "DEF",
                PlayerStatKind.Speed => "SPD",
                PlayerStatKind.Dexterity => "DEX",
                PlayerStatKind.Vitality => "VIT",
                PlayerStatKind.Wisdom => "WIS",
                _ => "",
            };
        }

        /// <summary>
        /// Greater and Regular tiers each get their own color value, and any other tier gets the
        /// default value.
        /// </summary>
        public static uint GetTextColor(PlayerStatBreakdown stat)
        {
            return stat.PotionTier switch
            {
                PotionMaxTier.Greater => 0xFFD84Au,
                PotionMaxTier.Regular => 0x55FF55u,
                _ => 0xFFFFFFu,
            };
        }

        private static PotionMaxTier GetPotionTier(Player player, PlayerStatKind kind, int value)
        {
            // Without class properties for the player's type there is no level value to compare
            // against, so no tier is reported.
            if (!ObjectLibrary.TypeToClassProps.TryGetValue(player.Type, out var props))
                return PotionMaxTier.None;

            // Tier thresholds come from the class's level value plus the per-potion bonuses times
            // the limits. Example for HP with a level value of 100: Regular starts at 100 + 5×2 =
            // 110, Greater at 110 + 10×2 = 130, so 120 rates Regular.
            var (progression, regularBonus, greaterBonus) = GetPotionProgression(props, kind);
            var baseValue = progression.GetLevelValue(player.Level);
            var regularValue = baseValue + regularBonus * RegularPotionLimit;
            var greaterValue = regularValue + greaterBonus * GreaterPotionLimit;

            if (value >= greaterValue)
                return PotionMaxTier.Greater;

            return value >= regularValue ? PotionMaxTier.Regular : PotionMaxTier.None;
        }

        private static int RemovePercentBonus(int value, int percent)
        {
            if (percent <= 0)
                return value;

            // Remove the percent bonus exactly when the resulting display value matches, otherwise fall back to the closest whole base value.
            var approximateBase = Math.Max(0, (int)MathF.Round(value / (1f + percent / 100f)));
            // Checks up to three whole values either side of the guess and returns the lowest one
            // that reproduces the value under the same rounding. With the example, 100 + round(10)
            // = 110 matches. If none matches, the rounded guess is returned.
            for (var candidate = Math.Max(0, approximateBase - 3); candidate <= approximateBase + 3; candidate++)
            {
                if (candidate + (int)MathF.Round(candidate * percent / 100f) == value)
                    return candidate;
            }

            return approximateBase;
        }

        private static int GetRawPotionValue(Player player, PlayerStatKind kind)
        {
            return kind switch
            {
                PlayerStatKind.Hp => player.RawMaxHp,
                PlayerStatKind.Mp => player.RawMaxMp,
                PlayerStatKind.Attack => player.RawAttack,
                PlayerStatKind.Defense => player.RawDefense,
                PlayerStatKind.Speed => player.RawSpeed,
                PlayerStatKind.Dexterity => player.RawDexterity,
                PlayerStatKind.Vitality => player.RawVitality,
                PlayerStatKind.Wisdom => player.RawWisdom,
                _ => 0,
            };
        }

        private static int GetCurrentValue(Player player, PlayerStatKind kind)
        {
            return kind switch
            {
                PlayerStatKind.Hp => player.MaxHp,
                PlayerStatKind.Mp => player.MaxMp,
                PlayerStatKind.Attack => player.Attack,
                PlayerStatKind.Defense => player.Defense,
                PlayerStatKind.Speed => player.Speed,
                PlayerStatKind.Dexterity => player.Dexterity,
                PlayerStatKind.Vitality => player.Vitality,
                PlayerStatKind.Wisdom => player.Wisdom,
                _ => 0,
            };
        }

        private static int GetGearBonus(Player player, PlayerStatKind kind)
        {
            return kind switch
            {
                PlayerStatKind.Hp => player.MaxHpBoost,
                PlayerStatKind.Mp => player.MaxMpBoost,
                PlayerStatKind.Attack => player.AttackBoost,
                PlayerStatKind.Defense => player.DefenseBoost,
                PlayerStatKind.Speed => player.SpeedBoost,
                PlayerStatKind.Dexterity => player.DexterityBoost,
                PlayerStatKind.Vitality => player.VitalityBoost,
                PlayerStatKind.Wisdom => player.WisdomBoost,
                _ => 0,
            };
        }

        /// <summary>
        /// Level base: the class progression value at the player's level when the class is known.
        /// Otherwise it is the raw value if positive. Otherwise it is the current value with the
        /// exaltation percent removed and the skill tree bonus subtracted, floored at zero.
        /// </summary>
        private static int GetLevelBaseValue(Player player, PlayerStatKind kind, int finalWithoutEquipment, int exaltPercent, int skillTreeBonus, int rawCharacterValue)
        {
            if (ObjectLibrary.TypeToClassProps.TryGetValue(player.Type, out var props))
            {
                var (progression, _, _) = GetPotionProgression(props, kind);
                return progression.GetLevelValue(player.Level);
            }

            if (rawCharacterValue > 0)
                return rawCharacterValue;

            var exaltBase = RemovePercentBonus(finalWithoutEquipment, exaltPercent);
            return Math.Max(0, exaltBase - skillTreeBonus);
        }

        private static int GetSkillTreeBonus(PlayerStatKind kind)
        {
            var stat = GetLabel(kind);
            var total = 0;
            // Each matching skill adds its level times the amount read from its description.
            // Example: level 3 with "+4" adds 12.
            foreach (var skill in SkillTreeState.AllSkills())
            {
                // Skills are matched on the same short label GetLabel produces, ignoring case.
                if (!string.Equals(skill.ShortStat, stat, StringComparison.OrdinalIgnoreCase))
                    continue;

                total += skill.Level * ParseSkillAmount(skill.Description);
            }

            return total;
        }

        private static int ParseSkillAmount(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return 0;

            // Only the first '+' is read, together with the digits that directly follow it.
            // Example: "+12% DEF" yields 12.
            var sign = description.IndexOf('+');
            if (sign < 0)
                return 0;

            var end = sign + 1;
            while (end < description.Length && char.IsDigit(description[end]))
                end++;

            // No digits after the sign leaves an empty slice, and a digit run too long for an int
            // also fails to parse. Both cases yield 0, as does text with no '+'.
            return int.TryParse(description[(sign + 1)..end], out var amount) ? amount : 0;
        }

        private static (StatProgression Progression, int RegularBonus, int GreaterBonus) GetPotionProgression(PlayerProperties props, PlayerStatKind kind)
        {
            // Each kind gets its class progression and the per-potion bonuses used for tier
            // thresholds. HP and MP use 5 and 10, the other stats 1 and 2. An unlisted kind falls
            // back to the HP progression.
            return kind switch
            {
                PlayerStatKind.Hp => (props.HpProgression, 5, 10),
                PlayerStatKind.Mp => (props.MpProgression, 5, 10),
                PlayerStatKind.Attack => (props.AttackProgression, 1, 2),
                PlayerStatKind.Defense => (props.DefenseProgression, 1, 2),
                PlayerStatKind.Speed => (props.SpeedProgression, 1, 2),
                PlayerStatKind.Dexterity => (props.DexterityProgression, 1, 2),
                PlayerStatKind.Vitality => (props.VitalityProgression, 1, 2),
                PlayerStatKind.Wisdom => (props.WisdomProgression, 1, 2),
                _ => (props.HpProgression, 1, 2),
            };
        }
    }
}
