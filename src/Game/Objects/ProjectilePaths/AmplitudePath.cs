/*
 * A straight flight that swings sideways: Amplitude world units either side of the line,
 * Frequency full swings over the lifetime.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class AmplitudePath : ProjectilePathSegment
{
    public float Amplitude;
    public float Frequency = 1f;

    public AmplitudePath(float speed, float amplitude, float frequency, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : base(PathType.AmplitudePath, speed, angle, lifetimeMs, timeOffset, mods)
    {
        Amplitude = amplitude;
        Frequency = frequency;
    }

    public override Vector2 PositionAt(float elapsedLifetimeMs)
    {
        if (TimeOffset > 0 && elapsedLifetimeMs < TimeOffset)
            return Vector2.Zero;
        elapsedLifetimeMs -= TimeOffset;
        ApplyModifiers(ref elapsedLifetimeMs);
        var dist = elapsedLifetimeMs * (Speed / 1000f);
        var side = Amplitude * MathF.Sin(Frequency * 2 * MathF.PI * elapsedLifetimeMs / Math.Max(1, LifetimeMs));
        // Odd projectile ids swing the other way, so paired shots mirror each other.
        if (Info.ProjId % 2 != 0) side = -side;
        var forward = new Vector2(MathF.Cos(Angle), MathF.Sin(Angle));
        return forward * dist + new Vector2(-forward.Y, forward.X) * side;
    }

    public override ProjectilePathSegment Clone() => new AmplitudePath(Speed, Amplitude, Frequency, _angle, _lifetimeMs, TimeOffset, Modifiers);
}
