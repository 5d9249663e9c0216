/*
 * The object types the client knows, filled once by AssetParser: properties, sprites, player
 * class stats and item descriptions, keyed by type, plus the id to type lookup.
 */
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Assets.Libraries;

public static class ObjectLibrary
{
    public static readonly Dictionary<ushort, ObjectProperties> TypeToObjectProps = new();
    public static readonly Dictionary<ushort, TextureData> TypeToTextureData = new();
    public static readonly Dictionary<ushort, PlayerProperties> TypeToClassProps = new();
    public static readonly Dictionary<ushort, ItemDesc> TypeToItem = new();
    public static readonly Dictionary<string, ushort> IdToObjectType = new();

    /// <summary>
    /// Null for type 0 and for any type that is not an item.
    /// </summary>
    public static ItemDesc GetItem(ushort type) => TypeToItem.GetValueOrDefault(type);
}
