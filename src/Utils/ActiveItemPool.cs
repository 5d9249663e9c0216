/*
 * Mirrors the shared base item pool catalog on the client, filtering items, item names and forge
 * recipes. It also decides whether an item can be displayed, which needs either a non-empty icon
 * or texture data that resolves to a display texture.
 */
using System.Linq;

using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Utils;

using Common.Game;

/// <summary>Client projection of the server-owned base item policy.</summary>
public static class ActiveItemPool
{
    public static bool IsAllowed(ItemDesc item) =>
        item != null && BaseItemPoolCatalog.IsAllowed(item.ObjectType);

    public static bool IsEquipment(ItemDesc item) =>
        item != null && BaseItemPoolCatalog.IsEquipment(item.ObjectType);

    /// <summary>
    /// The range check comes before the ushort casts, so an out-of-range type is rejected instead
    /// of wrapping to another id.
    /// </summary>
    public static bool IsVisible(int type) =>
        type > 0 && type <= ushort.MaxValue &&
        BaseItemPoolCatalog.IsAllowed(type) &&
        ObjectLibrary.TypeToItem.TryGetValue((ushort)type, out var item) &&
        ((item.IconTexture.W > 0 && item.IconTexture.H > 0) ||
         (ObjectLibrary.TypeToTextureData.TryGetValue((ushort)type, out var data) &&
          TextureHelper.TryGetDisplayTexture(data, out _)));

    public static bool IsAllowedName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        ObjectLibrary.IdToObjectType.TryGetValue(name, out ushort type) &&
        BaseItemPoolCatalog.IsAllowed(type);

    /// <summary>
    /// Every input must be non-null, have a positive count and name an allowed item. A recipe with
    /// an empty input array passes, because All is true for an empty sequence.
    /// </summary>
    public static bool IsRecipeAllowed(ForgeRecipe recipe) =>
        recipe != null && IsAllowedName(recipe.OutputName) && recipe.Inputs != null &&
        recipe.Inputs.All(input => input != null && input.Count > 0 && IsAllowedName(input.ItemName));

    /// <summary>
    /// A null array yields an empty result, and allowed recipes keep their original order.
    /// </summary>
    public static ForgeRecipe[] VisibleRecipes(ForgeRecipe[] recipes) =>
        (recipes ?? []).Where(IsRecipeAllowed).ToArray();
}
