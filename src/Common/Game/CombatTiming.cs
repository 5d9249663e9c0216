namespace Common.Game;

/// Shared combat timing, cadence and progression-damage mathematics.
public static class CombatTiming
{
    /// Upper bound on the shots granted in a single call.
    public const int MaxBatch = 128;
    public const int CatchUpMs = 100;
    public const int MaxConcurrentProjectiles = 16384;

    /// Render age of one shot of a compressed volley. Earlier shots are older by
    /// one period each, capped at the catch-up window.
    public static int ShotAgeMs(int volleyIndex, int volleyCount, double period)
    {
        if (volleyIndex < 0 || volleyIndex >= volleyCount || volleyCount < 1 ||
            !double.IsFinite(period) || period <= 0)
            return 0;
        // The last shot in the volley has age 0; with four shots and a 30 ms period, the first is
        // 90 ms old, and an age of 120 would be capped to 100.
        return (int)Math.Clamp(Math.Round((volleyCount - 1 - volleyIndex) * period), 0, CatchUpMs);
    }
    /// Deterministic ±30 degree noise derived from the bullet id.
    public static float UnstableDeviationDegrees(ushort bulletId)
    {
        // A fixed integer hash gives every client the same deviation for a given bullet id; the
        // uint arithmetic wraps by design.
        uint hash = bulletId * 747796405u + 2891336453u;
        hash = ((hash >> ((int)(hash >> 28) + 4)) ^ hash) * 277803737u;
        hash = (hash >> 22) ^ hash;
        // Maps the full uint range onto -30 to +30 degrees.
        return ((float)hash / uint.MaxValue * 2f - 1f) * 30f;
    }

    public static double ScaledStat(double value)
    {
        value = double.IsFinite(value) ? Math.Max(0, value) : 0;
        // Linear up to 75, then logarithmic: 150 scales to 150 and 300 to 225, so gains above 75
        // diminish.
        return value <= 75 ? value : 75 + 75 * Math.Log2(value / 75);
    }
    public static double ShotsPerSecond(double dexterity, double rateOfFire = 1D,
        bool dazed = false, bool berserk = false)
    {
        // Dazed pins the rate to the base 1.5 per second and also suppresses berserk.
        var rate = dazed ? 1.5D : 1.5 + ScaledStat(dexterity) * 6.5 / 75;
        if (!dazed && berserk) rate *= 1.25;
        // The 0.05 floor and the final 0.1 floor keep ShotPeriod finite and bounded.
        rate *= double.IsFinite(rateOfFire) ? Math.Max(0.05, rateOfFire) : 1;
        return Math.Max(0.1, rate);
    }
    public static double ShotPeriod(double dexterity, double rateOfFire,
        bool dazed, bool berserk) => 1000d / ShotsPerSecond(dexterity, rateOfFire, dazed, berserk);
    public static double AttackDamageMultiplier(double attack,
        bool weak = false, bool damaging = false)
    {
        // Weak overrides both the attack stat and the damaging bonus.
        var multiplier = weak ? 0.5 : 0.5 + ScaledStat(attack) * 1.5 / 75;
        if (!weak && damaging) multiplier *= 1.25;
        return multiplier;
    }
    public static double MoveSpeedTilesPerSecond(double speed) =>
        4 + ScaledStat(speed) * 5.6 / 75;
    public static double VitalityRegenPerSecond(double vitality) =>
        Math.Max(1, 2 + 0.2407 * ScaledStat(vitality));
    public static double WisdomRegenPerSecond(double wisdom) =>
        Math.Max(1, 0.5 + 0.12 * ScaledStat(wisdom));
}

/// Converts irregular client frames into fixed shot slots without retaining an
/// arbitrary held-input burst.
public sealed class ShotCadence
{
    private bool _stopped;
    private double _next = double.NaN;

    public void Stop() => _stopped = true;

    /// Consumes every fixed-period slot elapsed since the previous tick, looking
    /// back at most the catch-up window and capped at the maximum batch.
    public int Take(double now, double period)
    {
        if (!double.IsFinite(now) || !double.IsFinite(period) || period <= 0)
            return 0;
        // The first call starts the schedule at the current time, so it grants exactly one shot.
        if (double.IsNaN(_next)) _next = now;
        if (_stopped)
        {
            // After a stop, the schedule resumes from now, so idle time is never banked as a
            // burst.
            _next = Math.Max(_next, now);
            _stopped = false;
        }
        if (now < _next) return 0;
        // At most 100 ms of missed slots are replayed after a stalled frame.
        _next = Math.Max(_next, now - CombatTiming.CatchUpMs);
        int volleys = (int)Math.Min(CombatTiming.MaxBatch,
            Math.Floor((now - _next) / period + 1e-7) + 1);
        _next += volleys * period;
        // This guard guarantees the next slot is strictly in the future even when the batch cap
        // truncated the count.
        if (_next <= now) _next = now + period;
        return volleys;
    }
}

/// Grants at most the requested shots that fit the elapsed period plus the
/// catch-up lead.
public sealed class ShotRateBudget
{
    private double _next = double.NaN;

    public int Take(double now, double period, int requested)
    {
        if (!double.IsFinite(now) || !double.IsFinite(period) || period <= 0 ||
            requested is < 1 or > CombatTiming.MaxBatch)
            return 0;
        if (double.IsNaN(_next)) _next = now;
        // Unused time is not banked; a request may only lead the clock by the 100 ms catch-up
        // window.
        _next = Math.Max(_next, now);
        int granted = (int)Math.Clamp(Math.Floor(
            (now + CombatTiming.CatchUpMs - _next) / period + 1e-7) + 1, 0, requested);
        _next += granted * period;
        return granted;
    }
}
