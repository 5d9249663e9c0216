/*
 * Prepares guild data for display: filters guilds by name and free places, orders members by a
 * chosen column, and checks whether an upgrade is allowed. Each method is static and returns a
 * fresh result from its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaLio.Game.Components.Guild;
public readonly record struct GuildActivityEntry(long Id, long At, string Kind, string Actor, string Detail);
public static class GuildViewData
{
    /// <summary>
    /// A null or blank query becomes an empty string, which every name contains, so only the
    /// vacancies flag then filters.
    /// </summary>
    public static GuildListEntry[] FilterGuilds(IEnumerable<GuildListEntry> guilds, string query, bool vacanciesOnly) =>
        guilds.Where(g => (!vacanciesOnly || g.Members < g.Capacity)
            && g.Name.Contains(query?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)).ToArray();
    public static GuildMemberEntry[] SortMembers(IEnumerable<GuildMemberEntry> members, GuildMemberSort sort, bool descending)
    {
        IOrderedEnumerable<GuildMemberEntry> ordered = sort switch {
            GuildMemberSort.Rank => descending ? members.OrderByDescending(m => m.Rank) : members.OrderBy(m => m.Rank),
            GuildMemberSort.Deposited => descending ? members.OrderByDescending(m => m.FameContributed) : members.OrderBy(m => m.FameContributed),
            GuildMemberSort.Stars => descending ? members.OrderByDescending(m => m.Stars) : members.OrderBy(m => m.Stars),
            GuildMemberSort.Fame => descending ? members.OrderByDescending(m => m.CurrentFame) : members.OrderBy(m => m.CurrentFame),
            GuildMemberSort.Name => descending ? members.OrderByDescending(m => m.Name, StringComparer.OrdinalIgnoreCase) : members.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
            _ => descending ? members.OrderByDescending(m => m.IsOnline).ThenByDescending(m => m.LastSeenUnix) : members.OrderBy(m => m.IsOnline).ThenBy(m => m.LastSeenUnix)
        };
        // Ties under any sort fall back to case-insensitive name, always ascending even when
        // descending is set.
        return ordered.ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Checking cost &gt;= 0 first makes the cast to ulong safe, letting it compare with the uint
    /// fame.
    /// </summary>
    public static bool CanUpgrade(bool preview, int rank, int level, int cost, uint fame) => !preview && rank >= 30 && level < 100 && cost >= 0 && fame >= (ulong)cost;
}
