/*
 * Lookups over the condition table: one ConditionEffect per condition with its icon in the
 * "effect" sheet, the conditions shown without an icon, which ones count as harmful, the icon
 * frames for the world renderer and the id for a condition name read from XML.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.Util;

public static class ConditionEffectUtil
{
    public static readonly ConditionEffects IconlessEffects =
        ConditionEffects.Dead | ConditionEffects.Invisible | ConditionEffects.StunImmune |
        ConditionEffects.StasisImmune | ConditionEffects.SlowedImmune | ConditionEffects.DazedImmune |
        ConditionEffects.ParalyzedImmune | ConditionEffects.PetrifiedImmune | ConditionEffects.CursedImmune;

    public static readonly ConditionEffect[] Effects = Enum.GetValues<ConditionEffectIndex>()
        .Where(index => index != ConditionEffectIndex.Nothing)
        .Select(index => new ConditionEffect(index.ToString(), (ConditionEffects)(1UL << (int)index),
            IsIconless(index) ? [] : ["effect/" + index]))
        .ToArray();

    public static readonly Dictionary<ConditionEffects, string[]> EffectIconLookups =
        Effects.Where(effect => effect.IconLookups.Length > 0).ToDictionary(effect => effect.Bit, effect => effect.IconLookups);

    private static Dictionary<ConditionEffects, Vector4[]> _effectIcons;

    /// <summary>
    /// Icon frames in the game atlas, read on first use because the atlas is loaded after startup.
    /// </summary>
    public static Dictionary<ConditionEffects, Vector4[]> EffectIcons => _effectIcons ??=
        EffectIconLookups.ToDictionary(pair => pair.Key,
            pair => pair.Value.Select(lookup => Main.Atlas.GetAtlasData(lookup, 0).ToVector4(false)).ToArray());

    private static readonly HashSet<ConditionEffectIndex> Negative =
    [
        ConditionEffectIndex.Quiet, ConditionEffectIndex.Weak, ConditionEffectIndex.Slowed, ConditionEffectIndex.Sick,
        ConditionEffectIndex.Dazed, ConditionEffectIndex.Stunned, ConditionEffectIndex.Blind,
        ConditionEffectIndex.Hallucinating, ConditionEffectIndex.Drunk, ConditionEffectIndex.Confused,
        ConditionEffectIndex.Paralyzed, ConditionEffectIndex.Bleeding, ConditionEffectIndex.Stasis,
        ConditionEffectIndex.ArmorBroken, ConditionEffectIndex.Hexed, ConditionEffectIndex.Unstable,
        ConditionEffectIndex.Darkness, ConditionEffectIndex.Petrified, ConditionEffectIndex.Cursed,
        ConditionEffectIndex.Exposed, ConditionEffectIndex.Silenced, ConditionEffectIndex.Burning,
        ConditionEffectIndex.Poisoned, ConditionEffectIndex.Frozen
    ];

    public static bool IsNegativeCondition(ConditionEffectIndex index) => Negative.Contains(index);

    /// <summary>
    /// Matches the name ignoring case and spaces ("Armor Broken" gives ArmorBroken); an unknown name
    /// gives 0, Nothing.
    /// </summary>
    public static int GetConditionEffectId(string name) =>
        Enum.TryParse(name?.Replace(" ", ""), true, out ConditionEffectIndex index) ? (int)index : 0;

    private static bool IsIconless(ConditionEffectIndex index) =>
        (IconlessEffects & (ConditionEffects)(1UL << (int)index)) != 0;
}
