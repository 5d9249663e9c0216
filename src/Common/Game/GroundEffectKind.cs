/*
 * Ground effect kinds, with None at 0 for no effect, followed by the MadLab effects.
 */
namespace Common.Game;

public enum GroundEffectKind
{
    None,
    /// <summary>MadLab: transform into a surviving cosmetic-family rabbit.</summary>
    MadLabPolymorph,
    /// <summary>MadLab: clear native monsters and remove rabbit/pulser status.</summary>
    MadLabCleanse,
}
