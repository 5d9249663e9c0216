/*
 * Keeps the client's copy of the daily login calendar in static properties. Requests go out as
 * player chat text through the packet queue. The server's reply arrives as one pipe-delimited text
 * line, which TryHandleText parses into those properties. Each full parse bumps Version so that
 * polling views know to redraw.
 */
using RenlaLio.Networking;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Daily;

public static class DailyCalendarState
{
    /// <summary>
    /// A text line is a calendar reply only if it starts with this marker, compared ordinally.
    /// </summary>
    private const string Prefix = "__daily_calendar__|";
    public static string WeekStart { get; private set; } = "";
    public static int ClaimedMask { get; private set; }
    public static int MilestoneClaimedMask { get; private set; }
    public static int TodayIndex { get; private set; }
    public static string Result { get; private set; } = "";
    public static int Version { get; private set; }
    public static string[] Rewards { get; private set; } = Array.Empty<string>();
    public static string[] MilestoneRewards { get; private set; } = Array.Empty<string>();

    public static void RequestStatus() => SendCommand("/calendarstatus");
    public static void ClaimToday() => SendCommand("/claimdaily");
    public static void ClaimMilestone(int index) => SendCommand($"/claimdailymilestone {index}");
    /// <summary>
    /// Bit n of ClaimedMask marks day index n; for example, mask 5 (binary 101) means days 0 and 2
    /// are claimed.
    /// </summary>
    public static bool IsClaimed(int dayIndex) => (ClaimedMask & (1 << dayIndex)) != 0;
    public static bool IsMilestoneClaimed(int index) => (MilestoneClaimedMask & (1 << index)) != 0;

    /// <summary>
    /// Returns false only for text that is not a calendar reply. A reply with too few fields still
    /// returns true but changes nothing and leaves Version as it is.
    /// </summary>
    public static bool TryHandleText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        var parts = text[Prefix.Length..].Split('|');
        // The fields are week start, claimed mask, today index, result and rewards, with an
        // optional milestone mask and milestone rewards after them.
        if (parts.Length < 5)
            return true;
        WeekStart = parts[0];
        // A field that fails to parse leaves 0, so a bad mask reads as nothing claimed.
        int.TryParse(parts[1], out var mask);
        int.TryParse(parts[2], out var todayIndex);
        ClaimedMask = mask;
        Result = parts[3];
        Rewards = parts[4].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length > 5 && int.TryParse(parts[5], out var milestoneMask))
            MilestoneClaimedMask = milestoneMask;
        else
            MilestoneClaimedMask = 0;
        MilestoneRewards = parts.Length > 6
            ? parts[6].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();
        // One reward name outside ActiveItemPool empties both lists and replaces Result. This runs
        // before the clamp, so TodayIndex then becomes 0.
        if (Rewards.Any(reward => !ActiveItemPool.IsAllowedName(reward)) ||
            MilestoneRewards.Any(reward => !ActiveItemPool.IsAllowedName(reward)))
        {
            Rewards = Array.Empty<string>();
            MilestoneRewards = Array.Empty<string>();
            Result = "Reward catalog is unavailable. Refresh calendar status.";
        }
        // With 28 rewards, a sent index of 30 becomes 27; with no rewards it becomes 0.
        TodayIndex = Math.Clamp(todayIndex, 0, Math.Max(0, Rewards.Length - 1));
        Version++;
        return true;
    }

    private static void SendCommand(string command)
    {
        var packet = PlayerText.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}
