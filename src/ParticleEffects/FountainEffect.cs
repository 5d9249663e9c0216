/*
 * Keeps a continuous spray of particles rising from the effect's position, and also defines a
 * jittered lightning bolt and a small coordinate pair. The fountain spawns one particle into a
 * fixed pool of 50 for each interval that has passed, using an interval from the current
 * performance budget. It moves each particle along its velocity while a ballistic curve sets Z,
 * drops the particles that reach the ground, and passes the live front of the pool to the map on
 * every frame. The bolt builds its jittered path once and redraws it until its time runs out.
 */
using System;
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;

namespace RenlaLio.ParticleEffects
{
    public readonly struct HitParticle
    {
        public readonly float X;
        public readonly float Y;

        public HitParticle(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public class FountainEffect : ParticleEffect
    {
        /// <summary>
        /// Pool capacity; no new particles spawn while 50 are alive.
        /// </summary>
        private const int Buffer = 50;
        private int _count;
        private readonly Vector4 _color;

        private readonly ParticleData[] _particles = new ParticleData[Buffer];
        private readonly FountainParticle[] _data = new FountainParticle[Buffer];
        /// <summary>
        /// A value of -1 marks that no update has run yet.
        /// </summary>
        private double _lastUpdate = -1;

        public FountainEffect() => _color = GetColor(0x4165D5);

        public override bool Update(double time, double dt)
        {
            var interval = State.PerformancePresets.CurrentBudget.FountainIntervalMs;
            // An interval of 0 turns the spray off. The pool is emptied but the effect stays
            // alive, and resetting the timestamp prevents a burst of catch-up spawns when the
            // spray resumes.
            if (interval == 0)
            {
                _count = 0;
                _lastUpdate = time;
                return true;
            }

            if (_lastUpdate < 0)
                _lastUpdate = Math.Max(0, time - 400);

            var currInterval = (int)(time / interval);
            // Integer division of both timestamps counts the interval boundaries crossed since the
            // last update, and each boundary spawns one particle.
            for (var lastInterval = (int)(_lastUpdate / interval); lastInterval < currInterval; lastInterval++)
            {
                if (_count == Buffer)
                    break;

                _data[_count] = new FountainParticle(time, MathF.PI * 2 * Random.Shared.NextSingle());
                _particles[_count] = new ParticleData(GetStartPosition(_data[_count], time), _color);
                _count++;
            }

            for (var i = _count - 1; i >= 0; i--)
            {
                var data = _data[i];
                var timePassed = (float)(time - data.StartTime) / 1000;
                // Height over age t in seconds is 0.75 + 6.5t - 4.9t², which peaks near 2.9 at
                // about 0.66 s and reaches 0 after about 1.43 s.
                var z = (0.75f + 6.5f * timePassed + -4.9f * (timePassed * timePassed));
                if (z <= 0)
                {
                    // Removal swaps in the last live entry. Because the loop runs downward, that
                    // entry was already updated this frame, so no particle is skipped or updated
                    // twice.
                    _particles[i] = _particles[_count - 1];
                    _data[i] = _data[_count - 1];
                    _count--;
                }
                else
                {
                    ref var particle = ref _particles[i];
                    // Horizontal drift scales the velocity by 0.0008 per millisecond of frame
                    // time.
                    particle.Position.X += data.Velocity.X * (float)(dt * 0.0008);
                    particle.Position.Y += data.Velocity.Y * (float)(dt * 0.0008);
                    particle.Position.Z = z;
                }
            }

            // Only the first _count entries are live, so only those are passed on.
            Map.AddParticles(_particles, _count);

            _lastUpdate = time;

            return true;
        }

        private Vector3 GetStartPosition(FountainParticle data, double time)
        {
            // Gives the position for the particle's age; when StartTime equals time, the offset is
            // zero and the particle starts at the entity position at height 0.75.
            var timePassed = (float)(time - data.StartTime) * 0.0008f;
            var timeS = timePassed / 1000;
            var pos = new Vector3(_position, (0.75f + 6.5f * timeS + -4.9f * (timeS * timeS)));
            pos.X += data.Velocity.X * timePassed;
            pos.Y += data.Velocity.Y * timePassed;
            return pos;
        }
    }

    public sealed class LightningEffect : ParticleEffect
    {
        private const int Segments = 7;
        private const float Jitter = 0.18f;
        private const float CoreSize = 0.055f;
        private const float GlowSize = 0.095f;
        private const float Step = 0.18f;

        private readonly Vector2 _start;
        private readonly Vector2 _end;
        private readonly Vector2[] _points;
        private readonly uint _color;
        private double _timeLeft;

        public LightningEffect(Vector2 start, Vector2 end, uint color = 0xB9E7FF, int durationMs = 110)
        {
            _start = start;
            _end = end;
            _color = color;
            _timeLeft = durationMs;
            // The path is built once, so the bolt keeps the same shape for its whole life.
            _points = BuildPath();
        }

        public override bool Update(double time, double dt)
        {
            _timeLeft -= dt;
            if (_timeLeft <= 0)
                return false;

            // A bolt whose ends nearly coincide ends at once, because BuildPath left its points
            // unset.
            if ((_end - _start).LengthSquared <= 0.001f)
                return false;

            for (var i = 1; i < _points.Length; i++)
                DrawSegment(_points[i - 1], _points[i]);

            return true;
        }

        private Vector2[] BuildPath()
        {
            var points = new Vector2[Segments + 1];
            var direction = _end - _start;
            var length = direction.Length;
            // Returns all-zero points in this case; Update drops such a bolt before drawing.
            if (length <= 0.001f)
                return points;

            direction /= length;
            var normal = new Vector2(-direction.Y, direction.X);
            for (var i = 0; i <= Segments; i++)
            {
                var t = i / (float)Segments;
                var point = Vector2.Lerp(_start, _end, t);
                // Both end points stay exact; only interior points shift sideways by up to ±0.18
                // along the normal.
                if (i > 0 && i < Segments)
                {
                    var jitter = ((float)Random.Shared.NextDouble() * 2f - 1f) * Jitter;
                    point += normal * jitter;
                }

                points[i] = point;
            }

            return points;
        }

        private void DrawSegment(Vector2 a, Vector2 b)
        {
            var length = (b - a).Length;
            var steps = Math.Max(2, (int)(length / Step));
            for (var i = 0; i <= steps; i++)
            {
                var point = Vector2.Lerp(a, b, i / (float)steps);
                // Each sample gets a larger glow in the bolt's color at height 0.72 just under a
                // smaller white core at 0.73.
                AddParticle(point, _color, GlowSize, 0.72f);
                AddParticle(point, 0xFFFFFF, CoreSize, 0.73f);
            }
        }

        private static void AddParticle(Vector2 position, uint color, float size, float z)
        {
            var particle = new ParticleData(
                new Vector3(position.X, position.Y, z),
                GetRgb(color));
            particle.Position.W = size;
            Map.AddParticle(particle);
        }

        private static Vector4 GetRgb(uint rgb)
        {
            // Reads the same low 24 bits as the other effects, with alpha 1.
            var red = (byte)(rgb >> 16);
            var green = (byte)(rgb >> 8);
            var blue = (byte)rgb;
            return new Vector4(red / 255f, green / 255f, blue / 255f, 1f);
        }
    }
}
