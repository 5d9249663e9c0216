/*
 * Kinds of ability particle visuals, from Nova to Slash.
 */
namespace RenlaLio.ParticleEffects;

public enum AbilityVisualKind
{
    Nova,
    Heal,
    Line,
    Throw,
    Teleport,
    Poison,
    Trap,
    Burst,
    Cone,
    Inspired,
    Slash
}
