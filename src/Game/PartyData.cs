/*
 * The local player's view of other players: the party members in this world, and the accounts the
 * player locked (kept at the top of lists) or ignored (their chat is hidden). Lock and ignore are
 * kept on this client; they also set the flag on the player passed in, so an open list shows it at
 * once.
 */
using RenlaLio.Game.Objects;

namespace RenlaLio.Game;

public sealed record PartyMember(Player Player);

public static class PartyData
{
    public static readonly HashSet<int> LockedPlayers = [];
    public static readonly HashSet<int> IgnoredPlayers = [];

    /// <summary>
    /// Players in this world who share the local player's party, in object id order.
    /// </summary>
    public static IEnumerable<PartyMember> NearbyMembers
    {
        get
        {
            var local = Map.LocalPlayer;
            if (local == null || local.PartyId == 0) return [];
            return Map.Players.Values
                .Where(player => player != local && player.PartyId == local.PartyId)
                .OrderBy(player => player.ObjectId)
                .Select(player => new PartyMember(player))
                .ToArray();
        }
    }

    public static void LockPlayer(Player player) => Set(LockedPlayers, player, true, value => player.Locked = value);
    public static void UnlockPlayer(Player player) => Set(LockedPlayers, player, false, value => player.Locked = value);
    public static void IgnorePlayer(Player player) => Set(IgnoredPlayers, player, true, value => player.Ignored = value);
    public static void UnignorePlayer(Player player) => Set(IgnoredPlayers, player, false, value => player.Ignored = value);

    private static void Set(HashSet<int> accounts, Player player, bool on, Action<bool> flag)
    {
        if (player == null) return;
        if (on) accounts.Add(player.AccountId);
        else accounts.Remove(player.AccountId);
        flag(on);
    }
}
