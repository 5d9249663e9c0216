/*
 * The market session of the market window. Commands go to the server as chat text:
 *   /market status                                   wallet and free Gift Chest slots
 *   /market query <requestId> <MarketQuery as JSON>  one page of offers or of history
 *   /market buy <offerId> <fame|scrap> <requestId>
 *   /market cancel <offerId> <requestId>
 *   /market sell <slot token> <fame> <scrap> <item type> <requestId>
 * Every reply is MarketProtocol.Prefix followed by a MarketPage as JSON. Its Kind is "page" (the
 * offers or history asked for by RequestId), "status" (the wallet only), "result" (the outcome of
 * a buy, cancel or sell, in Result) or "open" (the server asks to show the market). Each reply
 * carries the wallet. Every change bumps Version.
 */
using System.Text.Json;
using Common.Game;
using RenlaLio.Assets.Libraries;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Utils;
using static System.FormattableString;

namespace RenlaLio.Game.Components.Market;

public static class MarketState
{
    private const int PollMs = 8000;
    private const int TimeoutMs = 10000;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static int _requestId;
    private static long _requestedAt;
    private static long _busySince;
    private static bool _open;

    public static MarketQuery Query { get; } = new();
    public static bool Loading { get; private set; }
    public static bool Busy { get; private set; }
    /// <summary>
    /// The last outcome code (processing, bought, listed, cancelled, timeout, offline, or the
    /// server's refusal code); empty when there is none.
    /// </summary>
    public static string Result { get; private set; } = "";
    public static int Total { get; private set; }
    public static int Page { get; private set; }
    public static int Version { get; private set; }
    public static int TaxPercent => MarketProtocol.TaxPercent;
    public static bool HasWallet { get; private set; }
    public static uint Fame { get; private set; }
    public static int Scrap { get; private set; }
    public static int FreeGiftSlots { get; private set; }
    public static MarketItemEntry[] Items { get; private set; } = [];
    public static MarketOfferEntry[] Offers { get; private set; } = [];
    public static MarketTrade[] History { get; private set; } = [];

    /// <summary>
    /// The base items that can be listed: tradeable equipment of the active item pool, by name.
    /// </summary>
    public static void EnsureLocalCatalog()
    {
        if (Items.Length > 0) return;
        Items = ObjectLibrary.TypeToItem.Values
            .Where(item => ActiveItemPool.IsEquipment(item) && !item.Consumable && !item.Potion && !item.Soulbound)
            .Select(item => new MarketItemEntry(item.ObjectType, item.DisplayName, item.Rarity ?? "", item.SlotType))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Version++;
    }

    public static void RequestStatus()
    {
        _open = true;
        Send("/market status");
        RequestPage(true);
    }

    /// <summary>
    /// Asks for the page of the current query. A fresh request (reset) drops the rows shown until
    /// it is answered; a refresh keeps them.
    /// </summary>
    public static void RequestPage(bool reset)
    {
        _open = true;
        Query.Normalize();
        Query.RequestId = ++_requestId;
        if (reset)
        {
            Offers = [];
            History = [];
        }
        Loading = true;
        _requestedAt = Environment.TickCount64;
        Send(Invariant($"/market query {_requestId} ") + JsonSerializer.Serialize(Query));
        Version++;
    }

    public static void Buy(int offerId, string currency) =>
        StartTransaction(Invariant($"/market buy {offerId} {currency}"));

    public static void Cancel(int offerId) =>
        StartTransaction(Invariant($"/market cancel {offerId}"));

    /// <summary>
    /// scrapAndType is the scrap price and the expected item type, space separated.
    /// </summary>
    public static void Sell(string slotToken, string fame, string scrapAndType) =>
        StartTransaction($"/market sell {slotToken} {fame} {scrapAndType}");

    /// <summary>
    /// Runs each frame while the window is open: gives up on a reply that does not come, and
    /// refreshes the page every eight seconds when poll is set.
    /// </summary>
    public static void Tick(bool poll)
    {
        long now = Environment.TickCount64;
        if (Busy && now - _busySince >= TimeoutMs)
        {
            Busy = false;
            Result = "timeout";
            Version++;
        }

        if (Loading && now - _requestedAt >= TimeoutMs)
        {
            Loading = false;
            Result = Client.State == ConnectionState.Connected ? "timeout" : "offline";
            Version++;
        }

        if (poll && _open && !Loading && !Busy && now - _requestedAt >= PollMs)
            RequestPage(false);
    }

    public static void CloseSession()
    {
        _open = false;
        Loading = false;
        Busy = false;
        Result = "";
        Version++;
    }

    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(MarketProtocol.Prefix, StringComparison.Ordinal))
            return false;

        MarketPage page;
        try
        {
            page = JsonSerializer.Deserialize<MarketPage>(text[MarketProtocol.Prefix.Length..], JsonOptions);
        }
        catch (JsonException)
        {
            page = null;
        }

        if (page == null)
        {
            Busy = Loading = false;
            Result = "error";
            Version++;
            return true;
        }

        HasWallet = true;
        Fame = page.Fame;
        Scrap = page.Scrap;
        FreeGiftSlots = page.FreeGiftSlots;
        switch (page.Kind)
        {
            case "page":
                // A page for an earlier query is stale; only its wallet counts.
                if (page.RequestId != _requestId) break;
                Loading = false;
                Total = page.Total;
                Page = page.Page;
                Query.Page = page.Page;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Offers = (page.Offers ?? []).Select(o => new MarketOfferEntry(o.Id, o.ItemType, o.ItemName, o.Rarity, o.SlotType,
                        o.FamePrice, o.ScrapPrice, o.Seller, o.Own, (int)Math.Max(0, (o.ExpiresAt - now) / 60), o.CreatedAt,
                        o.QualityData, o.EnchantId) { ExpiresAt = o.ExpiresAt })
                    .ToArray();
                History = page.History ?? [];
                break;
            case "result":
                if (page.RequestId != 0 && page.RequestId != _requestId) break;
                Busy = false;
                Result = page.Result ?? "";
                // A completed buy, sale or cancel changes the rows, so the page is asked again.
                RequestPage(false);
                break;
            case "open":
                Map.GameSprite?.MarketWindow.OpenFromStatus();
                break;
        }

        Version++;
        return true;
    }

    private static void StartTransaction(string command)
    {
        if (Busy) return;
        Busy = true;
        Result = "processing";
        _busySince = Environment.TickCount64;
        Send(command + Invariant($" {++_requestId}"));
        Version++;
    }

    private static void Send(string text)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = text;
        Client.QueuePacket(packet);
    }
}
