/*
 * Parses bestiary replies that arrive as chat text made of a fixed prefix and a JSON body, and
 * keeps the latest status plus a merged creature list for the UI. RequestStatus sends a "/bestiary
 * all" command tagged with a fresh request id, clears collected pages and sets Loading.
 * TryHandleText then accepts replies, ignoring streamed pages whose id does not match and
 * unstreamed replies that arrive while a load is pending. Merge accumulates streamed pages by page
 * number until every page has been seen. Version rises on every request and on every accepted or
 * unreadable reply, so readers can detect changes by comparing it.
 */
using RenlaLio.Utils;

using System.Text.Json;

namespace RenlaLio.Game.Components.Bestiary;

public sealed class BestiaryStatus
{
    public bool Streamed { get; set; }
    public int RequestId { get; set; }
    public ulong TotalDefeats { get; set; }
    public ulong KillingBlows { get; set; }
    public ulong Assists { get; set; }
    public ulong BossDefeats { get; set; }
    public ulong GodDefeats { get; set; }
    public ulong OryxDefeats { get; set; }
    public int DiscoveredSpecies { get; set; }
    public int TotalSpecies { get; set; }
    public int CatalogPages { get; set; } = 1;
    public int CatalogPage { get; set; }
    public int AchievementPoints { get; set; }
    public string Error { get; set; } = "";
    public BestiaryCreature[] Creatures { get; set; } = [];
    public BestiaryAchievement[] Achievements { get; set; } = [];
}

public sealed class BestiaryCreature
{
    public ushort ObjectType { get; set; }
    public bool Discovered { get; set; }
    public ulong Defeated { get; set; }
    public ulong KillingBlows { get; set; }
    public bool Boss { get; set; }
    public string Name { get; set; } = "";
    public string Family { get; set; } = "";
    public string Location { get; set; } = "";
    public int Level { get; set; }
    public int MaxHp { get; set; }
    public int Defense { get; set; }
    public int BaseXp { get; set; }
    public int MaxDamage { get; set; }
    public ushort[] Drops { get; set; } = [];
}

public sealed class BestiaryAchievement
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ulong Progress { get; set; }
    public ulong Target { get; set; }
    public int Points { get; set; }
    public bool Completed { get; set; }
    public int RewardFame { get; set; }
    public bool RewardClaimed { get; set; }
}

public static class BestiaryState
{
    private const string Prefix = "__bestiary__|";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Pages received for the current request, keyed by catalog page number; sorted keys make
    /// Entries come out in page order whatever order the pages arrive in.
    /// </summary>
    private static readonly System.Collections.Generic.SortedDictionary<int, BestiaryCreature[]> Pages = [];
    /// <summary>
    /// Id of the latest request; streamed replies must echo it in RequestId or they are dropped.
    /// </summary>
    private static int _requestId;

    public static BestiaryStatus Status { get; private set; } = new();
    public static BestiaryCreature[] Entries { get; private set; } = [];
    public static int Version { get; private set; }
    public static bool Loading { get; private set; }

    /// <summary>
    /// Folds the just-accepted Status into Entries. A streamed page is stored under its page
    /// number, Entries is rebuilt from all stored pages, and Loading stays true until there are as
    /// many distinct pages as CatalogPages. For example, with CatalogPages 3 and pages 0 and 2
    /// received, Count 2 &lt; 3 keeps Loading true. A page sent twice overwrites its slot, so it is
    /// counted once.
    /// </summary>
    private static void Merge()
    {
        if (Status.Streamed)
        {
            Pages[Status.CatalogPage] = Status.Creatures;
            Entries = [.. Pages.Values.SelectMany(values => values)];
            Loading = Pages.Count < Status.CatalogPages;
        }
        else
        {
            // Unstreamed replies replace Entries wholesale and end loading.
            Entries = Status.Creatures;
            Loading = false;
        }
    }

    /// <summary>
    /// Returns true for any text carrying the prefix, even when the payload is ignored or
    /// unreadable, so the caller can treat it as consumed; any other text, including null or
    /// whitespace, returns false.
    /// </summary>
    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // A JSON null literal deserializes to null and is replaced by an empty status, which
            // counts as unstreamed.
            BestiaryStatus status = JsonSerializer.Deserialize<BestiaryStatus>(
                text[Prefix.Length..],
                JsonOptions) ?? new BestiaryStatus();
            // Stale replies are consumed without touching Status, Entries or Version.
            if (status.Streamed && status.RequestId != _requestId || !status.Streamed && Loading)
            {
                return true;
            }
            Status = status;
            Merge();
        }
        catch (JsonException)
        {
            // An unreadable payload ends any pending load and replaces Status with an error-only
            // status, while Entries keeps its previous contents.
            Loading = false;
            Status = new BestiaryStatus { Error = "Bestiary data could not be read." };
        }

        Version++;
        return true;
    }

    public static void RequestStatus(int page = 0)
    {
        // Bumping the id first makes pages still arriving for an earlier request fail the id check
        // in TryHandleText.
        _requestId++;
        // Clearing before the command goes out keeps old pages from mixing into the new result and
        // lets the UI show an empty, loading list at once.
        Pages.Clear();
        Entries = [];
        Loading = true;
        Version++;
        Networking.Packets.Outgoing.PlayerText packet = Networking.Packets.BasePacket<Networking.Packets.Outgoing.PlayerText>.CreatePacket();
        packet.Text = $"/bestiary all {_requestId}";
        Networking.Client.QueuePacket(packet);
    }
}
