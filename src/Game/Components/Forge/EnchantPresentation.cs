/*
 * Derives display strings and a tint for an enchant definition in the forge UI. Category applies
 * id overrides before falling back to the trigger. Color keys off Category's returned names, so
 * renaming a category changes its colour. RollChance splits 100% evenly over the catalog; 8
 * enchants show "12.5%".
 */
using Alloy.UiLib.Controls;
using System;
using System.Globalization;
using RenlaLio.Game.Components.Common;
using Common.Game;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Forge;

public static class EnchantPresentation
{
    public static string RollChance =>
        (100m / EnchantCatalog.All.Count).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    public static string Category(EnchantDefinition enchant)
    {
        if (enchant.Id is "blood_pact" or "mana_siphon")
            return "Utility";
        if (enchant.Id == "bulwark_aura")
            return "Defense";
        return enchant.Trigger switch
        {
            EnchantTrigger.Hit => "Offense",
            EnchantTrigger.Damaged => "Defense",
            _ => "Utility"
        };
    }
    /// <summary>
    /// second_wind is special-cased. Any trigger not listed, including Damaged, shows "On taking
    /// damage".
    /// </summary>
    public static string Trigger(EnchantDefinition enchant) => enchant.Id == "second_wind"
            ? "Survive a hit below 35% HP"
            : enchant.Trigger switch
            {
                EnchantTrigger.Passive => "While carried or equipped",
                EnchantTrigger.Shoot => "On weapon attack",
                EnchantTrigger.Hit => "On dealing damage",
                EnchantTrigger.Ability => "On ability use",
                _ => "On taking damage"
            };
    public static string Effect(EnchantDefinition enchant)
    {
        // Example: "Frost: 25% chance to slow enemies. Cooldown: 3s" becomes "Frost: 25% chance to
        // slow enemies", then "25% chance to slow enemies", then "slow enemies" after the regex,
        // and finally "Slow enemies".
        var text = enchant.Description.Split(". Cooldown:")[0];
        var colon = text.IndexOf(": ", StringComparison.Ordinal);
        if (colon >= 0) text = text[(colon + 2)..];
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^\d+% chance (for |to )?", "");
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Cooldown is shown in seconds with one optional decimal: 2500 ms gives "2.5s" and 3000 ms
    /// gives "3s".
    /// </summary>
    public static string Activation(EnchantDefinition enchant) =>
        enchant.Trigger == EnchantTrigger.Passive
            ? "Always active  /  No cooldown"
            : $"Proc {enchant.Chance}%  /  Cooldown {((decimal)enchant.CooldownMs / 1000).ToString("0.#", CultureInfo.InvariantCulture)}s";

    public static uint Color(EnchantDefinition enchant)
    {
        return Category(enchant) switch
        {
            "Offense" => 0xF2AF7A,
            "Defense" => 0x96CFF0,
            _ => 0xC7AAF4
        };
    }
}
