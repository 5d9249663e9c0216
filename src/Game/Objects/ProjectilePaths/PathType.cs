/*
 * Byte-sized projectile path kinds and segment modifiers, plus the launch data for one projectile:
 * start position, angle, lifetime in milliseconds, id and start time.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public enum PathSegmentModifier : byte
{
    None = 0,
    Boomerang = 1
}

public enum PathType : byte
{
    /// <summary>
    /// Later kinds take implicit values counting up from 0, so CombinedPath is 8.
    /// </summary>
    LinePath = 0,
    WavyPath,
    CirclePath,
    AmplitudePath,
    BoomerangPath,
    AcceleratePath,
    DeceleratePath,
    ChangeSpeedPath,
    CombinedPath
}

public struct ProjectileInfo
{
    public Vector2 StartPos;
    public float ShootAngle;
    public int LifetimeMs;
    public int ProjId;
    public long StartTime;
}
