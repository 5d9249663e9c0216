namespace Common.Game;

// Represents a path the player walks after exalting. Each cluster
// carries an effect id plus its tuning. Identified by a stable
// string Id.
public sealed record AscendencyPath(
    string Id,        // AS00..AS13, stable across reorderings
    string ClassName, // legacy bucket (Berserker/Hunter/Trickster/Sage/Titan); kept for save compat
    string Name,
    AscendencyEffect Effect,
    // Cosmetic palette.
    uint Color,
    uint Secondary,
    uint Accent,
    int SpriteIndex,
    AscendencyTuning Tuning, // per-effect tuning
    string Description,
    string Tradeoff)
{
    // Every cluster is available without full exaltation. Field stays for save compat.
    public bool RequiresFullExaltation => false;

    /// <summary>
    /// Builds a new array on every read by delegating to AscendencyCatalog.Describe, so callers
    /// that loop over milestones should read it once and keep the result.
    /// </summary>
    public string[] Milestones => AscendencyCatalog.Describe(this);
}
