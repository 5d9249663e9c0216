namespace Common.Game;

/// <summary>
/// When the enchant's use case is evaluated.
/// </summary>
public enum EnchantTrigger
{
    /// <summary>Always on while equipped. No explicit use case.</summary>
    Passive,
    /// <summary>On the parent item's shoot / weapon fire.</summary>
    Shoot,
    /// <summary>On the owner's projectile impact on a living enemy.</summary>
    Hit,
    /// <summary>On the parent item's use-ability activation.</summary>
    Ability,
    /// <summary>When the owner takes damage.</summary>
    Damaged,
}
