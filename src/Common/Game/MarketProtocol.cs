/*
 * Normalize cleans a query, Filter narrows and orders listings by it, and Slice cuts the ordered
 * rows into one page that a caller-supplied callback stores in the page record. Filter relies on
 * Normalize having run first, because it calls Contains on Search, which Normalize guarantees is
 * not null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Common.Game;

public static class MarketProtocol
{
    public const string Prefix = "__market_v2__|";
    public const int PageSize = 8;
    public const int TaxPercent = 5;
    public const int OfferHours = 24;

    /// <summary>
    /// The tax is rounded up, so any positive price pays at least one: price 10 pays ceil(0.5)=1
    /// and nets 9, and price 101 pays ceil(5.05)=6 and nets 95. The long cast keeps price times
    /// five from overflowing, and Math.Max turns a zero or negative result into 0.
    /// </summary>
    public static int Net(int price) => Math.Max(0, price - (int)Math.Ceiling(price * (long)TaxPercent / 100.0));

    /// <summary>
    /// Gives the category name that Filter compares with query.Type; any slot not listed becomes
    /// Other.
    /// </summary>
    public static string TypeName(int slot) => slot switch
    {
        1 or 2 or 3 or 8 or 17 or 24 => "Weapon",
        4 or 5 or 11 or 12 or 13 or 15 or 16 or 18 or 19 or 20 or 21 or 22 or 23 => "Ability",
        6 or 7 or 14 => "Armor",
        9 or 29 => "Ring",
        _ => "Other",
    };

    public static IEnumerable<MarketListing> Filter(IEnumerable<MarketListing> offers, MarketQuery query)
    {
        // Every test must pass. An ItemType of 0 or a value of All means no restriction, an empty
        // Search matches every name, and only the mine scope narrows rows here.
        var rows = offers.Where(o => (query.Scope != "mine" || o.Own)
            && (query.ItemType == 0 || o.ItemType == query.ItemType)
            && (query.Type == "All" || TypeName(o.SlotType) == query.Type)
            && (query.Rarity == "All" || string.Equals(o.Rarity, query.Rarity, StringComparison.OrdinalIgnoreCase))
            && o.ItemName.Contains(query.Search, StringComparison.OrdinalIgnoreCase));
        // Price sorts also drop listings that have no price in that currency. Any unknown Sort
        // falls back to newest first, and Id breaks ties so equal rows keep a fixed order across
        // pages.
        return query.Sort switch
        {
            "Fame Low" => rows.Where(o => o.FamePrice > 0).OrderBy(o => o.FamePrice).ThenBy(o => o.Id),
            "Fame High" => rows.Where(o => o.FamePrice > 0).OrderByDescending(o => o.FamePrice).ThenBy(o => o.Id),
            "Scrap Low" => rows.Where(o => o.ScrapPrice > 0).OrderBy(o => o.ScrapPrice).ThenBy(o => o.Id),
            "Scrap High" => rows.Where(o => o.ScrapPrice > 0).OrderByDescending(o => o.ScrapPrice).ThenBy(o => o.Id),
            "Ending" => rows.OrderBy(o => o.ExpiresAt).ThenBy(o => o.Id),
            _ => rows.OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id),
        };
    }

    public static MarketPage Slice<T>(IReadOnlyList<T> rows, MarketQuery query, Action<MarketPage, T[]> assign)
    {
        // Page is clamped to the last page. With 17 rows the last index is 16/8=2, so a request
        // for page 5 returns page 2 holding only row 16. With no rows, (0-1)/8 truncates to 0.
        var page = new MarketPage
        {
            RequestId = query.RequestId,
            Total = rows.Count,
            Page = Math.Clamp(query.Page, 0, Math.Max(0, (rows.Count - 1) / PageSize))
        };
        // The callback chooses which array receives the rows, so the same slicing serves both
        // listings and history.
        assign(page, rows.Skip(page.Page * PageSize).Take(PageSize).ToArray());
        return page;
    }
}

public sealed class MarketQuery
{
    public int RequestId { get; set; }
    public string Scope { get; set; } = "buy";
    public string Search { get; set; } = "";
    public string Type { get; set; } = "All";
    public string Rarity { get; set; } = "All";
    public ushort ItemType { get; set; }
    public string Sort { get; set; } = "Newest";
    public int Page { get; set; }

    public void Normalize()
    {
        // Any scope outside the known set becomes buy, which Filter does not narrow.
        Scope = Scope is "mine" or "purchases" or "sales" ? Scope : "buy";
        Search = (Search ?? "").Trim();
        // Search is trimmed and capped at 60 characters.
        if (Search.Length > 60) Search = Search[..60];
        Type ??= "All"; Rarity ??= "All"; Sort ??= "Newest"; Page = Math.Max(0, Page);
    }
}

public sealed class MarketPage
{
    public string Kind { get; set; } = "page";
    public int RequestId { get; set; }
    public string Result { get; set; } = "";
    public uint Fame { get; set; }
    public int Scrap { get; set; }
    public int FreeGiftSlots { get; set; }
    public int Page { get; set; }
    public int Total { get; set; }
    public MarketListing[] Offers { get; set; } = Array.Empty<MarketListing>();
    public MarketTrade[] History { get; set; } = Array.Empty<MarketTrade>();
}

public sealed class MarketListing
{
    public int Id { get; set; }
    public ushort ItemType { get; set; }
    public string ItemName { get; set; } = "";
    public string Rarity { get; set; } = "";
    public int SlotType { get; set; }
    public int FamePrice { get; set; }
    public int ScrapPrice { get; set; }
    public string Seller { get; set; } = "";
    public bool Own { get; set; }
    public long ExpiresAt { get; set; }
    public long CreatedAt { get; set; }
    public string QualityData { get; set; } = "";
    public string EnchantId { get; set; } = "";
}

public sealed class MarketTrade
{
    public string Id { get; set; } = "";
    public int OfferId { get; set; }
    public int BuyerAccountId { get; set; }
    public int SellerAccountId { get; set; }
    public string Buyer { get; set; } = "";
    public string Seller { get; set; } = "";
    public ushort ItemType { get; set; }
    public int SlotType { get; set; }
    public string ItemName { get; set; } = "";
    public string Rarity { get; set; } = "";
    public string QualityData { get; set; } = "";
    public string EnchantId { get; set; } = "";
    public int Price { get; set; }
    public string Currency { get; set; } = "";
    public int Net { get; set; }
    public long CompletedAt { get; set; }
}
