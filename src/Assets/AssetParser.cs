/*
 * Loads the game definitions shipped in Resources/Xml next to the executable. Every Object element
 * of every file goes into ObjectLibrary (those marked Item also as ItemDesc, player classes that
 * are not skins also with their class stats) and every Ground element into GroundLibrary. Types
 * are written in the type attribute (hex with 0x), ids in the id attribute. Sprites are resolved
 * through Main.Atlas, so the atlas must exist before loading starts.
 */
using System.Xml.Linq;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Assets;

using Utils = Alloy.Common.Utils;

public static class AssetParser
{
    public static string XmlFolder => Path.Combine(AppContext.BaseDirectory, "Resources", "Xml");

    public static Task LoadAssetsAsync() => Task.Run(LoadAssets);

    private static void LoadAssets()
    {
        // Files are read in name order, so a type defined twice keeps the later file's entry.
        foreach (var file in Directory.GetFiles(XmlFolder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
        {
            var root = XElement.Load(file);
            foreach (var ground in root.Elements("Ground"))
                AddGround(ground);
            foreach (var obj in root.Elements("Object"))
                AddObject(obj);
        }
    }

    private static void AddObject(XElement xml)
    {
        var type = Utils.GetAttribute<ushort>(xml, "type");
        var props = new ObjectProperties(type, xml);
        ObjectLibrary.TypeToObjectProps[type] = props;
        ObjectLibrary.IdToObjectType[props.ObjectId] = type;

        var texture = new TextureData(xml);
        if (texture.HasAnyTexture)
            ObjectLibrary.TypeToTextureData[type] = texture;
        if (props.PlayerProperties != null && !props.Skin)
            ObjectLibrary.TypeToClassProps[type] = props.PlayerProperties;
        if (Utils.HasElement(xml, "Item"))
            ObjectLibrary.TypeToItem[type] = new ItemDesc(type, xml);
    }

    private static void AddGround(XElement xml)
    {
        var type = Utils.GetAttribute<ushort>(xml, "type");
        var props = new GroundProperties(type, xml);
        GroundLibrary.TypeToGroundProps[type] = props;
        GroundLibrary.IdToTileType[props.ObjectId] = type;

        var texture = new TextureData(xml);
        if (texture.HasAnyTexture)
            GroundLibrary.TypeToTextureData[type] = texture;
    }
}
