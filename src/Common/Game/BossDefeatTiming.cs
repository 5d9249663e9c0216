namespace Common.Game;

/// <summary>
/// One presentation schedule for a normal-death lifetime summary, shared by
/// the state machine and renderer. A single bright pulse ends before the fixed
/// room fades so the terminal-rule transition never reveals the prior map.
/// </summary>
public static class BossDefeatTiming
{
    public const int DurationMs = 3200;
    /// <summary>
    /// The flash ends at 1700 ms, past the 1400 ms fade start, so the two overlap for 300 ms.
    /// </summary>
    public const int FlashStartMs = 800, FlashEndMs = 1700;
    public const int FadeStartMs = 1400, FadeEndMs = 2700;

    /// <summary>
    /// Zero outside [800, 1700); inside, a 200 ms sine between 0.25 and 0.90 that starts at its
    /// midpoint, 0.575.
    /// </summary>
    public static float Flash(int elapsed) =>
        elapsed is < FlashStartMs or >= FlashEndMs ? 0
        : 0.25f + 0.65f * (0.5f + 0.5f * MathF.Sin((elapsed - FlashStartMs) * MathF.PI * 2 / 200));

    /// <summary>
    /// Stays 1 until 1400 ms and reaches 0 at 2700 ms; at 2050 ms it is 0.5.
    /// </summary>
    public static float Opacity(int elapsed) => 1 - Math.Clamp((elapsed - FadeStartMs) / (float)(FadeEndMs - FadeStartMs), 0, 1);

    /// <summary>
    /// Applies to presentation only; map authority remains with the server.
    /// The death camera starts on the boss and unwinds after the defeat beat.
    /// </summary>
    public static float CameraBlend(int elapsed)
    {
        // Ramps in over the first 200 ms and out over the final 350 ms, taking the smaller; at
        // 3000 ms it is 200/350, about 0.57.
        var input = Math.Min(Math.Clamp(elapsed / 200f, 0, 1),
            Math.Clamp((DurationMs - elapsed) / 350f, 0, 1));
        // Smoothstep, so the blend starts and ends with zero slope: input 0.5 gives 0.5 and input
        // 0.25 gives about 0.16.
        return input * input * (3 - 2 * input);
    }
}

/// <summary>Account-scoped lifetime trackers retained across characters.</summary>
public sealed class LifetimeProgress
{
    public long TrackingStartedAt { get; set; }
    public bool PartialHistory { get; set; }
    public ulong Kills { get; set; }
    public ulong Hits { get; set; }
    public ulong BossKills { get; set; }
    public ulong AbilitiesUsed { get; set; }
    public ulong HealthPotions { get; set; }
    public ulong ManaPotions { get; set; }
    public bool WardrobeChosen { get; set; }
    public string WardrobeOperationId { get; set; } = "";
    public int AuraColor { get; set; }
    public AscendencyProgress Ascendency { get; set; } = new();
    public List<ArenaProgress> Arenas { get; set; } = [];
    /// <summary>Retains merged unknown fields during older-to-newer updates.</summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

public sealed class ArenaProgress
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Wave { get; set; }
    public int ClearedWave { get; set; }
    public bool Completed { get; set; }
}

public sealed class FameBonusLine
{
    public string Name { get; set; } = "";
    public ulong Count { get; set; }
    public int Percent { get; set; }
    public uint Fame { get; set; }
}

/// <summary>One per-death presentation and battle pass event; never a lifetime collection.</summary>
public sealed class LifetimeSummary
{
    /// <summary>
    /// Defaults to 1 when a payload leaves it out.
    /// </summary>
    public int Version { get; set; } = 1;
    public long DiedAt { get; set; }
    /// <summary>
    /// Defaults to "Unknown" when a payload leaves it out.
    /// </summary>
    public string KilledBy { get; set; } = "Unknown";
    public uint BaseFame { get; set; }
    public uint AchievementFame { get; set; }
    public int EquipmentPercent { get; set; }
    public uint EquipmentFame { get; set; }
    public uint TotalFame { get; set; }
    public List<FameBonusLine> Bonuses { get; set; } = [];
    public uint BattlePassXp { get; set; }
    public int BattlePassBefore { get; set; }
    public int BattlePassAfter { get; set; }
    public int BattlePassRewardsUnlocked { get; set; }
    public ulong Kills { get; set; }
    public ulong Hits { get; set; }
    public LifetimeProgress Progress { get; set; } = new();
}

/// <summary>Static values over account preferred size; current stats remain separate.</summary>
public sealed class FameRules
{
    /// <summary>
    /// Thresholds below appear index-aligned with these percents; which index applies is decided
    /// outside this class.
    /// </summary>
    public int[] Percents { get; set; } = [1, 3, 5];
    public ulong[] Kills { get; set; } = [100, 1000, 10_000];
    public ulong[] BossKills { get; set; } = [10, 50, 100];
    public ulong[] Hits { get; set; } = [1000, 10_000, 100_000];
    public ulong[] Abilities { get; set; } = [100, 1000, 10_000];
    public ulong[] Potions { get; set; } = [25, 100, 500];
    public int MaxStatPercent { get; set; } = 2;
    public int ArenaPercent { get; set; } = 2;
}
