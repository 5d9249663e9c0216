/*
 * One piece of a projectile's flight: PositionAt gives the offset from the start position after a
 * time in milliseconds. Speed is in world units per second; a missing angle or lifetime falls back
 * to the projectile's own (Info). TimeOffset delays the segment, and the Boomerang modifier turns
 * the flight back at half its lifetime.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public abstract class ProjectilePathSegment
{
    public readonly PathType Type;
    public float Speed;
    protected float? _angle;
    protected int? _lifetimeMs;
    public int TimeOffset;
    public ProjectileInfo Info;
    protected readonly PathSegmentModifier[] Modifiers;

    protected ProjectilePathSegment(PathType type)
    {
        Type = type;
        Modifiers = [];
    }

    protected ProjectilePathSegment(PathType type, float speed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods)
    {
        Type = type;
        Speed = speed;
        _angle = angle;
        _lifetimeMs = lifetimeMs;
        TimeOffset = timeOffset ?? 0;
        Modifiers = mods ?? [];
    }

    public float Angle => _angle ?? Info.ShootAngle;

    public int LifetimeMs => _lifetimeMs ?? Info.LifetimeMs;

    /// <summary>
    /// With Boomerang, time past half the lifetime counts back down, so the projectile returns
    /// along its path: 700 ms of a 1000 ms flight is at the 300 ms point.
    /// </summary>
    public void ApplyModifiers(ref float elapsedLifetimeMs)
    {
        foreach (var modifier in Modifiers)
            if (modifier == PathSegmentModifier.Boomerang && elapsedLifetimeMs > LifetimeMs / 2f)
                elapsedLifetimeMs = LifetimeMs - elapsedLifetimeMs;
    }

    public abstract Vector2 PositionAt(float elapsedLifetimeMs);

    public abstract ProjectilePathSegment Clone();
}
