/*
 * Keeps the client's crate state, which arrives as chat text starting with a fixed prefix followed
 * by a JSON CrateMessage. TryHandleText parses that text and checks catalogs and previews against
 * ActiveItemPool. It stores the result in Message, and also in CatalogMessage for catalogs, then
 * bumps Version and opens the crate window for catalog or preview kinds. RequestCatalog, Preview
 * and Open send slash commands as PlayerText packets. Reset clears both messages.
 */
using System;
using System.Linq;
using System.Text.Json;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Crates;

public static class CrateState
{
    /// <summary>
    /// The JSON payload is everything after this prefix, which is matched with ordinal comparison.
    /// </summary>
    private const string Prefix = "__crate__|";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public static CrateMessage Message { get; private set; }
    public static CrateMessage CatalogMessage { get; private set; }
    /// <summary>
    /// Increases on every handled message, parse failure and Reset, so readers can compare it with
    /// a saved value to detect that the messages changed.
    /// </summary>
    public static int Version { get; private set; }

    public static bool TryHandleText(string text)
    {
        // Returning false passes ordinary text back to the caller; from here on the method returns
        // true even if the payload fails to parse.
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            Message = JsonSerializer.Deserialize<CrateMessage>(text[Prefix.Length..], JsonOptions);
            if (string.Equals(Message?.Kind, "catalog", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps only non-null crates with at least one reward, whose own type and every
                // reward type are visible; a crate with rewards {1, 2} where 2 is hidden is
                // dropped.
                Message.Crates = (Message.Crates ?? Array.Empty<CrateCatalogEntry>())
                    .Where(crate => crate != null && ActiveItemPool.IsVisible(crate.CrateType) &&
                                    crate.Rewards != null && crate.Rewards.Length > 0 &&
                                    crate.Rewards.All(type => ActiveItemPool.IsVisible(type)))
                    .ToArray();
                // CatalogMessage keeps the filtered catalog after a later preview or error
                // replaces Message.
                CatalogMessage = Message;
            }
            else if (string.Equals(Message?.Kind, "preview", StringComparison.OrdinalIgnoreCase) &&
                     (Message.Rewards == null || Message.Rewards.Length == 0 ||
                      !Message.Rewards.All(type => ActiveItemPool.IsVisible(type))))
            {
                // A preview with no rewards or any hidden reward becomes an error, so no window
                // opens for it and Open will not send.
                Message = new CrateMessage
                {
                    Kind = "error",
                    Error = "This reward pool is unavailable. Refresh the catalog."
                };
            }
            // If the JSON was the literal null, Message is null here; no window opens, but Version
            // still increases.
            Version++;
            if (string.Equals(Message?.Kind, "catalog", StringComparison.OrdinalIgnoreCase))
                Map.GameSprite?.CrateWindow.OpenCatalog();
            else if (string.Equals(Message?.Kind, "preview", StringComparison.OrdinalIgnoreCase))
                Map.GameSprite?.CrateWindow.Open();
        }
        catch (JsonException)
        {
            // Malformed JSON replaces Message with an error but leaves CatalogMessage unchanged.
            Message = new CrateMessage
            {
                Kind = "error",
                Error = "The crate response could not be read."
            };
            Version++;
        }
        return true;
    }

    public static void Open(string token)
    {
        // Kind is compared here case-insensitively, as in TryHandleText. Rewards are checked
        // again because Message may have changed since the preview arrived.
        if (!string.Equals(Message?.Kind, "preview", StringComparison.OrdinalIgnoreCase) ||
            Message.Rewards == null || Message.Rewards.Length == 0 ||
            !Message.Rewards.All(type => ActiveItemPool.IsVisible(type))) return;
        SendCommand("/crateopen " + token);
    }

    public static void RequestCatalog()
    {
        SendCommand("/crates");
    }

    public static void Preview(string crateId)
    {
        SendCommand("/cratepreview " + crateId);
    }

    public static void Reset()
    {
        Message = null;
        CatalogMessage = null;
        Version++;
    }

    private static void SendCommand(string command)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}

/// <summary>
/// Initializer defaults apply to properties missing from the JSON; an explicit JSON null still sets
/// null, which is why Rewards and Crates are checked for null.
/// </summary>
public sealed class CrateMessage
{
    public string Kind { get; set; } = "";
    public string Token { get; set; } = "";
    public string CrateId { get; set; } = "";
    public string Name { get; set; } = "";
    public ushort CrateType { get; set; }
    public string Accent { get; set; } = "8A66B8";
    public ushort[] Rewards { get; set; } = Array.Empty<ushort>();
    public string[] RewardRarities { get; set; } = Array.Empty<string>();
    public CratePoolEntry[] Pools { get; set; } = Array.Empty<CratePoolEntry>();
    public string RewardRarity { get; set; } = "Common";
    public ushort[] Roll { get; set; } = Array.Empty<ushort>();
    public string[] RollRarities { get; set; } = Array.Empty<string>();
    public ushort RewardType { get; set; }
    public int FinalIndex { get; set; }
    public string Destination { get; set; } = "";
    public string Error { get; set; } = "";
    public int Remaining { get; set; }
    public CrateCatalogEntry[] Crates { get; set; } = Array.Empty<CrateCatalogEntry>();
}

public sealed class CrateCatalogEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ushort CrateType { get; set; }
    public string Accent { get; set; } = "8A66B8";
    public int Count { get; set; }
    public ushort[] Rewards { get; set; } = Array.Empty<ushort>();
    public string[] RewardRarities { get; set; } = Array.Empty<string>();
    public CratePoolEntry[] Pools { get; set; } = Array.Empty<CratePoolEntry>();
}

public sealed class CratePoolEntry
{
    public string Name { get; set; } = "";
    public double Chance { get; set; }
    public int ItemCount { get; set; }
}
