using System.Text.Json;

namespace RenlaLio.Game.Components.ItemAlbum;

/// <summary>
/// Reply payload: the album counts and every item, discovered or not.
/// </summary>
public sealed class ItemAlbumStatus
{
    public int RequestId { get; set; }
    public int DiscoveredItems { get; set; }
    public int TotalItems { get; set; }
    public string Error { get; set; } = "";
    public ItemAlbumEntry[] Items { get; set; } = [];
}

/// <summary>
/// The item album, asked for with "/itemalbum requestId" and answered with
/// "__item_album__|" and the status as JSON, in the manner of the bestiary.
/// </summary>
public static class ItemAlbumState
{
    private const string Prefix = "__item_album__|";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static int _requestId;

    public static ItemAlbumStatus Status { get; private set; } = new();
    public static ItemAlbumEntry[] Entries { get; private set; } = [];
    /// <summary>
    /// Increased on every state change so views can tell when to rebuild.
    /// </summary>
    public static int Version { get; private set; }
    public static bool Loading { get; private set; }

    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        try
        {
            var status = JsonSerializer.Deserialize<ItemAlbumStatus>(text[Prefix.Length..], JsonOptions) ?? new ItemAlbumStatus();
            // A reply to an earlier request is stale but still handled.
            if (status.RequestId != _requestId) return true;
            Status = status;
            Entries = status.Items ?? [];
        }
        catch (JsonException)
        {
            Status = new ItemAlbumStatus { Error = "Item album data could not be read." };
            Entries = [];
        }

        Loading = false;
        Version++;
        return true;
    }

    public static void RequestStatus()
    {
        _requestId++;
        Loading = true;
        Version++;
        Networking.Packets.Outgoing.PlayerText packet = Networking.Packets.BasePacket<Networking.Packets.Outgoing.PlayerText>.CreatePacket();
        packet.Text = $"/itemalbum {_requestId}";
        Networking.Client.QueuePacket(packet);
    }
}
