/*
 * A shot in flight: it follows its path from the start position for its lifetime and is drawn by
 * a TypeProjectile, turned to its heading. The path kind comes from the projectile's XML (Wavy,
 * Amplitude, Boomerang, otherwise a straight line). Hostile shots come from enemies.
 */
using OpenTK.Mathematics;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects.ProjectilePaths;
using RenlaLio.Rendering.Types;
using RenlaLio.Rendering.VertexData;
using RenlaLio.Utils;

namespace RenlaLio.Game.Objects;

public sealed class Projectile
{
    public readonly int OwnerId;
    public readonly int BulletId;
    public readonly bool Hostile;
    public readonly ProjectileProperties Desc;
    public readonly ProjectilePathSegment Path;
    public readonly TypeProjectile Renderer;
    public Vector2 Position;

    public Projectile(int ownerId, int bulletId, ProjectileProperties desc, Vector2 start, float angle, double startTime, bool hostile)
    {
        OwnerId = ownerId;
        BulletId = bulletId;
        Hostile = hostile;
        Desc = desc;
        Position = start;
        Path = CreatePath(desc);
        Path.Info = new ProjectileInfo
        {
            StartPos = start,
            ShootAngle = angle,
            LifetimeMs = desc.LifetimeMS,
            ProjId = bulletId,
            StartTime = (long)startTime
        };
        Renderer = new TypeProjectile(hostile);
        if (desc.ObjectId != null && ObjectLibrary.IdToObjectType.TryGetValue(desc.ObjectId, out var type) &&
            ObjectLibrary.TypeToTextureData.TryGetValue(type, out var texture) &&
            TextureHelper.TryGetDisplayTexture(texture, out var frame))
            Renderer.SetTexture(frame);
        Renderer.RotationAngle = angle;
        // Hostile shots start hidden (alpha 0) until their first draw.
        Renderer.SetAlpha(1f);
    }

    /// <summary>
    /// The XML speed is in tenths of a world unit per second.
    /// </summary>
    private static ProjectilePathSegment CreatePath(ProjectileProperties desc)
    {
        var speed = desc.Speed / 10f;
        if (desc.Wavy) return new WavyPath(speed);
        if (desc.Amplitude != 0) return new AmplitudePath(speed, desc.Amplitude, desc.Frequency);
        if (desc.Boomerang) return new BoomerangPath(speed);
        return new LinePath(speed);
    }

    /// <summary>
    /// Moves the shot to where its path puts it now; false once its lifetime is over.
    /// </summary>
    public bool Update(double now)
    {
        var elapsed = (float)(now - Path.Info.StartTime);
        if (elapsed > Path.Info.LifetimeMs) return false;
        var next = Path.Info.StartPos + Path.PositionAt(elapsed);
        if (next != Position)
            Renderer.RotationAngle = MathF.Atan2(next.Y - Position.Y, next.X - Position.X);
        Position = next;
        return true;
    }

    public void Draw(List<VertexObject> targets, float depth)
    {
        Renderer.SetPosition(Position.X, Position.Y, 0.5f);
        Renderer.SetDepth(depth);
        Renderer.Draw(targets);
    }
}
