/*
 * A flight round a circle that starts at the origin: the circle's radius is given, the
 * projectile moves along it at its speed, starting in the direction of the angle.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class CirclePath : ProjectilePathSegment
{
    public float Radius = 1f;

    public CirclePath() : base(PathType.CirclePath)
    {
    }

    public CirclePath(float speed, float radius, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : base(PathType.CirclePath, speed, angle, lifetimeMs, timeOffset, mods)
    {
        Radius = radius;
    }

    public override Vector2 PositionAt(float elapsedLifetimeMs)
    {
        if (TimeOffset > 0 && elapsedLifetimeMs < TimeOffset)
            return Vector2.Zero;
        elapsedLifetimeMs -= TimeOffset;
        ApplyModifiers(ref elapsedLifetimeMs);
        // The centre lies a quarter turn to the left of the starting direction.
        var turned = elapsedLifetimeMs * (Speed / 1000f) / Radius;
        var toCentre = Angle + MathF.PI / 2;
        var centre = new Vector2(MathF.Cos(toCentre), MathF.Sin(toCentre)) * Radius;
        var around = toCentre + MathF.PI - turned;
        return centre + new Vector2(MathF.Cos(around), MathF.Sin(around)) * Radius;
    }

    public override ProjectilePathSegment Clone() => new CirclePath(Speed, Radius, _angle, _lifetimeMs, TimeOffset, Modifiers);
}
