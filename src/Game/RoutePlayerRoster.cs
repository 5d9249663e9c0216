/*
 * Reads prefixed server text carrying a JSON roster of players in the current world, checks every
 * field, and replaces the stored members only for a newer revision of the same world. Each member
 * keeps a placeholder Player built from library data, which is reused while its identity is
 * unchanged so callers' references stay valid. Merge joins nearby party members with the roster
 * and prefers a live visible player whose account matches. The static wrapper supplies map and
 * party state and sets the lock and ignore flags on the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects;
using RenlaLio.Utils;

namespace RenlaLio.Game;
public sealed record RoutePlayerRosterSnapshot(string WorldName, int WorldId, int Revision, RoutePlayerIdentity[] Members);
public sealed class RoutePlayerRosterState
{
    /// <summary>
    /// Receive consumes any text with this prefix even when it rejects it, so its result says
    /// whether the text was a roster message, not whether it was applied.
    /// </summary>
    public const string Prefix = "__route_players__|";
    readonly Dictionary<int, (RoutePlayerIdentity Identity, Player Presentation)> _members = [];
    /// <summary>
    /// Set by the first accepted snapshot; snapshots with another world id are dropped until Reset
    /// clears it.
    /// </summary>
    int? _world;
    public int Revision { get; private set; }
    public int Count => _members.Count;
    public void Reset() { _members.Clear(); _world = null; Revision = 0; }
    public bool Receive(string text, string currentMap, bool allowTeleport)
    {
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // Returning true here swallows the text without changing state when teleport is off, no
        // map is set, or the text exceeds 32768 characters.
        if (!allowTeleport || string.IsNullOrEmpty(currentMap) || text.Length > 32768) return true;
        RoutePlayerRosterSnapshot snapshot;
        try { snapshot = System.Text.Json.JsonSerializer.Deserialize<RoutePlayerRosterSnapshot>(text[Prefix.Length..]); }
        catch (System.Text.Json.JsonException) { return true; }
        // Revision must strictly increase: with 5 stored, 5 is rejected and 6 is accepted.
        if (snapshot is null || snapshot.WorldName != currentMap || snapshot.WorldId == 0
            || snapshot.Revision <= Revision || (_world.HasValue && _world.Value != snapshot.WorldId)
            || snapshot.Members is null || snapshot.Members.Length > 64) return true;
        var ids = new HashSet<int>();
        foreach (var member in snapshot.Members)
        {
            // One bad member, including a repeated object id, rejects the whole snapshot, so state
            // is never partly updated. The class check is skipped while the class library is
            // empty.
            if (member is null || member.ObjectId == 0 || member.AccountId <= 0 || !ids.Add(member.ObjectId)
                || string.IsNullOrWhiteSpace(member.Name) || member.Name.Length > 64 || member.Name.Any(char.IsControl)
                || member.Guild is null || member.Guild.Length > 128 || member.Guild.Any(char.IsControl)
                || member.ClassType == 0 || member.Level is < 0 or > 10000
                || member.GuildRank is < 0 or > 100
                || (ObjectLibrary.TypeToClassProps.Count > 0 && !ObjectLibrary.TypeToClassProps.ContainsKey(member.ClassType)))
                return true;
        }
        // When the stored identity compares equal, the old placeholder is reused so IsPresentation
        // keeps matching it; otherwise a new one is built. Keys are unique because duplicates were
        // rejected above.
        var next = snapshot.Members.ToDictionary(member => member.ObjectId,
            member => _members.TryGetValue(member.ObjectId, out var current) && current.Identity == member ? current : (member, Presentation(member)));
        _members.Clear();
        foreach (var item in next) _members.Add(item.Key, item.Value);
        _world = snapshot.WorldId;
        Revision = snapshot.Revision;
        return true;
    }
    static Player Presentation(RoutePlayerIdentity member)
    {
        var player = new Player
        {
            ObjectId = member.ObjectId, AccountId = member.AccountId, Name = member.Name, Type = member.ClassType,
            Skin = member.Skin, Level = member.Level, Guild = member.Guild, GuildRank = member.GuildRank
        };
        ObjectLibrary.TypeToObjectProps.TryGetValue(member.ClassType, out var props);
        player.Properties = props;
        var texture = TextureHelper.CharacterTextureType(member.ClassType, member.Skin);
        // Falls back to the class's own texture when no skin texture exists; data stays null if
        // neither is found.
        if (!ObjectLibrary.TypeToTextureData.TryGetValue(texture, out var data))
            ObjectLibrary.TypeToTextureData.TryGetValue(member.ClassType, out data);
        player.TextureData = data;
        return player;
    }
    /// <summary>
    /// Nearby players come first in their given order, then roster members sorted by name ignoring
    /// case and then by id; the local player and repeated ids are skipped.
    /// </summary>
    public Player[] Merge(IEnumerable<Player> nearby, IReadOnlyDictionary<int, Player> visible, int localPlayerId)
    {
        var output = new List<Player>();
        var ids = new HashSet<int>();
        foreach (var player in nearby)
            if (player is not null && player.ObjectId != localPlayerId && IsCurrent(player, visible) && ids.Add(player.ObjectId))
                output.Add(player);
        foreach (var entry in _members.Values.OrderBy(entry => entry.Identity.Name, StringComparer.OrdinalIgnoreCase)
                 .ThenBy(entry => entry.Identity.ObjectId))
            if (entry.Identity.ObjectId != localPlayerId && ids.Add(entry.Identity.ObjectId))
                output.Add(visible.TryGetValue(entry.Identity.ObjectId, out var live) && live.AccountId == entry.Identity.AccountId
                    ? live : entry.Presentation);
        return [.. output];
    }
    public bool IsPresentation(Player player) => player is not null && _members.TryGetValue(player.ObjectId, out var entry) && ReferenceEquals(entry.Presentation, player);
    /// <summary>
    /// A visible object counts only if it is that exact instance and agrees with the roster's
    /// account; an unseen one counts only if it is this roster's placeholder.
    /// </summary>
    public bool IsCurrent(Player player, IReadOnlyDictionary<int, Player> visible)
        => player is not null && (visible.TryGetValue(player.ObjectId, out var live)
            ? ReferenceEquals(live, player) && (!_members.TryGetValue(player.ObjectId, out var entry) || entry.Identity.AccountId == player.AccountId)
            : IsPresentation(player));
    public static bool HasLiveDetails(Player player, IReadOnlyDictionary<int, Player> visible)
        => player is not null && visible.TryGetValue(player.ObjectId, out var live) && ReferenceEquals(live, player);
}
public static class RoutePlayerRoster
{
    static readonly RoutePlayerRosterState State = new();
    public static int Revision => State.Revision;
    public static void Reset() => State.Reset();
    public static bool TryHandleText(string text, string sender)
        => string.IsNullOrEmpty(sender) && State.Receive(text, Map.Name, Map.AllowPlayerTeleport);
    public static Player[] Players()
    {
        var players = State.Merge(PartyData.NearbyMembers.Select(member => member.Player), Map.Players, Map.LocalPlayerId);
        // Flags are written onto the returned instances, placeholders and live map players alike.
        foreach (var player in players)
        {
            player.Locked = PartyData.LockedPlayers.Contains(player.AccountId);
            player.Ignored = PartyData.IgnoredPlayers.Contains(player.AccountId);
        }
        return players;
    }
    public static bool IsPresentation(Player player) => State.IsPresentation(player);
    public static bool IsAvailable(Player player) => State.IsCurrent(player, Map.Players);
    public static bool HasLiveDetails(Player player) => RoutePlayerRosterState.HasLiveDetails(player, Map.Players);
}
