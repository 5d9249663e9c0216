/*
 * Float codes for shading and draw kinds, where each draw kind gets its own whole number from 0 to
 * 7 so that values never clash. Shade and NoShade are simply 1 and 0.
 */
namespace RenlaLio.Rendering;

public static class RenderConfig
{
    /// <summary>
    /// A new draw kind needs the next unused whole number, which is 8 here.
    /// </summary>
    public const float NoShade = 0f;
    public const float Shade = 1f;
    public const float TypeGameObject = 0f;
    public const float TypeModel = 1f;
    public const float TypeWall = 2f;
    public const float TypeText = 3f;
    public const float TypeBar = 4f;
    public const float TypeEffect = 5f;
    // Dedicated kind for world-anchored LINE/circle hostile-projectile
    // telegraphs.
    public const float TypeHostileProjectile = 6f;
    // World-anchored cone/AoE ability sprites.
    public const float TypeAuraSprite = 7f;
}
