/*
 * Defines forge recipes as immutable records and keeps a fixed catalog of them, looked up by id.
 * Each recipe lists input items with counts, the output item, Scrap and material costs, a category
 * and a summary, and every catalog entry uses the craft category.
 */
namespace Common.Game;

public sealed record ForgeIngredient(string ItemName, int Count);

public sealed record ForgeRecipe(
    string Id,
    string Name,
    ForgeIngredient[] Inputs,
    string OutputName,
    int ScrapCost,
    int MaterialCost,
    string Category,
    string Summary);

public static class ForgeRecipeCatalog
{
    public const string CraftCategory = "craft";

    /// <summary>
    /// Builds a recipe that refines three "Potion of" stat into one greater potion; for example, id
    /// "life" gives "greater_potion_life" with a Scrap cost of 100 and no material cost.
    /// </summary>
    private static ForgeRecipe Potion(string id, string stat, int scrapCost = 50) => new(
        "greater_potion_" + id,
        "Greater Potion of " + stat,
        [new("Potion of " + stat, 3)],
        "Greater Potion of " + stat,
        scrapCost,
        0,
        CraftCategory,
        "Refine three stat potions into one greater potion.");

    public static readonly ForgeRecipe[] Recipes =
    [
        new(
            "super_lucky_clover",
            "Super Lucky Clover",
            [new("Lucky Clover", 3)],
            "Super Lucky Clover",
            0,
            0,
            CraftCategory,
            "Combine three Lucky Clovers into one stronger consumable."),
        Potion("attack", "Attack"),
        Potion("defense", "Defense"),
        Potion("speed", "Speed"),
        Potion("dexterity", "Dexterity"),
        Potion("vitality", "Vitality"),
        Potion("wisdom", "Wisdom"),
        Potion("life", "Life", 100),
        Potion("mana", "Mana", 100)
    ];

    /// <summary>
    /// Matches Id ignoring case and returns null when no recipe matches, so callers must check the
    /// result.
    /// </summary>
    public static ForgeRecipe Find(string id)
        => Recipes.FirstOrDefault(
            recipe => string.Equals(recipe.Id, id, StringComparison.OrdinalIgnoreCase));
}
