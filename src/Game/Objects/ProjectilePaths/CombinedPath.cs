/*
 * Segments flown one after another: each runs for its own lifetime, starting where the previous
 * one ended.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class CombinedPath : ProjectilePathSegment
{
    public readonly ProjectilePathSegment[] Segments;

    public CombinedPath(params ProjectilePathSegment[] segments) : base(PathType.CombinedPath)
    {
        Segments = segments;
    }

    public override Vector2 PositionAt(float elapsedLifetimeMs)
    {
        var position = Vector2.Zero;
        foreach (var segment in Segments)
        {
            segment.Info = Info;
            var length = segment.LifetimeMs;
            if (elapsedLifetimeMs <= length)
                return position + segment.PositionAt(elapsedLifetimeMs);
            position += segment.PositionAt(length);
            elapsedLifetimeMs -= length;
        }
        return position;
    }

    public override ProjectilePathSegment Clone() => new CombinedPath(Segments.Select(segment => segment.Clone()).ToArray());
}
