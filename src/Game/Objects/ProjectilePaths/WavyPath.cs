/*
 * Moves a projectile outward at Speed along a heading that swings by up to PI/64 radians three
 * times a second; the whole path waits at the origin until TimeOffset has passed.
 */
using System;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Objects.ProjectilePaths;

public class WavyPath : ProjectilePathSegment
{
	public WavyPath() : base(PathType.WavyPath)
	{
	}

	public WavyPath(float speed, float? angle = null, int? lifetimeMs = null, int? timeOffset = null, params PathSegmentModifier[] mods) : base(PathType.WavyPath, speed, angle, lifetimeMs, timeOffset, mods) { }

	public override Vector2 PositionAt(float elapsedLifetimeMs)
	{
		var pos = Vector2.Zero;
		if (TimeOffset > 0 && elapsedLifetimeMs < TimeOffset)
			return pos;
		elapsedLifetimeMs -= TimeOffset;
		ApplyModifiers(ref elapsedLifetimeMs);
		var dist = elapsedLifetimeMs * (Speed / 1000f);
		var freq = 3f;
		// Odd and even projectile IDs start half a cycle apart, so paired shots wave as mirror
		// images.
		var phase = Info.ProjId % 2 == 0 ? 0 : MathF.PI;
		var mag = MathF.PI / 64f;
		var t = Angle + mag * MathF.Sin(phase + freq * 2 * MathF.PI * elapsedLifetimeMs / 1000f);
		pos.X = dist * MathF.Cos(t);
		pos.Y = dist * MathF.Sin(t);

		return pos;
	}

	public override ProjectilePathSegment Clone()
	{
		return new WavyPath(Speed, _angle, _lifetimeMs, TimeOffset);
	}
}
