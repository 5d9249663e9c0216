/*
 * Computes a stat's value at a character level: Start plus a fixed, repeatable increase for each
 * level gained, capped at Max.
 */
using System;

namespace RenlaLio.Assets.XmlStructs
{
    public readonly struct StatProgression
    {
        public readonly int Start;
        public readonly int Max;
        public readonly int MinIncrease;
        public readonly int MaxIncrease;

        public StatProgression(int start, int max, int minIncrease, int maxIncrease)
        {
            Start = start;
            Max = max;
            MinIncrease = minIncrease;
            MaxIncrease = maxIncrease;
        }

        public int GetLevelValue(int level)
        {
            // Levels outside 1–20 are clamped, so level 0 gives Start and level 25 counts as level
            // 20.
            var clampedLevel = Math.Clamp(level, 1, 20);
            var levelsGained = clampedLevel - 1;
            var total = Start + GetDeterministicIncrease(levelsGained);

            return Math.Min(Max, total);
        }

        private int GetDeterministicIncrease(int levelsGained)
        {
            if (levelsGained <= 0)
                return 0;

            if (MinIncrease == MaxIncrease)
                return levelsGained * MinIncrease;

            // The increase pair is sorted here, so it does not matter which of the two is larger.
            var low = Math.Min(MinIncrease, MaxIncrease);
            var high = Math.Max(MinIncrease, MaxIncrease);
            // Steps alternate, starting with the larger increase. For example, Start 10 with
            // increases 2 and 3 over five levels gives 3×3 + 2×2 = 13, so 23 unless Max is lower.
            var highCount = (levelsGained + 1) / 2;
            var lowCount = levelsGained / 2;

            return highCount * high + lowCount * low;
        }
    }
}
