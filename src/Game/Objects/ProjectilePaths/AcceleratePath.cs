/*
 * A straight flight whose speed changes evenly from Speed to EndSpeed over the segment's lifetime:
 * faster for AcceleratePath, slower for DeceleratePath, and to any speed for ChangeSpeedPath.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class AcceleratePath : ProjectilePathSegment
{
    public float EndSpeed;

    public AcceleratePath() : base(PathType.AcceleratePath)
    {
    }

    public AcceleratePath(float speed, float endSpeed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : this(PathType.AcceleratePath, speed, endSpeed, angle, lifetimeMs, timeOffset, mods) { }

    protected AcceleratePath(PathType type, float speed, float endSpeed, float? angle, int? lifetimeMs, int? timeOffset, PathSegmentModifier[] mods) : base(type, speed, angle, lifetimeMs, timeOffset, mods)
    {
        EndSpeed = endSpeed;
    }

    public override Vector2 PositionAt(float elapsedLifetimeMs)
    {
        if (TimeOffset > 0 && elapsedLifetimeMs < TimeOffset)
            return Vector2.Zero;
        elapsedLifetimeMs -= TimeOffset;
        ApplyModifiers(ref elapsedLifetimeMs);
        // Distance under even acceleration: v0 t + (v1 - v0) t² / 2T.
        var t = elapsedLifetimeMs / 1000f;
        var total = Math.Max(1, LifetimeMs) / 1000f;
        var dist = Speed * t + (EndSpeed - Speed) * t * t / (2 * total);
        return new Vector2(dist * MathF.Cos(Angle), dist * MathF.Sin(Angle));
    }

    public override ProjectilePathSegment Clone() => new AcceleratePath(Type, Speed, EndSpeed, _angle, _lifetimeMs, TimeOffset, Modifiers);
}

public class DeceleratePath : AcceleratePath
{
    public DeceleratePath(float speed, float endSpeed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : base(PathType.DeceleratePath, speed, endSpeed, angle, lifetimeMs, timeOffset, mods) { }
}

public class ChangeSpeedPath : AcceleratePath
{
    public ChangeSpeedPath(float speed, float endSpeed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : base(PathType.ChangeSpeedPath, speed, endSpeed, angle, lifetimeMs, timeOffset, mods) { }
}
