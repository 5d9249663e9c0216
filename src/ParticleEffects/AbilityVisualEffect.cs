/*
 * Draws short-lived ability visuals by emitting a fresh set of static particles into the map on
 * every frame, so the only state kept between frames is the remaining time. The constructor fixes
 * the kind, endpoints, color, radius and duration. Update turns the time already spent into a
 * progress value from 0 to 1 and picks shape helpers by kind. Rings, bursts, lines and crosses all
 * reduce to AddParticle, which places each particle at a fixed height and scales its size. Once
 * the time runs out, Update returns false without drawing.
 */
using System;
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;

namespace RenlaLio.ParticleEffects
{
    public sealed class AbilityVisualEffect : ParticleEffect
    {
        /// <summary>
        /// Every size passed to AddParticle is multiplied by this before it is stored in the
        /// particle's W component.
        /// </summary>
        private const float ParticleScale = 1.55f;
        /// <summary>
        /// Target spacing between samples on a drawn line; DrawLine rounds the count down, so
        /// samples are at least this far apart unless its two-step minimum applies.
        /// </summary>
        private const float LineStep = 0.18f;

        private readonly AbilityVisualKind _kind;
        private readonly Vector2 _start;
        private readonly Vector2 _end;
        private readonly Vector4 _color;
        private readonly float _radius;
        private readonly int _durationMs;
        private double _timeLeft;

        public AbilityVisualEffect(AbilityVisualKind kind, Vector2 start, Vector2 end, uint color, float radius = 1f, int durationMs = 320)
        {
            _kind = kind;
            _start = start;
            _end = end;
            _color = GetRgb(color);
            // The clamps keep small radii visible and keep every effect alive for at least 90 ms;
            // a radius of 0.1 becomes 0.35.
            _radius = Math.Max(0.35f, radius);
            _durationMs = Math.Max(90, durationMs);
            _timeLeft = _durationMs;
        }

        public override bool Update(double time, double dt)
        {
            _timeLeft -= dt;
            if (_timeLeft <= 0)
                return false;

            // Fraction of the lifetime already spent: with 320 ms in total and 240 ms left,
            // progress is 0.25.
            var progress = 1f - (float)(_timeLeft / _durationMs);
            switch (_kind)
            {
                case AbilityVisualKind.Heal:
                    // The outer ring is white, because GetRgb ignores the top byte of 0x00FFFFFF,
                    // and grows from 0.35 to 1.0 of the radius; the inner ring uses the effect
                    // color.
                    DrawRing(_start, _radius * (0.35f + progress * 0.65f), 14, 0.05f, 0x00FFFFFF);
                    DrawRing(_start, _radius * (0.25f + progress * 0.5f), 10, 0.04f);
                    break;

                case AbilityVisualKind.Nova:
                    // Near progress 0 this radius falls under DrawRing's 0.02 cutoff, so at first
                    // only the fixed-size burst shows.
                    DrawRing(_start, _radius * progress, 18, 0.05f);
                    DrawBurst(_start, 8, _radius * 0.22f, 0.045f);
                    break;

                case AbilityVisualKind.Line:
                    DrawLine(_start, _end, 0.055f);
                    DrawLine(_start, _end, 0.03f, 0x00FFFFFF);
                    break;

                case AbilityVisualKind.Throw:
                    DrawThrow(progress);
                    break;

                case AbilityVisualKind.Teleport:
                    // The start ring shrinks while the end ring grows, so the two trade size over
                    // the lifetime.
                    DrawRing(_start, _radius * (1f - progress), 12, 0.045f);
                    DrawRing(_end, _radius * progress, 12, 0.045f);
                    break;

                case AbilityVisualKind.Poison:
                    DrawCloud(_start, progress);
                    break;

                case AbilityVisualKind.Trap:
                    DrawRing(_start, _radius, 10, 0.055f);
                    DrawCross(_start, _radius * 0.45f, 0.05f);
                    break;

                case AbilityVisualKind.Burst:
                    DrawBurst(_start, 12, _radius * progress, 0.05f);
                    break;

                case AbilityVisualKind.Cone:
                    DrawCone(progress);
                    break;

                case AbilityVisualKind.Inspired:
                    // The sine pulse swells the ring to the full radius at mid-life and brings it
                    // back to 0.8 at both ends.
                    DrawRing(_start, _radius * (0.8f + MathF.Sin(progress * MathF.PI) * 0.2f), 14, 0.045f);
                    DrawNotes(_start, progress);
                    break;

                case AbilityVisualKind.Slash:
                    DrawSlash(progress);
                    break;
            }

            return true;
        }

        private void DrawThrow(float progress)
        {
            // The point moves straight from start to end while its Y is lifted by up to 0.45 at
            // progress 0.5, which gives an arc; a white trail links the start to it.
            var point = Vector2.Lerp(_start, _end, progress);
            point.Y += MathF.Sin(progress * MathF.PI) * 0.45f;
            DrawLine(_start, point, 0.035f, 0x00FFFFFF);
            AddParticle(point, 0.09f);
        }

        private void DrawCloud(Vector2 center, float progress)
        {
            const int points = 14;
            for (var i = 0; i < points; i++)
            {
                var angle = i * MathF.PI * 2f / points;
                // The i % 3 factor cycles through 0.75, 0.9 and 1.05, so the growing ring has a
                // lumpy outline.
                var radius = _radius * (0.15f + progress * 0.55f) * (0.75f + (i % 3) * 0.15f);
                var point = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                AddParticle(point, 0.085f);
            }
        }

        private void DrawCone(float progress)
        {
            // Seven rays fan out from the start; spread runs from -1 to 1, so the outer rays end
            // 0.45 of the reach to either side of the aim.
            var direction = SafeDirection(_start, _end);
            var side = new Vector2(-direction.Y, direction.X);
            var distance = _radius * (0.4f + progress * 0.7f);
            for (var i = -3; i <= 3; i++)
            {
                var spread = i / 3f;
                var point = _start + direction * distance + side * spread * distance * 0.45f;
                DrawLine(_start, point, 0.04f);
            }
        }

        private void DrawSlash(float progress)
        {
            var direction = SafeDirection(_start, _end);
            var side = new Vector2(-direction.Y, direction.X);
            // The slash is a segment across the aim, centred 0.65 radius ahead, that slides along
            // the aim from -0.375 to +0.375 as progress goes from 0 to 1.
            var center = _start + direction * (_radius * 0.65f);
            var shift = (progress - 0.5f) * 0.75f;
            var start = center - side * (_radius * 0.5f) + direction * shift;
            var end = center + side * (_radius * 0.5f) + direction * shift;
            DrawLine(start, end, 0.085f);
            DrawLine(start, end, 0.045f, 0x00FFFFFF);
        }

        private void DrawNotes(Vector2 center, float progress)
        {
            const int count = 4;
            for (var i = 0; i < count; i++)
            {
                // The added term makes one full turn over the lifetime, so the four dots orbit
                // once; each dot has a smaller companion offset up and to the right.
                var angle = i * MathF.PI * 2f / count + progress * MathF.PI * 2f;
                var point = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (_radius * 0.55f);
                AddParticle(point, 0.075f);
                AddParticle(point + new Vector2(0.035f, 0.09f), 0.045f);
            }
        }

        private void DrawRing(Vector2 center, float radius, int count, float size, uint? color = null)
        {
            // A radius of 0.02 or less emits nothing.
            if (radius <= 0.02f)
                return;

            for (var i = 0; i < count; i++)
            {
                var angle = i * MathF.PI * 2f / count;
                var point = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                AddParticle(point, size, color);
            }
        }

        private void DrawBurst(Vector2 center, int count, float radius, float size)
        {
            for (var i = 0; i < count; i++)
            {
                var angle = i * MathF.PI * 2f / count;
                var point = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                AddParticle(point, size);
            }
        }

        private void DrawCross(Vector2 center, float radius, float size)
        {
            DrawLine(center - new Vector2(radius, 0), center + new Vector2(radius, 0), size);
            DrawLine(center - new Vector2(0, radius), center + new Vector2(0, radius), size);
        }

        private void DrawLine(Vector2 start, Vector2 end, float size, uint? color = null)
        {
            var length = (end - start).Length;
            // Emits steps + 1 samples including both ends: a length of 1.0 gives 5 steps and 6
            // particles, and a zero-length line still gives 3 particles on one spot.
            var steps = Math.Max(2, (int)(length / LineStep));
            for (var i = 0; i <= steps; i++)
            {
                var point = Vector2.Lerp(start, end, i / (float)steps);
                AddParticle(point, size, color);
            }
        }

        private void AddParticle(Vector2 position, float size, uint? color = null)
        {
            // The height is fixed at 0.73, and an explicit color overrides the effect color.
            var particle = new ParticleData(
                new Vector3(position.X, position.Y, 0.73f),
                color.HasValue ? GetRgb(color.Value) : _color);
            particle.Position.W = size * ParticleScale;
            Map.AddParticle(particle);
        }

        private static Vector2 SafeDirection(Vector2 start, Vector2 end)
        {
            var direction = end - start;
            // When the points nearly coincide (squared length up to 0.001), the direction falls
            // back to +X instead of normalizing a near-zero vector.
            return direction.LengthSquared <= 0.001f ? Vector2.UnitX : direction.Normalized();
        }

        private static Vector4 GetRgb(uint rgb)
        {
            // Only the low 24 bits count, because the byte casts drop everything above them; alpha
            // is always 1.
            var red = (byte)(rgb >> 16);
            var green = (byte)(rgb >> 8);
            var blue = (byte)rgb;
            return new Vector4(red / 255f, green / 255f, blue / 255f, 1f);
        }
    }
}
