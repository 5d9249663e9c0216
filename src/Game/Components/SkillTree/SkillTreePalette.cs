/*
 * Gives 0xRRGGBB colours for skill tree drawing: fixed colours per stat and a linear blend of two
 * colours.
 */
namespace RenlaLio.Game.Components.SkillTree;

public static class SkillTreePalette {
    /// <summary>
    /// Matches case-insensitively; null and unknown stats take the default arm.
    /// </summary>
    public static uint Stat(string stat) => stat?.ToUpperInvariant() switch {
        "HP" or "LIFE" => 0xFF6A6A,
        "MP" or "MANA" => 0x6AA8FF,
        "ATK" => 0xFF9D4D,
        "DEF" => 0xD8D8D8,
        "SPD" => 0xFFD84D,
        "DEX" => 0x75D96A,
        "VIT" => 0xFF77B7,
        "WIS" => 0xB084FF,
        "CRIT" => 0x73E6FF,
        "CDMG" => 0xFF9070,
        "FAME" or "LOOT" => 0xEBC46B,
        "SCRAP" or "FORGE" => 0xD7A47C,
        _ => 0xBAA4E3,
    };

    public static uint Mix(uint a, uint b, float amount) {
        // The local function reads amount when called, so the clamp below still applies; the top
        // byte is dropped.
        uint channel(int shift) => (uint)MathF.Round((a >> shift & 0xFF) * (1 - amount) + (b >> shift & 0xFF) * amount);
        amount = Math.Clamp(amount, 0, 1);
        return (channel(16) << 16) | (channel(8) << 8) | channel(0);
    }
}
