/*
 * Drives a 700 ms arrival effect for one player object. Begin arms it, and Advance holds until the
 * scene is visible, then adds up time and clears the effect when it finishes or when a cinematic
 * runs. AppearanceFor maps that time to eased opacity and highlight.
 */
using System;

namespace RenlaLio.Game;

public readonly record struct PlayerArrivalAppearance(float Opacity, float Highlight, float Progress);

public sealed class PlayerArrivalState
{
    public const double DurationMs = 700.0;
    private object? _player;
    private double _elapsed;

    public bool IsActive => _player != null;
    public bool HasStarted { get; private set; }

    public void Begin(object? player)
    {
        _player = player;
        _elapsed = 0;
        HasStarted = false;
    }

    public void Reset() => Begin(null);

    public void Advance(double elapsedMs, bool sceneVisible, bool cinematic = false)
    {
        if (!IsActive) return;
        if (cinematic)
        {
            Reset();
            return;
        }

        if (!HasStarted)
        {
            if (!sceneVisible) return;
            HasStarted = true;
        }
        if (double.IsFinite(elapsedMs) && elapsedMs > 0)
            _elapsed += Math.Min(elapsedMs, DurationMs - _elapsed);
        if (_elapsed >= DurationMs)
            Reset();
    }

    public PlayerArrivalAppearance AppearanceFor(object? player)
    {
        if (player == null || player != _player)
            return new PlayerArrivalAppearance(1, 0, 1);
        // Opacity rises from 0.15 to 1 over 360 ms, and highlight fades from 0.4 to 0 over 480 ms.
        // At 180 ms, Smooth(0.5) is 0.5, which gives an opacity of 0.575.
        var revealT = Smooth(_elapsed / 360.0);
        var highlightT = Smooth(_elapsed / 480.0);
        return new PlayerArrivalAppearance(
            0.15f + 0.85f * revealT,
            0.4f * (1 - highlightT),
            (float)(_elapsed / DurationMs));
    }

    private static float Smooth(double amount)
    {
        var x = Math.Clamp(amount, 0, 1);
        return (float)(x * x * (3 - 2 * x));
    }
}
