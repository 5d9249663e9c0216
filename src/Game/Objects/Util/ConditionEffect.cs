/*
 * Holds one status condition's display name, its flag bit and its icon lookup keys.
 */
namespace RenlaLio.Game.Objects.Util;

public sealed class ConditionEffect
{
    public readonly string Name;
    public readonly ConditionEffects Bit;
    public readonly string[] IconLookups;

    public ConditionEffect(string name, ConditionEffects bit, string[] iconLookups)
    {
        Name = name;
        Bit = bit;
        IconLookups = iconLookups;
    }
}
