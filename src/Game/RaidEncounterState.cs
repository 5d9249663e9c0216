/*
 * Keeps the latest accepted raid snapshot, parsed from "#RAID|" text messages, and derives
 * time-based presentation values from it. TryHandleText deserializes the JSON and range-checks
 * every field, actor and hazard. Only a snapshot that passes replaces the current one; the
 * previous actors are kept and the receive time is stamped. Active, Age, IsIntro, CinematicBlend
 * and the actor helpers all measure time from that stamp, so a snapshot goes stale 3.5 s after the
 * last accepted message. Reset clears this state and also resets the soundtrack and boss entrance
 * speech.
 */
using System.Text.Json;

namespace RenlaLio.Game;

public static class RaidEncounterState
{
    /// <summary>
    /// A snapshot with more hazards than this is discarded as a whole.
    /// </summary>
    public const int HazardLimit = 12;
    public static SnapshotData? Snapshot { get; private set; }
    /// <summary>
    /// Tick count at which the current snapshot was accepted; all age-based values start from here.
    /// </summary>
    private static long _receivedAt;

    /// <summary>
    /// Returns 0 when there is no state or legion is true, 1 or 2 for two specific area names, and
    /// 0 for any other name.
    /// </summary>
    public static int FloorDecoration(SnapshotData? state, bool legion) =>
        state is null || legion ? 0
            : state.Name == "Oryx's Sanctuary" ? 1
            : state.Name == "The Shattered Kingdom" ? 2
            : 0;

    /// <summary>
    /// Snapshot stays set after it goes stale, so callers should test this rather than Snapshot
    /// alone.
    /// </summary>
    public static bool Active => Snapshot is not null && Environment.TickCount64 - _receivedAt < 3500;
    /// <summary>
    /// Clamped so extrapolated timers stop advancing once the snapshot is stale: 5000 ms after
    /// receipt, Age is 3500.
    /// </summary>
    public static int Age => (int)Math.Clamp(Environment.TickCount64 - _receivedAt, 0, 3_500);
    /// <summary>
    /// Extrapolates the reported elapsed time by local age, e.g. 1200 ms reported plus Age 300
    /// gives 1500.
    /// </summary>
    public static int IntroElapsed => Snapshot is null ? 0 : Snapshot.IntroElapsedMs + Age;
    public static bool DeathActive => Active && Snapshot!.Stage == "Death";
    public static bool IsDeath => DeathActive && DeathElapsed < 3200;
    public static int DeathElapsed => Snapshot is null ? 0 : Snapshot.DeathElapsedMs + Age;
    /// <summary>
    /// The intro is allowed to run 100 ms past its reported duration.
    /// </summary>
    public static bool IsIntro => Active && Snapshot!.Stage == "Intro" && IntroElapsed < Snapshot.IntroDurationMs + 100;
    public static float CinematicBlend
    {
        get
        {
            // The death camera takes priority over the intro blend.
            if (IsDeath) return LegionEncounterState.DeathCameraBlend(DeathElapsed);
            if (!IsIntro) return 0;
            // Ramps in over the first 700 ms and out over the last 800 ms, taking the smaller
            // ramp; with a 6000 ms intro, elapsed 350 gives min(0.5, 1) = 0.5.
            float value = MathF.Min(Math.Clamp(IntroElapsed / 700f, 0, 1), Math.Clamp((Snapshot!.IntroDurationMs - IntroElapsed) / 800f, 0, 1));
            // Smoothstep easing: 0.5 stays 0.5 and 0.25 becomes 0.15625.
            return value * value * (3 - 2 * value);
        }
    }

    /// <summary>
    /// Fields absent from the JSON keep these defaults: IntroDurationMs 6000, Oxygen -1 (validation
    /// accepts -1 to 100), and empty strings and arrays.
    /// </summary>
    public sealed class SnapshotData
    {
        public string Chapter { get; set; } = ""; public int Room { get; set; } public int Rooms { get; set; }
        public int Act { get; set; } public string Mechanic { get; set; } = ""; public string Name { get; set; } = "";
        public string Stage { get; set; } = ""; public int IntroElapsedMs { get; set; } public int IntroDurationMs { get; set; } = 6000; public bool Standalone { get; set; } = false; public bool Campaign { get; set; } public bool SilkThread { get; set; } public bool SpiderSilk { get; set; }
        public int CampaignCue { get; set; } public int TrioPose { get; set; } public long TrioPhaseMs { get; set; }
        public int PhaseIndex { get; set; }
        public int DeathElapsedMs { get; set; } public int DepartureInMs { get; set; }
        public float BossX { get; set; }
        public float BossY { get; set; }
        public int BossId { get; set; }
        public string Boss { get; set; } = "";
        public string Dialogue { get; set; } = "";
        public float BossLift { get; set; }
        public float CenterX { get; set; }
        public float CenterY { get; set; }
        public float ArenaRadius { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public int Oxygen { get; set; } = -1;
        public string Objective { get; set; } = "";
        public string Phase { get; set; } = "";
        public int Seals { get; set; }
        public bool HardMode { get; set; }
        public int Wards { get; set; }
        public int Wing { get; set; }
        public Hazard[] Hazards { get; set; } = Array.Empty<Hazard>();
        public ActorVisual[] Actors { get; set; } = Array.Empty<ActorVisual>();
    }

    /// <summary>
    /// Kind 1 moves a circle in a straight line from From to To; Kind 2 follows a quadratic curve
    /// through Control and yields a shape-5 band placed beside the path.
    /// </summary>
    public sealed class HazardMotion
    {
        public int Kind { get; set; }
        public float FromX { get; set; }
        public float FromY { get; set; }
        public float ControlX { get; set; }
        public float ControlY { get; set; }
        public float ToX { get; set; }
        public float ToY { get; set; }
        public int StartsInMs { get; set; }
        public int DurationMs { get; set; }
        public float Radius { get; set; }
        public float Gap { get; set; }
        public float HalfSpan { get; set; }
        public int Side { get; set; }

        /// <summary>
        /// Coordinates must pass Finite, and timing must fall within ±30 s. A duration of at least
        /// 1 ms keeps the division in GeometryAt nonzero. For Kind 2, the band from Gap/2 to
        /// HalfSpan must be nonempty and Radius may not exceed its width; HalfSpan 6 and Gap 4 give
        /// width 4, so Radius must be at most 4.
        /// </summary>
        public bool Valid() => Kind is 1 or 2 && Finite(FromX) && Finite(FromY) && Finite(ToX) && Finite(ToY) &&
                               Finite(ControlX) && Finite(ControlY) && StartsInMs is >= -30_000 and <= 30_000 &&
                               DurationMs is >= 1 and <= 30_000 && float.IsFinite(Radius) && Radius is >= 0 and <= 24 &&
                               float.IsFinite(Gap) && float.IsFinite(HalfSpan) &&
                               (Kind == 1 ? Radius > 0 :
                               Radius > 0 && Gap > 0 && HalfSpan > Gap / 2 && HalfSpan <= 24 && Radius <= HalfSpan - Gap / 2 && Side is 0 or 1);
    }

    public sealed class Hazard
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Angle { get; set; }
        public float AngularSpeed { get; set; }
        /// <summary>
        /// Rotation starts at StartsInMs, and AngularSpeed is per second: Angle 0, speed 2, start
        /// 1000, age 1500 gives 1.
        /// </summary>
        public float AngleAt(int age) => Angle + AngularSpeed * Math.Max(0, age - StartsInMs) / 1000;
        public int Shape { get; set; }
        public float Radius { get; set; } // sector: final outer radius
        public float InnerRadius { get; set; }
        public int StartsInMs { get; set; }
        public int EndsInMs { get; set; }
        public int WarningDurationMs { get; set; }
        public int DrawingMs { get; set; }
        public bool Harmless { get; set; }
        public HazardMotion? Motion { get; set; }
        /// <summary>
        /// Without motion, or before a Kind 1 motion starts, returns the static shape with its
        /// radii and rotation at this age. A Kind 2 motion applies even before its start, because t
        /// clamps to 0.
        /// </summary>
        public (float X, float Y, int Shape, float Radius, float InnerRadius, float Angle) GeometryAt(int age)
        {
            HazardMotion? geometry = Motion;
            if (geometry is null || (geometry.Kind == 1 && age < geometry.StartsInMs))
            {
                var currentRadii = RadiiAt(age);
                return (X, Y, Shape, currentRadii.Radius, currentRadii.InnerRadius, AngleAt(age));
            }
            // Normalized progress: start 0, duration 2000, age 500 gives 0.25.
            float t = Math.Clamp((float)(age - geometry.StartsInMs) / geometry.DurationMs, 0, 1);
            if (geometry.Kind == 1)
                return (geometry.FromX + (geometry.ToX - geometry.FromX) * t,
                    geometry.FromY + (geometry.ToY - geometry.FromY) * t, 0, geometry.Radius, 0, 0);
            float inverse = 1f - t;
            // Point on the quadratic Bezier curve at t.
            float x = inverse * inverse * geometry.FromX + 2 * inverse * t * geometry.ControlX + t * t * geometry.ToX;
            float y = inverse * inverse * geometry.FromY + 2 * inverse * t * geometry.ControlY + t * t * geometry.ToY;
            // Proportional to the curve's tangent; only its direction is used.
            float dx = inverse * (geometry.ControlX - geometry.FromX) + t * (geometry.ToX - geometry.ControlX);
            float dy = inverse * (geometry.ControlY - geometry.FromY) + t * (geometry.ToY - geometry.ControlY);
            // Adding a quarter turn turns the tangent into the normal.
            float angle = MathF.Atan2(dy, dx) + MathF.PI / 2;
            // The offset moves along the normal: side 0 starts at -HalfSpan and side 1 at +Gap/2.
            // Both get length HalfSpan - Gap/2, so the two sides cover mirrored ranges around a
            // Gap-wide centre.
            float offset = geometry.Side == 0 ? -geometry.HalfSpan : geometry.Gap / 2;
            return (x + MathF.Cos(angle) * offset, y + MathF.Sin(angle) * offset, 5,
                geometry.HalfSpan - geometry.Gap / 2, geometry.Radius, angle);
        }
        /// <summary>
        /// Counts from when the warning begins (StartsInMs - WarningDurationMs); start 2000,
        /// warning 1000, drawing 500, age 1250 gives 0.5.
        /// </summary>
        public float DrawingProgress(int age) => DrawingMs <= 0 ? 0 : Math.Clamp((float)(age - StartsInMs + WarningDurationMs) / DrawingMs, 0, 1);
        /// <summary>
        /// Goes from 0 when the warning begins to 1 at StartsInMs; start 2000, warning 1000, age
        /// 1500 gives 0.5.
        /// </summary>
        public float WarningProgress(int age) => WarningDurationMs <= 0 ? 0 : Math.Clamp(1f - ((float)StartsInMs - age) / WarningDurationMs, 0, 1);
        public (float Radius, float InnerRadius) RadiiAt(int age)
        {
            // For shapes 4 and 8, InnerRadius acts as a thickness, so the inner edge is reported
            // as Radius minus it; before the start, the full radius is shown.
            if ((Shape is 4 or 8) && age < StartsInMs) return (Radius, Math.Max(0, Radius - InnerRadius));
            // Grows linearly from 0 at StartsInMs to full at EndsInMs, with Max(1, …) avoiding
            // division by zero; Radius 10, start 0, end 2000, age 500 gives 2.5.
            float radius = Shape is 4 or 8 ? Radius * Math.Clamp((float)(age - StartsInMs) / Math.Max(1, EndsInMs - StartsInMs), 0, 1) : Radius;
            return (radius, Shape is 4 or 8 ? Math.Max(0, radius - InnerRadius) : InnerRadius);
        }
    }

    /// <summary>
    /// The pulse defaults equal the only values TryHandleText accepts outside the one area that
    /// allows pulses.
    /// </summary>
    public sealed class ActorVisual
    {
        public int Id { get; set; }
        public float Lift { get; set; }
        public float Lean { get; set; }
        public float RitualX { get; set; }
        public float RitualY { get; set; }
        public float Opacity { get; set; } = 1f;
        public string RitualMark { get; set; } = "";
        public int PulseFirstInMs { get; set; } = -30000;
        public int PulseSecondInMs { get; set; } = -30000;
    }

    /// <summary>
    /// Besides finiteness, requires 0 ≤ value &lt; 4096, so negative coordinates fail.
    /// </summary>
    private static bool Finite(float value) => float.IsFinite(value) && value is >= 0 and < 4096;

    /// <summary>
    /// Actors of the snapshot that was still active when the current one arrived; these are the
    /// source for interpolation.
    /// </summary>
    private static ActorVisual[] _previousActors = Array.Empty<ActorVisual>();

    /// <summary>
    /// Blends lean over 150 ms of Age. An actor missing from the current snapshot eases back to 0,
    /// and one with no prior entry jumps straight to its current lean.
    /// </summary>
    public static float ActorLean(int id)
    {
        if (!Active || Snapshot is null) return 0;
        float current = 0;
        foreach (var actor in Snapshot.Actors)
            if (actor.Id == id)
            {
                current = actor.Lean;
                break;
            }

        float prior = current;
        foreach (var actor in _previousActors)
            if (actor.Id == id)
            {
                prior = actor.Lean;
                break;
            }

        // Prior 0.2, current 0, Age 75 gives 0.1.
        float progress = Math.Clamp(Age / 150f, 0, 1);
        return prior + (current - prior) * progress;
    }

    /// <summary>
    /// Blends over 100 ms. An actor absent from the current snapshot gets the neutral (0, 1), and a
    /// new actor gets its current values directly.
    /// </summary>
    public static (float Lift, float Opacity) ActorAppearance(int id)
    {
        if (!Active) return (0, 1);
        ActorVisual? current = null;
        ActorVisual? prior = null;
        foreach (var actor in Snapshot!.Actors)
            if (actor.Id == id)
            {
                current = actor;
                break;
            }
        if (current is null) return (0, 1);
        foreach (var actor in _previousActors)
            if (actor.Id == id)
            {
                prior = actor;
                break;
            }
        if (prior is null) return (current.Lift, current.Opacity);
        float progress = Math.Clamp(Age / 100f, 0, 1);
        return (prior.Lift + (current.Lift - prior.Lift) * progress, prior.Opacity + (current.Opacity - prior.Opacity) * progress);
    }
    /// <summary>
    /// A nonempty mark passes only in campaign snapshots with Finite ritual coordinates and a mark
    /// from the fixed list for one of two area names.
    /// </summary>
    private static bool ValidNativeRitual(SnapshotData state, ActorVisual actor) => actor.RitualMark is not null && actor.RitualMark.Length != 0 && state.Campaign &&
        Finite(actor.RitualX) && Finite(actor.RitualY) &&
        ((state.Name == "Cultist Hideout" && actor.RitualMark is
            "Campaign Eight Cult Mark Argus" or "Campaign Eight Cult Mark Gaius" or "Campaign Eight Cult Mark Basaran" or "Campaign Eight Cult Mark Dirge" or "Campaign Eight Cult Mark Malus") ||
            (state.Name == "Sanguine Catacombs" && actor.RitualMark == "Campaign Eight Sanguine Choir Link"));

    /// <summary>
    /// Half sine lasting 600 ms from startsInMs, peaking at 1 after 300 ms and 0 outside that
    /// window; the -30000 default never falls within range for ages from 0 to 3500.
    /// </summary>
    public static float PulseEnvelope(int startsInMs, int age)
    {
        int local = age - startsInMs;
        return local is < 0 or > 600 ? 0 : MathF.Sin(local * MathF.PI / 600);
    }

    /// <summary>
    /// A negative age means the snapshot's own Age is used. The first pulse is scaled to 0.55, and
    /// the stronger of the two pulses wins.
    /// </summary>
    public static float SanguinePulse(int id, int age = -1)
    {
        if (!Active || !Snapshot!.Campaign || Snapshot.Name != "Sanguine Catacombs") return 0;
        int current = age < 0 ? Age : age;
        foreach (var actor in Snapshot.Actors)
            if (actor.Id == id) return Math.Max(.55f * PulseEnvelope(actor.PulseFirstInMs, current), PulseEnvelope(actor.PulseSecondInMs, current));
        return 0;
    }

    /// <summary>
    /// Returns false only when the text is not a raid message. Rejected or malformed raid messages
    /// still return true and leave the previous snapshot untouched.
    /// </summary>
    public static bool TryHandleText(string text)
    {
        if (text is null || !text.StartsWith("#RAID|", StringComparison.Ordinal)) return false;
        try
        {
            // Skips the six-character prefix.
            SnapshotData? state = JsonSerializer.Deserialize<SnapshotData>(text[6..]);
            // Any out-of-range top-level field discards the whole message; the arena radius limit
            // is 27 for one campaign area name and 24 otherwise.
            if (state is null || state.Room is < 1 or > 9 || state.Rooms is < 1 or > 9 || state.Room > state.Rooms ||
                state.IntroDurationMs is < 2000 or > 14000 || !Finite(state.BossX) || !Finite(state.BossY) ||
                !Finite(state.CenterX) || !Finite(state.CenterY) ||
                !float.IsFinite(state.BossLift) || state.BossLift is < 0 or > 4 || state.CampaignCue is < 0 or > 10 || state.TrioPose is < 0 or > 9 || state.TrioPhaseMs is < 0 or > 3_600_000 ||
                !float.IsFinite(state.ArenaRadius) || state.ArenaRadius < 5 || state.ArenaRadius > (state.Campaign && state.Name == "The Shatters — Final" ? 27 : 24) || state.Oxygen is < -1 or > 100 ||
                state.Hazards is null || state.Hazards.Length > HazardLimit || state.Actors is null || state.Actors.Length > 24)
                return true;
            // Ids must be positive and unique, so each lookup by id below finds a single actor.
            var identities = new HashSet<int>();
            // Nonzero lean is allowed only in one campaign area, and non-default pulses only in
            // another.
            foreach (var actor in state.Actors)
                if (actor is null || actor.Id <= 0 || !identities.Add(actor.Id) || !float.IsFinite(actor.Lift) ||
                    actor.Lift is < 0 or > 4 || !float.IsFinite(actor.Opacity) || actor.Opacity is < 0 or > 1 || !float.IsFinite(actor.Lean) ||
                    actor.Lean is < -0.3f or > 0.3f || actor.Lean != 0 && (!state.Campaign || state.Name != "Runic Glacier") || (!string.IsNullOrEmpty(actor.RitualMark) && !ValidNativeRitual(state, actor)) || actor.PulseFirstInMs is < -30_000 or > 15_000 || actor.PulseSecondInMs is < -30_000 or > 15_000 ||
                    ((actor.PulseFirstInMs != -30_000 || actor.PulseSecondInMs != -30_000) && (!state.Campaign || state.Name != "Sanguine Catacombs")))
                    return true;
            // Shape 5 may reach radius 64 and other shapes 24. The inner radius may not exceed the
            // radius, and DrawingMs may not exceed WarningDurationMs.
            foreach (var hazard in state.Hazards)
                if (hazard is null || !Finite(hazard.X) || !Finite(hazard.Y) || hazard.Shape is < 0 or > 9 ||
                    !float.IsFinite(hazard.Radius) || hazard.Radius < 0 || hazard.Radius > (hazard.Shape == 5 ? 64 : 24) || !float.IsFinite(hazard.InnerRadius) ||
                    !float.IsFinite(hazard.Angle) || !float.IsFinite(hazard.AngularSpeed) || Math.Abs(hazard.AngularSpeed) > 5 || hazard.InnerRadius < 0 || hazard.InnerRadius > hazard.Radius ||
                    hazard.EndsInMs is < -100 or > 30_000 || hazard.StartsInMs is < -30_000 or > 30_000 || hazard.WarningDurationMs is < 0 or > 30_000 || hazard.DrawingMs < 0 || hazard.DrawingMs > hazard.WarningDurationMs || (hazard.Motion is not null && !hazard.Motion.Valid()))
                    return true;
            // This must run before Snapshot and _receivedAt change, since Active reads both;
            // actors of a stale snapshot are not used as a blend source.
            _previousActors = Active ? Snapshot!.Actors : Array.Empty<ActorVisual>();
            Snapshot = state;
            _receivedAt = Environment.TickCount64;
        }
        catch (JsonException) { }
        return true;
    }

    /// <summary>
    /// Also resets the soundtrack and the boss entrance speech.
    /// </summary>
    public static void Reset()
    {
        Snapshot = null;
        _previousActors = Array.Empty<ActorVisual>();
        _receivedAt = 0;
        RaidSoundtrack.Reset();
        BossEntranceSpeech.Reset();
    }
}
