/*
 * Holds the client's skill tree state as static properties, filled from server text messages that
 * start with a fixed prefix and are split on '|'. Requests go out as slash commands queued in
 * PlayerText packets. TryHandleText accepts two layouts: five or more fields (fame, scrap, encoded
 * result, account skills, character skills), or a three- or four-field legacy layout that carries
 * only account skills. Version increments whenever parsed data or the selected tree changes, so
 * readers can detect updates by comparing it.
 */
using System;
using System.Linq;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.SkillTree;

public static class SkillTreeState
{
    private const string Prefix = "__skill_tree__|";

    public static uint Fame { get; private set; }
    public static int Scrap { get; private set; }
    public static string Result { get; private set; } = "";
    public static SkillTreeKind CurrentTree { get; private set; } = SkillTreeKind.Character;
    public static SkillEntry[] AccountSkills { get; private set; } = [];
    public static SkillEntry[] CharacterSkills { get; private set; } = [];

    public static SkillEntry[] Skills
        => CurrentTree == SkillTreeKind.Account ? AccountSkills : CharacterSkills;
    public static int Version { get; private set; }

    public static void RequestStatus() => SendCommand("/skillstatus");

    public static void SetTree(SkillTreeKind tree)
    {
        // Selecting the tree already shown returns early and leaves Version unchanged.
        if (CurrentTree == tree)
            return;

        CurrentTree = tree;
        Version++;
    }

    public static void BuySkill(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        // The tree name follows CurrentTree, so buying "x" while on the account tree sends
        // "/buyskill account x".
        string tree = CurrentTree == SkillTreeKind.Account ? "account" : "character";
        SendCommand("/buyskill " + tree + " " + id);
    }
    public static System.Collections.Generic.IEnumerable<SkillEntry> AllSkills()
        => AccountSkills.Concat(CharacterSkills);

    public static bool TryHandleText(string? text)
    {
        // Returns false only for unprefixed text. Prefixed text with fewer than three fields still
        // returns true but changes nothing.
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        string[] parts = text[Prefix.Length..].Split('|');
        if (parts.Length >= 5)
        {
            // A failed parse leaves 0. A negative scrap value is clamped to 0.
            _ = uint.TryParse(parts[0], out uint fame);
            _ = int.TryParse(parts[1], out int scrap);
            Fame = fame;
            Scrap = Math.Max(0, scrap);
            Result = Decode(parts[2]);
            AccountSkills = ParseSkills(parts[3]);
            CharacterSkills = ParseSkills(parts[4]);
            Version++;
            return true;
        }

        // Three or four fields fall through to the legacy layout.
        if (parts.Length >= 3)
            ParseLegacy(parts);
        return true;
    }

    private static void ParseLegacy(string[] parts)
    {
        _ = uint.TryParse(parts[0], out uint fame);
        Fame = fame;
        Scrap = 0;
        // Unlike the five-field layout, the legacy result text is not percent-decoded.
        Result = parts[1];
        AccountSkills = ParseLegacySkills(parts[2]);
        CharacterSkills = [];
        Version++;
    }
    private static SkillEntry[] ParseSkills(string raw)
    {
        var skills = new System.Collections.Generic.List<SkillEntry>();
        foreach (string entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] p = entry.Split('^');
            // Entries with fewer than ten '^' fields are dropped without notice. An optional
            // eleventh field supplies ParentId. Level and cost are clamped to at least 0, and max
            // level to at least 1.
            if (p.Length < 10)
                continue;
            _ = int.TryParse(p[2], out int level);
            _ = int.TryParse(p[3], out int maxLevel);
            _ = int.TryParse(p[4], out int cost);
            skills.Add(new SkillEntry(
                p[0], Decode(p[1]), Math.Max(0, level), Math.Max(1, maxLevel), Math.Max(0, cost),
                p[5], Decode(p[6]), Decode(p[7]), Decode(p[8]), Decode(p[9]), p.Length > 10 ? Decode(p[10]) : ""));
        }
        return skills.ToArray();
    }

    private static SkillEntry[] ParseLegacySkills(string raw)
    {
        var skills = new System.Collections.Generic.List<SkillEntry>();
        foreach (string entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] p = entry.Split('^');
            if (p.Length < 7)
                continue;
            _ = int.TryParse(p[2], out int level);
            _ = int.TryParse(p[3], out int maxLevel);
            _ = int.TryParse(p[4], out int cost);
            // Legacy entries get currency "fame" and category "legacy", and p[5] serves as both
            // ShortStat and Icon.
            skills.Add(new SkillEntry(p[0], p[1], Math.Max(0, level), Math.Max(1, maxLevel), Math.Max(0, cost), "fame", p[5], p[6], "legacy", p[5], ""));
        }
        return skills.ToArray();
    }

    /// <summary>
    /// Null becomes an empty string before percent escapes are decoded.
    /// </summary>
    private static string Decode(string value) => Uri.UnescapeDataString(value ?? "");

    private static void SendCommand(string command)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}

public readonly record struct SkillEntry(string Id,
    string Name,
    int Level,
    int MaxLevel,
    int NextCost,
    string Currency,
    string ShortStat,
    string Description,
    string Category,
    string Icon,
    string ParentId);
