/*
 * Keeps the latest encounter status, received as prefixed JSON text, and derives presentation
 * values from it. TryHandleText validates each message, stores it and records the local receipt
 * tick. The timing properties then add the time since that tick, capped at 3.5 seconds, to the
 * server's values. After 3.5 seconds without a refresh, Active turns false and every stage check
 * and blend falls back to its idle value. Reset drops the stored snapshot.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace RenlaLio.Game
{
    // Parses Legion Ascendant's encounter status and owns the brief local
    // presentation timestamp. Gameplay remains server-authoritative.
    public static class LegionEncounterState
    {
        private const string Prefix = "#LEGION|";
        // 3.5 seconds without a server refresh means a reset or despawn.
        private static long _receivedAt;

        /// <summary>
        /// Exposes the capped age, so callers never see more than 3500 even when the status has
        /// gone stale.
        /// </summary>
        public static int StatusAgeMs => Age;

        public static EncounterSnapshot Snapshot { get; private set; }

        public static bool Active =>
            Snapshot != null && Environment.TickCount64 - _receivedAt < 3500;

        /// <summary>
        /// The intro counts as running until 14100 ms, which is 100 ms after CinematicBlend has
        /// already faded to zero.
        /// </summary>
        public static bool IsIntro =>
            Active && Snapshot.Stage == "Intro" && IntroElapsedMs < 14100;

        public static bool DeathActive =>
            Active && Snapshot.Stage == "Death";

        public static bool IsDeathCinematic =>
            DeathActive && DeathElapsedMs < DeathDurationMs;

        /// <summary>
        /// A Duel stage counts as cinematic only while RaidEncounterState reports its own intro.
        /// </summary>
        public static bool IsGeneralCinematic =>
            Active && (IsIntro || IsDeathCinematic ||
                       (Snapshot.Stage == "Duel" && RaidEncounterState.IsIntro));

        public static float GeneralLift =>
            IsGeneralCinematic && Snapshot.Stage == "Duel"
                ? GetLeapHeight(RaidEncounterState.IntroElapsed)
                : 0f;

        /// <summary>
        /// Maps elapsed 1300 to 3000 ms onto half a sine arc that peaks at 1.8. For example, 2150
        /// gives t = 0.5 and a height of 1.8, and anything outside that range clamps to 0. Max
        /// absorbs the tiny negative value that float sin(PI) returns.
        /// </summary>
        public static float GetLeapHeight(int elapsed) =>
            MathF.Max(0f, MathF.Sin(Math.Clamp((elapsed - 1300) / 1700f, 0f, 1f) * MathF.PI) * 1.8f);

        public static int IntroElapsedMs =>
            Snapshot == null ? 0 : Snapshot.IntroElapsedMs + Age;

        public static int DeathElapsedMs =>
            Snapshot == null ? 0 : Snapshot.DeathElapsedMs + Age;

        // Continue the authoritative cooldown between packets. A refresh jumps
        // to the server state instead of accumulating local drift.
        public static int ElapsedMs =>
            Snapshot == null
                ? 0
                : Snapshot.ElapsedMs +
                  (Snapshot.Stage == "Fight" ? Age : 0);

        /// <summary>
        /// Uses the same 3500 ms window as Active, so extrapolated times stop advancing once the
        /// status is stale. A receipt tick later than now yields zero.
        /// </summary>
        private static int Age =>
            (int)Math.Clamp(Environment.TickCount64 - _receivedAt, 0, 3500);

        public const string GeneralObjectId = "Legion Ascendant General";
        public const string FallenGeneralObjectId = "Legion Fallen General";
        public const string EmbeddedSwordObjectId = "Legion Embedded Sword";
        public const string ImpalingSpearObjectId = "Legion Impaling Spear";
        /// <summary>
        /// These limits double as validation bounds in TryHandleText, so changing them changes
        /// which messages are accepted.
        /// </summary>
        public const int SpearLimit = 3;
        public const int SpearLifetimeMs = 6000;
        public const int DeathDurationMs = 3200;

        /// <summary>
        /// Fades linearly over the last 500 ms: 250 ms left gives 0.5, and zero or negative gives
        /// 0.
        /// </summary>
        public static float SwordOpacity(int remainingMs) =>
            Math.Clamp(remainingMs / 500f, 0f, 1f);

        /// <summary>
        /// Without a status, or for an id the status does not list, the spear stays fully opaque.
        /// Otherwise the server's remaining time is counted down by the age since receipt. For
        /// example, 2000 ms received 1800 ms ago leaves 200 ms, which gives an opacity of 0.4.
        /// </summary>
        public static float GetSpearOpacity(int objectId)
        {
            if (Snapshot == null) return 1f;
            int age = (int)Math.Clamp(
                Environment.TickCount64 - _receivedAt, 0, SpearLifetimeMs);
            foreach (var spear in Snapshot.Spears)
                if (spear.Id == objectId)
                    return SwordOpacity(spear.RemainingMs - age);
            return 1f;
        }

        public static float GetSwordOpacity(int objectId)
        {
            if (Snapshot == null) return 1f;
            int age = (int)Math.Clamp(
                Environment.TickCount64 - _receivedAt, 0, 4500);
            foreach (var sword in Snapshot.Swords)
                if (sword.Id == objectId)
                    return SwordOpacity(sword.RemainingMs - age);
            return 1f;
        }

        public static float DeathFlash(int elapsed) =>
            Common.Game.BossDefeatTiming.Flash(elapsed);

        public static float DeathOpacity(int elapsed) =>
            Common.Game.BossDefeatTiming.Opacity(elapsed);

        public static float DeathCameraBlend(int elapsed) =>
            Common.Game.BossDefeatTiming.CameraBlend(elapsed);

        public static float CinematicBlend
        {
            get
            {
                // The death cinematic takes priority over the intro blend.
                if (IsDeathCinematic) return DeathCameraBlend(DeathElapsedMs);
                if (!IsIntro) return 0f;
                // Ramps in over the first 1200 ms and out over the 1500 ms before 14000, then
                // smoothsteps the smaller value. At 600 ms, enter is 0.5 and exit is 1, so the
                // result is 0.5 × 0.5 × (3 − 1) = 0.5.
                float enter = Math.Clamp(IntroElapsedMs / 1200f, 0f, 1f);
                float exit = Math.Clamp((14000 - IntroElapsedMs) / 1500f, 0f, 1f);
                float value = Math.Min(enter, exit);
                return value * value * (3f - 2f * value);
            }
        }

        public static bool TryHandleText(string text)
        {
            // Returns false only for text without the prefix. Any prefixed message is consumed,
            // even when it is rejected.
            if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal))
                return false;

            try
            {
                var snapshot = JsonSerializer.Deserialize<EncounterSnapshot>(text.Substring(Prefix.Length), null as JsonSerializerOptions);
                // A message that fails any bound returns true without touching the stored snapshot
                // or timestamp, so the previous status keeps ageing and may expire. Absent arrays
                // keep their empty defaults, but an explicit JSON null is rejected here.
                if (snapshot == null || snapshot.DeathElapsedMs < 0 || snapshot.DeathElapsedMs > DeathDurationMs ||
                    snapshot.GateMask < 0 || snapshot.GateMask > 0xF ||
                    !float.IsFinite(snapshot.WarningRadius) ||
                    snapshot.WarningRadius < 0 || snapshot.WarningRadius > 10 ||
                    !float.IsFinite(snapshot.BossX) || !float.IsFinite(snapshot.BossY) ||
                    snapshot.BossX < 0 || snapshot.BossX > 64 ||
                    snapshot.BossY < 0 || snapshot.BossY > 64 ||
                    snapshot.Stage is not ("Intro" or "Fight" or "Duel" or "Death" or "Victory" or "Failed") ||
                    snapshot.Swords == null || snapshot.Swords.Length > 64 ||
                    Array.Exists(snapshot.Swords, sword => sword == null || sword.Id <= 0 || sword.RemainingMs < 0 || sword.RemainingMs > 4500) ||
                    snapshot.Spears == null || snapshot.Spears.Length > SpearLimit ||
                    Array.Exists(snapshot.Spears, spear => spear == null || spear.Id <= 0 ||
                        spear.RemainingMs < 0 || spear.RemainingMs > SpearLifetimeMs ||
                        !float.IsFinite(spear.X) || !float.IsFinite(spear.Y) ||
                        spear.X < 0 || spear.X > 64 || spear.Y < 0 || spear.Y > 64))
                    return true;
                // Projectiles are cleared only when the stage changes into Death or Victory, not
                // on every repeated message in those stages.
                if (snapshot.Stage is "Death" or "Victory" &&
                    Snapshot?.Stage != snapshot.Stage) Map.ClearEncounterProjectiles();
                Snapshot = snapshot;
                // Recording the tick together with the new snapshot restarts all extrapolation
                // from the server's values.
                _receivedAt = Environment.TickCount64;
            }
            catch (JsonException)
            {
                // Ignore malformed encounter updates.
            }

            return true;
        }

        public static void Reset()
        {
            // With no snapshot, the timing properties return 0 and Active is false.
            Snapshot = null;
            _receivedAt = 0;
        }

        /// <summary>
        /// Since no serializer options are passed, properties bind by exact, case-sensitive name. A
        /// missing Stage stays empty and fails validation.
        /// </summary>
        public sealed class EncounterSnapshot
        {
            public string Stage { get; set; } = "";
            public string Phase { get; set; } = "";
            public int ElapsedMs { get; set; }
            public int IntroElapsedMs { get; set; }
            public int DeathElapsedMs { get; set; }
            public int BossId { get; set; }
            public int GateMask { get; set; }
            public float WarningX { get; set; }
            public float WarningY { get; set; }
            public float WarningRadius { get; set; }
            public float BossX { get; set; }
            public float BossY { get; set; }
            public int Assault { get; set; }
            public int Assaults { get; set; }
            public int Remaining { get; set; }
            public SwordStatus[] Swords { get; set; } = Array.Empty<SwordStatus>();
            public SpearStatus[] Spears { get; set; } = Array.Empty<SpearStatus>();
        }

        public sealed class SwordStatus
        {
            public int Id { get; set; }
            public int RemainingMs { get; set; }
        }

        public sealed class SpearStatus
        {
            public int Id { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public int RemainingMs { get; set; }
        }
    }
}
