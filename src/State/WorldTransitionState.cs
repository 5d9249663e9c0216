/*
 * Moves a full-screen cover through Hidden, Covering, Waiting and Revealing phases and exposes
 * CoverAlpha for drawing. Begin either starts a 140 ms fade-in or, when a cover is already up,
 * goes straight to Waiting at full opacity. Advance runs each frame with the elapsed time and
 * whether the destination scene was presented. One call can pass through several phases, carrying
 * leftover time forward, and Cancel returns the state to Hidden when the reveal ends.
 */
using System;
using RenlaLio.Ui.Components.Graphics;

namespace RenlaLio.State;

public sealed class WorldTransitionState
{
    private const double CoverDurationMs = 140;
    private const double RevealDurationMs = 420;
    private const double CinematicRevealDurationMs = 140;

    private double _elapsedMs;
    private bool _cinematicReveal;

    public WorldTransitionPhase Phase { get; private set; } = WorldTransitionPhase.Hidden;
    public float CoverAlpha { get; private set; }
    public bool IsActive => Phase != WorldTransitionPhase.Hidden;
    public bool IsRevealing => Phase == WorldTransitionPhase.Revealing;

    /// <param name="alreadyCovered">
    /// Real destination transfers already own a full-screen loading cover. They
    /// pass true to retain that cover and wait for the first complete destination frame.
    /// </param>
    public void Begin(bool alreadyCovered = true)
    {
        _elapsedMs = 0;
        _cinematicReveal = false;
        Phase = alreadyCovered
            ? WorldTransitionPhase.Waiting
            : WorldTransitionPhase.Covering;
        CoverAlpha = alreadyCovered ? 1f : 0f;
    }

    public void CoverImmediately()
    {
        Begin(true);
    }

    public void Advance(double elapsedMs, bool scenePresented, bool cinematic = false)
    {
        if (!IsActive)
            return;
        // Negative, NaN or infinite frame times count as zero, so a bad timer value cannot move a
        // phase forward.
        var remaining = double.IsFinite(elapsedMs) && elapsedMs > 0 ? elapsedMs : 0;
        // If the scene stops being presented mid-reveal, the cover snaps back to full and waits
        // again instead of showing an incomplete frame.
        if (IsRevealing && !scenePresented)
        {
            CoverImmediately();
        }

        if (Phase == WorldTransitionPhase.Covering)
        {
            // Only the time left in the fade is used; e.g. at 50 ms with a 120 ms frame, 90 ms
            // finishes the cover and 30 ms carries on.
            var coverStep = Math.Min(remaining, CoverDurationMs - _elapsedMs);
            _elapsedMs += coverStep;
            remaining -= coverStep;
            CoverAlpha = Smooth(_elapsedMs / CoverDurationMs);
            if (_elapsedMs < CoverDurationMs)
                return;

            Phase = WorldTransitionPhase.Waiting;
            _elapsedMs = 0;
        }

        if (Phase == WorldTransitionPhase.Waiting)
        {
            CoverAlpha = 1f;
            if (!scenePresented)
                return;

            Phase = WorldTransitionPhase.Revealing;
            _elapsedMs = 0;
            // The cinematic choice is fixed when the reveal starts; later calls' cinematic
            // argument does not change the running reveal's duration.
            _cinematicReveal = cinematic;
        }

        if (IsRevealing)
        {
            var duration = _cinematicReveal ? CinematicRevealDurationMs : RevealDurationMs;
            _elapsedMs += Math.Min(remaining, duration - _elapsedMs);
            CoverAlpha = 1f - Smooth(_elapsedMs / duration);
            if (_elapsedMs >= duration)
                Cancel();
        }
    }

    public void Cancel()
    {
        Phase = WorldTransitionPhase.Hidden;
        CoverAlpha = 0f;
        _elapsedMs = 0;
        _cinematicReveal = false;
    }

    private static float Smooth(double progress)
    {
        var value = Math.Clamp(progress, 0, 1);
        // Smoothstep 3v²−2v³ eases both ends; e.g. 0.25 gives 0.15625 and 0.5 gives 0.5.
        return (float)(value * value * (3 - 2 * value));
    }
}
