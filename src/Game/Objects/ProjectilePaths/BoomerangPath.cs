/*
 * A straight flight out for half the lifetime and back the same way for the other half.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class BoomerangPath : ProjectilePathSegment
{
    /// <summary>
    /// The Boomerang modifier is always added here, so ApplyModifiers folds time back once it
    /// passes half the lifetime.
    /// </summary>
    public BoomerangPath(float speed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null) : base(PathType.BoomerangPath, speed, angle, lifetimeMs, timeOffset, PathSegmentModifier.Boomerang) { }

    public override Vector2 PositionAt(float elapsedLifetimeMs)
    {
        if (TimeOffset > 0 && elapsedLifetimeMs < TimeOffset)
            return Vector2.Zero;
        elapsedLifetimeMs -= TimeOffset;
        // With an 800 ms lifetime, 600 ms folds to 200 ms; at speed 5 that puts the shot 1 world
        // unit out.
        ApplyModifiers(ref elapsedLifetimeMs);
        var dist = elapsedLifetimeMs * (Speed / 1000f);
        return new Vector2(dist * MathF.Cos(Angle), dist * MathF.Sin(Angle));
    }

    /// <summary>
    /// No modifiers are passed, since the constructor adds Boomerang again.
    /// </summary>
    public override ProjectilePathSegment Clone() => new BoomerangPath(Speed, _angle, _lifetimeMs, TimeOffset);
}
