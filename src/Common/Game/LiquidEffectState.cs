/*
 * Holds one polymorph flag that liquid ground effects switch on or off, and derives from it
 * whether shooting is allowed and which speed multiplier applies. Observe turns a recognised
 * effect into a target state and hands it to Reconcile, which returns true only when the flag
 * actually changes; Reset clears it.
 */
namespace Common.Game;

/// Tracks the polymorph state applied by liquid ground effects.
public struct LiquidEffectState
{
    public const ushort PolymorphType = 2433;
    public const float PolymorphSpeedMultiplier = 1.25f;

    public bool IsPolymorphed { get; private set; }
    public bool CanShoot => !IsPolymorphed;
    public float SpeedMultiplier => IsPolymorphed ? PolymorphSpeedMultiplier : 1;

    public bool Observe(GroundEffectKind effect, bool protectedSurface = false)
    {
        // A protected surface ignores every effect, so a polymorph can neither start nor be
        // cleansed while standing on one.
        if (protectedSurface || effect == GroundEffectKind.None) return false;
        return effect switch
        {
            GroundEffectKind.MadLabPolymorph => Reconcile(true),
            GroundEffectKind.MadLabCleanse => Reconcile(false),
            _ => false
        };
    }

    public bool Reconcile(bool isPolymorphed)
    {
        if (IsPolymorphed == isPolymorphed) return false;
        IsPolymorphed = isPolymorphed;
        return true;
    }

    public void Reset() => IsPolymorphed = false;

    /// <summary>
    /// Trims and compares case-insensitively against the enum member names, so " madlabcleanse "
    /// gives MadLabCleanse; null or any other text gives None.
    /// </summary>
    public static GroundEffectKind ParseGroundEffect(string? value) =>
        string.Equals(value?.Trim(), nameof(GroundEffectKind.MadLabPolymorph),
            StringComparison.OrdinalIgnoreCase) ? GroundEffectKind.MadLabPolymorph :
        string.Equals(value?.Trim(), nameof(GroundEffectKind.MadLabCleanse),
            StringComparison.OrdinalIgnoreCase) ? GroundEffectKind.MadLabCleanse :
        GroundEffectKind.None;
}
