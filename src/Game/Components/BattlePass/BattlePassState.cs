/*
 * Mirrors the battle pass progress that the server reports as a text message, and sends player
 * requests back as slash commands. Each outgoing action wraps its command string in a PlayerText
 * packet queued on the client and changes no local state. Incoming text goes through
 * TryHandleText, which recognises the prefix, parses pipe-separated fields and overwrites the
 * progress values and the claimed sets together. Version is bumped after each full parse so
 * readers can tell a new snapshot has arrived.
 */
using System;
using System.Collections.Generic;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets.Outgoing;
using Common.Game;

namespace RenlaLio.Game.Components.BattlePass;

public static class BattlePassState
{
    private const string Prefix = "__battlepass__|";
    public static int Xp { get; private set; }
    public static int Level { get; private set; }
    public static int CurrentLevelXp { get; private set; }
    /// <summary>
    /// Stays 1000 until a snapshot arrives, and falls back to 1000 whenever the server sends zero
    /// or a negative value.
    /// </summary>
    public static int XpPerLevel { get; private set; } = 1000;
    public static bool Premium { get; private set; }
    public static int PremiumCost { get; private set; } = 500;
    public static int Gold { get; private set; }
    public static IReadOnlyList<int> DailyMissionXp { get; } = new[] { 100, 200, 300 };
    public static string Result { get; private set; } = "";
    public static string LastReward { get; private set; } = "";
    public static int Version { get; private set; }
    /// <summary>
    /// Hold level or mission numbers; ParseClaimed clears and refills each one on every snapshot.
    /// </summary>
    private static readonly HashSet<int> _claimedFree = new(), _claimedPremium = new(), _claimedDailyMissions = new(), _completedDailyMissions = new();
    /// <summary>
    /// These return the live sets themselves, so callers see later snapshots without asking again.
    /// </summary>
    public static IReadOnlySet<int> ClaimedFree => _claimedFree;
    public static IReadOnlySet<int> ClaimedPremium => _claimedPremium;
    public static IReadOnlySet<int> ClaimedDailyMissions => _claimedDailyMissions;

    public static void RequestStatus() => SendCommand("/bpstatus");
    public static void BuyPremium() => SendCommand("/bppremium");
    /// <summary>
    /// For example, Claim(true, 5) sends "/bpclaim premium 5".
    /// </summary>
    public static void Claim(bool premium, int level) => SendCommand($"/bpclaim {(premium ? "premium" : "free")} {level}");
    public static void ClaimAll() => SendCommand("/bpclaimall");
    public static void ClaimDailyMission(int mission) => SendCommand($"/bpmission {mission}");
    public static bool IsFreeClaimed(int level) => _claimedFree.Contains(level);
    public static bool IsPremiumClaimed(int level) => _claimedPremium.Contains(level);
    public static bool IsDailyMissionClaimed(int mission) => _claimedDailyMissions.Contains(mission);
    public static bool IsDailyMissionCompleted(int mission) => _completedDailyMissions.Contains(mission);
    /// <summary>
    /// True when the catalog returns a reward name for the level that is not blank.
    /// </summary>
    public static bool HasFreeReward(int level) => !string.IsNullOrWhiteSpace(GetFreeReward(level));

    public static string GetFreeReward(int level)
        => BaseItemRewardCatalog.GetFreeBattlePassReward(level);

    public static string GetPremiumReward(int level)
        => BaseItemRewardCatalog.GetPremiumBattlePassReward(level);

    /// <summary>
    /// Returns false only when the text is not a battle pass message. A prefixed message with fewer
    /// than 11 fields is still consumed but changes nothing.
    /// </summary>
    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        // Fields: 0 xp, 1 level, 2 level xp, 3 xp per level, 4 premium flag, 5 premium cost, 6
        // gold, 7 free claims, 8 premium claims, 9 result, 10 last reward, and optionally 11
        // claimed and 12 completed daily missions.
        var parts = text[Prefix.Length..].Split('|');
        if (parts.Length < 11) return true;
        // A field that fails to parse becomes 0 or false rather than keeping the previous value.
        int.TryParse(parts[0], out int xp); int.TryParse(parts[1], out int level);
        int.TryParse(parts[2], out int levelXp); int.TryParse(parts[3], out int perLevel);
        bool.TryParse(parts[4], out bool premium);
        int.TryParse(parts[5], out int cost); int.TryParse(parts[6], out int gold);
        // The level is clamped, so 150 is stored as 100 and -3 as 0.
        Xp = xp; Level = Math.Clamp(level, 0, 100); CurrentLevelXp = levelXp;
        XpPerLevel = perLevel <= 0 ? 1000 : perLevel; Premium = premium; PremiumCost = cost; Gold = gold;
        Result = parts[9]; LastReward = parts[10];
        ParseClaimed(parts[7], _claimedFree); ParseClaimed(parts[8], _claimedPremium);
        // If the optional fields are absent, the daily mission sets are emptied.
        ParseClaimed(parts.Length > 11 ? parts[11] : "", _claimedDailyMissions);
        ParseClaimed(parts.Length > 12 ? parts[12] : "", _completedDailyMissions);
        Version++;
        return true;
    }

    /// <summary>
    /// Parses a comma list such as "1, 2,,x,5" into {1, 2, 5}. Blanks and non-numbers are skipped
    /// and duplicates collapse.
    /// </summary>
    private static void ParseClaimed(string raw, HashSet<int> target)
    {
        target.Clear();
        foreach (string part in (raw ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(part, out int level)) target.Add(level);
    }

    private static void SendCommand(string command)
    {
        var packet = PlayerText.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}
