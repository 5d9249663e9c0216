/*
 * Keeps the client's guild model in static properties that are filled from server text messages.
 * Actions go out as slash commands inside player text packets. Incoming data is sender-less text
 * that TryHandleText recognizes by prefix, splits on '|', ';' and '^', and URL-unescapes. A status
 * message rewrites the snapshot and increments Version, and a history message replaces History and
 * increments HistoryVersion, so views can detect changes by comparing these counters. History is
 * accepted only for the current, non-preview guild and is cleared when the guild changes.
 */
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.Guild;

/// <summary>
/// One member row. Fields missing from the message default to zero, false and zero last-seen.
/// </summary>
public readonly record struct GuildMemberEntry(
    string Name,
    int Rank,
    uint FameContributed,
    int Stars,
    uint CurrentFame,
    bool IsOnline,
    long LastSeenUnix);

/// <summary>
/// One row of the guild list. Capacity is never below 5.
/// </summary>
public readonly record struct GuildListEntry(
    string Name,
    int Members,
    int Level,
    int Capacity,
    bool IsOpen,
    bool IsInvited);

public static class GuildState
{
    private const string Prefix = "__guild__|";
    private const string OpenPrefix = "__guild_open__";
    public static bool InGuild { get; private set; }
    public static bool IsPreview { get; private set; }
    public static string GuildName { get; private set; } = "";
    public static uint CurrentFame { get; private set; }
    public static uint TotalFame { get; private set; }
    public static int LootBoostLevel { get; private set; }
    public static int FameDropLevel { get; private set; }
    public static int MemberCapacityLevel { get; private set; }
    /// <summary>
    /// -1 means no upgrade cost was received, and it is also the value restored when the player is
    /// not in a guild.
    /// </summary>
    public static int LootBoostNextCost { get; private set; } = -1;
    public static int FameDropNextCost { get; private set; } = -1;
    public static int MemberCapacityNextCost { get; private set; } = -1;
    public static int MemberCapacity { get; private set; } = 5;
    public static string Description { get; private set; } = "";
    public static bool IsOpen { get; private set; } = true;
    public static int MyRank { get; private set; }
    public static GuildMemberEntry[] Members { get; private set; } = [];
    public static GuildListEntry[] Guilds { get; private set; } = [];
    public static int Version { get; private set; }

    /// <summary>
    /// Each action only queues text, so the properties change only once the server answers with a
    /// status message.
    /// </summary>
    public static void RequestStatus() => SendCommand("/guildstatus");
    public static void PreviewGuild(string name) => SendCommand($"/guildpreview {name.Trim()}");
    public static void BuyLootBoost() => SendCommand("/guildupgrade lootboost");
    public static void BuyFameDrop() => SendCommand("/guildupgrade famedrop");
    public static void BuyMemberCapacity() => SendCommand("/guildupgrade members");
    /// <summary>
    /// The amount is sent as trimmed text with no numeric check here.
    /// </summary>
    public static void DepositFame(string amount) => SendCommand($"/guilddeposit {amount.Trim()}");
    public static void SaveDescription(string description) => SendCommand($"/guilddesc {description.Trim()}");
    public static void SetOpen(bool isOpen) => SendCommand(isOpen ? "/guildopen open" : "/guildopen invite");
    public static void Invite(string name) => SendCommand($"/guildinvite {name.Trim()}");
    public static void LeaveGuild() => SendCommand("/guildleave");
    public static void DeleteGuild() => SendCommand("/guilddelete");
    public static void Promote(string name) => SendCommand($"/guildpromote {name.Trim()}");
    public static void Demote(string name) => SendCommand($"/guilddemote {name.Trim()}");
    public static void Discharge(string name) => SendCommand($"/guilddischarge {name.Trim()}");
    public static void TransferFounder(string name) => SendCommand($"/guildtransferfounder {name.Trim()}");
    public static void CreateGuild(string name) => SendCommand($"/guildcreate {name.Trim()}");
    public static void JoinGuild(string name) => SendCommand($"/guildjoin {name.Trim()}");
    public static void DeclineInvite(string name) => SendCommand($"/guilddecline {name.Trim()}");
    public static GuildActivityEntry[] History { get; private set; } = [];
    public static int HistoryVersion { get; private set; }
    /// <summary>
    /// The last raw history payload, kept so that an identical repeat is not parsed again.
    /// </summary>
    private static string _historyPayload = "";

    /// <summary>
    /// Returns true when the text is consumed as a guild message, even if it is then ignored as
    /// malformed or stale. Text with a non-empty sender is always left to other handlers.
    /// </summary>
    public static bool TryHandleText(string text, string sender = "")
    {
        if (!string.IsNullOrEmpty(sender))
            return false;
        if (text?.StartsWith("__guild_history__|", StringComparison.Ordinal) == true)
        {
            // Splitting with a limit of 2 separates the escaped guild name from the whole payload.
            var historyParts = text["__guild_history__|".Length..].Split('|', 2);
            // History applies only to the guild the player is actually in, and an unchanged
            // payload is skipped.
            if (historyParts.Length == 2 && InGuild && !IsPreview &&
                Uri.UnescapeDataString(historyParts[0]) == GuildName && historyParts[1] != _historyPayload)
            {
                _historyPayload = historyParts[1];
                var entries = new List<GuildActivityEntry>();
                foreach (var raw in historyParts[1].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = raw.Split('^');
                    // An entry needs exactly five '^' fields: a numeric id, a timestamp inside the
                    // accepted range, and three escaped strings. Any other entry is dropped
                    // without error.
                    if (f.Length == 5 && long.TryParse(f[0], out var id) && long.TryParse(f[1], out var at) &&
                        at is >= 0 and <= 253402300799)
                        entries.Add(new(id, at, Uri.UnescapeDataString(f[2]), Uri.UnescapeDataString(f[3]), Uri.UnescapeDataString(f[4])));
                }
                History = entries.ToArray();
                HistoryVersion++;
            }
            return true;
        }
        if (text == OpenPrefix)
        {
            // The exact marker opens the guild window through the game sprite, if one exists.
            Map.GameSprite?.GuildWindow.OpenFromStatus();
            return true;
        }
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        Client.IsConnecting = false;
        Client.IsReconnecting = false;
        var parts = text[Prefix.Length..].Split('|');
        if (parts.Length < 1) return true;
        // Field 0 selects the mode: "ok" means a member, "preview" means viewing another guild,
        // and anything else means no guild.
        InGuild = parts[0] == "ok";
        IsPreview = parts[0] == "preview";
        if (!InGuild && !IsPreview)
        {
            ResetHistory();
            GuildName = "";
            IsPreview = false;
            CurrentFame = TotalFame = 0;
            LootBoostLevel = FameDropLevel = MemberCapacityLevel = 0;
            LootBoostNextCost = FameDropNextCost = MemberCapacityNextCost = -1;
            MemberCapacity = 5;
            Description = "";
            MyRank = 0;
            IsOpen = true;
            Members = [];
            Guilds = parts.Length > 1 ? ParseGuilds(parts[1]) : [];
            Version++;
            return true;
        }
        // A status with fewer than 9 fields keeps every value except the two flags already set.
        if (parts.Length < 9) return true;
        var name = Uri.UnescapeDataString(parts[1]);
        // History is cleared on a guild change or a preview, so one guild's log is never shown
        // under another.
        if (name != GuildName || IsPreview) ResetHistory();
        GuildName = name;
        // A TryParse failure leaves 0 in the out value, so bad numbers become zero.
        uint.TryParse(parts[2], out var current);
        uint.TryParse(parts[3], out var total);
        int.TryParse(parts[4], out var loot);
        int.TryParse(parts[5], out var fame);
        int.TryParse(parts[6], out var lootNext);
        int.TryParse(parts[7], out var fameNext);
        CurrentFame = current;
        TotalFame = total;
        LootBoostLevel = Math.Clamp(loot, 0, 100);
        FameDropLevel = Math.Clamp(fame, 0, 100);
        LootBoostNextCost = lootNext;
        FameDropNextCost = fameNext;
        Members = ParseMembers(parts[8]);
        Description = parts.Length > 9 ? Uri.UnescapeDataString(parts[9]) : "";
        // Trailing fields are optional. Missing ones give rank 0, member level 0, next cost -1 and
        // capacity 5, with capacity never below 5.
        int.TryParse(parts.Length > 10 ? parts[10] : "0", out var rank);
        MyRank = rank;
        int.TryParse(parts.Length > 11 ? parts[11] : "0", out var member);
        int.TryParse(parts.Length > 12 ? parts[12] : "-1", out var next);
        int.TryParse(parts.Length > 13 ? parts[13] : "5", out var cap);
        MemberCapacityLevel = Math.Clamp(member, 0, 100);
        MemberCapacityNextCost = next;
        MemberCapacity = Math.Max(5, cap);
        // The guild list is read from field 14 when there are at least 15 fields, or otherwise
        // from field 11 when there are at least 12.
        Guilds = parts.Length > 14 ? ParseGuilds(parts[14]) : parts.Length > 11 ? ParseGuilds(parts[11]) : [];
        // Open unless field 15 exists and is "0". For example, "0" gives invite-only and "1" or an
        // absent field gives open.
        IsOpen = parts.Length <= 15 || parts[15] != "0";
        Version++;
        return true;
    }

    /// <summary>
    /// Parses ';'-separated, trimmed entries of the form name^rank^contributed, with optional
    /// stars, current fame, online flag and last-seen time. Entries with fewer than 3 fields are
    /// skipped, and "Ann^2^150" becomes rank 2 with 150 contributed, 0 stars, offline.
    /// </summary>
    private static GuildMemberEntry[] ParseMembers(string raw)
    {
        List<GuildMemberEntry> rows = [];
        foreach (var item in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = item.Split('^');
            if (pair.Length < 3) continue;
            int.TryParse(pair[1], out var rank);
            uint.TryParse(pair[2], out var contributed);
            int.TryParse(pair.Length > 3 ? pair[3] : "0", out var stars);
            uint.TryParse(pair.Length > 4 ? pair[4] : "0", out var current);
            var online = pair.Length > 5 && pair[5] == "1";
            long.TryParse(pair.Length > 6 ? pair[6] : "0", out var lastSeen);
            rows.Add(new(Uri.UnescapeDataString(pair[0]), rank, contributed, stars, current, online, lastSeen));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Increments HistoryVersion as well, so views notice the now-empty log.
    /// </summary>
    private static void ResetHistory()
    {
        History = [];
        _historyPayload = "";
        HistoryVersion++;
    }

    /// <summary>
    /// Parses entries of the form name^members^level, with optional capacity, open and invited
    /// fields. Open is true unless the field is "0", invited is true only for "1", and entries with
    /// fewer than 3 fields are skipped.
    /// </summary>
    private static GuildListEntry[] ParseGuilds(string raw)
    {
        List<GuildListEntry> rows = [];
        foreach (var item in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = item.Split('^');
            if (pair.Length < 3) continue;
            int.TryParse(pair[1], out var members);
            int.TryParse(pair[2], out var level);
            int.TryParse(pair.Length > 3 ? pair[3] : "5", out var capacity);
            rows.Add(new(Uri.UnescapeDataString(pair[0]), members, level, Math.Max(5, capacity), pair.Length <= 4 || pair[4] != "0", pair.Length > 5 && pair[5] == "1"));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Wraps the command in a PlayerText packet and queues it on the client.
    /// </summary>
    private static void SendCommand(string command)
    {
        var text = BasePacket<PlayerText>.CreatePacket();
        text.Text = command;
        Client.QueuePacket(text);
    }
}
