/*
 * A straight flight at constant speed along the angle.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class LinePath : ProjectilePathSegment
{
    public LinePath(float speed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : base(PathType.LinePath, speed, angle, lifetimeMs, timeOffset, mods) { }

    public override Vector2 PositionAt(float elapsedLifetimeMs)
    {
        // Until TimeOffset has passed, the segment stays at the start position with a zero offset.
        if (TimeOffset > 0 && elapsedLifetimeMs < TimeOffset)
            return Vector2.Zero;
        elapsedLifetimeMs -= TimeOffset;
        ApplyModifiers(ref elapsedLifetimeMs);
        // Speed is per second and time is in milliseconds: 250 ms at speed 8 gives 2 world units
        // along Angle.
        var dist = elapsedLifetimeMs * (Speed / 1000f);
        return new Vector2(dist * MathF.Cos(Angle), dist * MathF.Sin(Angle));
    }

    /// <summary>
    /// The clone keeps the unset angle and lifetime rather than the values resolved from Info.
    /// </summary>
    public override ProjectilePathSegment Clone() => new LinePath(Speed, _angle, _lifetimeMs, TimeOffset, Modifiers);
}
