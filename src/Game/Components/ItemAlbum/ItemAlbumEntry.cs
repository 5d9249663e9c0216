namespace RenlaLio.Game.Components.ItemAlbum;

/// <summary>
/// One item of the album. Tier is below zero for an untiered item.
/// </summary>
public sealed class ItemAlbumEntry
{
    public ushort ObjectType { get; set; }
    public bool Discovered { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Rarity { get; set; } = "";
    public int SlotType { get; set; }
    public int Tier { get; set; }
    public bool Soulbound { get; set; }
}
