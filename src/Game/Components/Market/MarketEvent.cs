namespace RenlaLio.Game.Components.Market;

/// <summary>One catalog entry for a base item type.</summary>
public readonly record struct MarketItemEntry(
    ushort Type,
    string Name,
    string Rarity,
    int SlotType);

/// <summary>
/// One row in a marketplace listing snapshot.
/// </summary>
public readonly record struct MarketOfferEntry(
    int Id,
    ushort ItemType,
    string ItemName,
    string Rarity,
    int SlotType,
    int FamePrice,
    int ScrapPrice,
    string Seller,
    bool Own,
    int RemainingMinutes,
    long CreatedAt,
    string QualityData,
    string EnchantId)
{
    /// <summary>Expiry time of the offer.</summary>
    public long ExpiresAt { get; init; }

    /// <summary>Quality code (first comma-separated segment of the quality token).</summary>
    public string QualityCode
    {
        get
        {
            if (string.IsNullOrWhiteSpace(QualityData))
                return string.Empty;
            // A null, empty or whitespace-only QualityData yields an empty code rather than an
            // exception.
            var comma = QualityData.IndexOf(',');
            // Without a comma the whole token is the code, so "7,3" gives "7" and "7" gives "7"; a
            // leading comma gives an empty code.
            return comma >= 0 ? QualityData[..comma] : QualityData;
        }
    }
}
