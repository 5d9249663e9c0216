/*
 * The ground tile types the client knows, filled once by AssetParser, keyed by type, plus the id
 * to type lookup.
 */
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Assets.Libraries;

public static class GroundLibrary
{
    public static readonly Dictionary<ushort, GroundProperties> TypeToGroundProps = new();
    public static readonly Dictionary<ushort, TextureData> TypeToTextureData = new();
    public static readonly Dictionary<string, ushort> IdToTileType = new();
}
