/*
 * Works out which player classes can use an item, and lays out their portraits for a tooltip.
 * ResolveLoaded passes Resolve the object definitions of every type that is in both the class
 * table and the object table. Resolve keeps non-skin "Player" definitions, sorted by type, and
 * classifies the item as usable by all classes, by some classes, by none, or as not class
 * equipment. TryGetPortrait turns a class type into a texture, and Layout sizes a grid of fixed
 * cells for the resulting portraits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaLio.Ui.Components.Tooltips;

public sealed record ItemClassPortrait(ushort Type, string Name);
public sealed record ItemClassUsageInfo(ItemClassUsageKind Kind, ItemClassPortrait[] Classes)
{
    /// <summary>
    /// Equipment joins the compatible class names with commas. Any other kind, including Unknown,
    /// falls through to the default text.
    /// </summary>
    public string Description => Kind switch
    {
        ItemClassUsageKind.AllClasses => "All classes",
        ItemClassUsageKind.Equipment => string.Join(", ", Classes.Select(c => c.Name)),
        ItemClassUsageKind.NotClassEquipment => "Not class equipment",
        _ => "No compatible class"
    };
}

public static class ItemClassUsage
{
    public const int PortraitSize = 32;
    public const int CellSize = 36;
    public const int CellGap = 6;

    /// <summary>
    /// Types that have no entry in the object table are filtered out first, so the indexer in
    /// Select never misses.
    /// </summary>
    public static ItemClassUsageInfo ResolveLoaded(RenlaLio.Assets.XmlStructs.ItemDesc item)
        => Resolve(item, RenlaLio.Assets.Libraries.ObjectLibrary.TypeToClassProps.Keys
            .Where(RenlaLio.Assets.Libraries.ObjectLibrary.TypeToObjectProps.ContainsKey)
            .Select(type => RenlaLio.Assets.Libraries.ObjectLibrary.TypeToObjectProps[type]));

    public static ItemClassUsageInfo Resolve(RenlaLio.Assets.XmlStructs.ItemDesc item, IEnumerable<RenlaLio.Assets.XmlStructs.ObjectProperties> definitions)
    {
        // DistinctBy keeps the first definition for each ObjectType, so duplicate input never
        // produces repeated portraits.
        var classes = definitions.Where(c => c != null && c.Class == "Player" && !c.Skin)
            .DistinctBy(c => c.ObjectType).OrderBy(c => c.ObjectType).ToArray();
        if (item == null || classes.Length == 0)
            return new ItemClassUsageInfo(ItemClassUsageKind.Unknown, Array.Empty<ItemClassPortrait>());

        // Consumables, potions, backpacks, potion belts and slot-29 items of Talisman rarity count
        // as usable by every class, whatever that class's slots are.
        bool sharedUse = item.TypeOfConsumable || item.Potion || item.Backpack || item.PotionBelt
            || (item.SlotType == 29 && string.Equals(item.Rarity, "Talisman", StringComparison.OrdinalIgnoreCase));
        var compatible = classes.Where(c => sharedUse || CanEquip(item, c))
            .Select(c => new ItemClassPortrait(c.ObjectType, c.DisplayName)).ToArray();
        if (compatible.Length > 0)
            return new ItemClassUsageInfo(compatible.Length == classes.Length ? ItemClassUsageKind.AllClasses : ItemClassUsageKind.Equipment, compatible);
        // With no match, items of slot type 0 or the potion slot are reported as not class
        // equipment, and any other slot type as having no compatible class.
        return new ItemClassUsageInfo(item.SlotType is 0 or RenlaLio.Utils.ItemSlotType.Potion ? ItemClassUsageKind.NotClassEquipment : ItemClassUsageKind.NoCompatibleClass, Array.Empty<ItemClassPortrait>());
    }

    private static bool CanEquip(RenlaLio.Assets.XmlStructs.ItemDesc item, RenlaLio.Assets.XmlStructs.ObjectProperties playerClass)
    {
        if (item.SlotType <= 0) return false;
        // Only the first four entries of SlotTypes are compared; Math.Min guards classes that list
        // fewer.
        for (int i = 0; i < Math.Min(4, playerClass.SlotTypes.Count); i++)
            if (playerClass.SlotTypes[i] == item.SlotType) return true;
        return false;
    }

    public static bool TryGetPortrait(ushort classType, out Alloy.UiLib.Data.TextureInfo portrait)
    {
        portrait = default;
        // Fails and leaves portrait at default when the type has no texture data or no display
        // texture.
        if (!RenlaLio.Assets.Libraries.ObjectLibrary.TypeToTextureData.TryGetValue(classType, out var textureData)
            || !RenlaLio.Utils.TextureHelper.TryGetDisplayTexture(textureData, out var data)) return false;
        portrait = RenlaLio.Utils.TextureHelper.Create(data, Alloy.UiLib.Enums.TextureType.Master, true);
        return true;
    }

    public static (int Columns, int Rows, int Height) Layout(int count, int width)
    {
        if (count <= 0) return (0, 0, 0);
        // For example, width 120 gives (120+6)/42 = 3 columns; with 7 portraits that is 3 rows,
        // and a height of 3*42-6 = 120 with no trailing gap.
        int columns = Math.Min(count, Math.Max(1, (width + CellGap) / (CellSize + CellGap)));
        int rows = (count + columns - 1) / columns;
        return (columns, rows, rows * (CellSize + CellGap) - CellGap);
    }
}
