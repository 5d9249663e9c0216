// Stand-in for the engine's UI library (Alloy.UiLib.Extra), written for this project from the callers in src/.
using Alloy.UiLib.Core;

namespace Alloy.UiLib.Extra;

// Colour multipliers (r, g, b, a) and offsets; nothing is drawn, the values are only kept.
public struct ColorTransform
{
    public float RedMultiplier, GreenMultiplier, BlueMultiplier, AlphaMultiplier;
    public float RedOffset, GreenOffset, BlueOffset, AlphaOffset;

    public ColorTransform() : this(1f, 1f, 1f) { }

    public ColorTransform(float r, float g, float b, float a = 1f,
        float redOffset = 0f, float greenOffset = 0f, float blueOffset = 0f, float alphaOffset = 0f)
    {
        RedMultiplier = r; GreenMultiplier = g; BlueMultiplier = b; AlphaMultiplier = a;
        RedOffset = redOffset; GreenOffset = greenOffset; BlueOffset = blueOffset; AlphaOffset = alphaOffset;
    }
}

// The curve.
public enum Easing { Linear, In, Out, InOut }

// The callers pass EaseType as the last word on a tween: Alpha names the property (alpha, curve from Easing);
// InOut and QuadOut fade alpha with that curve; Out slides Y with an ease-out curve (see Tween.New's callers).
public enum EaseType { Alpha, InOut, Out, QuadOut }

public sealed class Tween
{
    private readonly Sprite _target;
    private readonly Func<float, float> _curve;
    private readonly Func<Sprite, float> _get;
    private readonly Action<Sprite, float> _set;
    private readonly int _duration;
    private readonly float _to;
    private readonly Action _onComplete;
    private double _elapsed;
    private float _from;
    private bool _started;

    private Tween(Sprite target, Func<float, float> curve, int duration, float to, int delay, Action onComplete,
        Func<Sprite, float> get, Action<Sprite, float> set)
    {
        _target = target;
        _curve = curve;
        _duration = Math.Max(0, duration);
        _to = to;
        _elapsed = -Math.Max(0, delay);
        _onComplete = onComplete;
        _get = get;
        _set = set;
    }

    public static Tween New(Sprite target, Easing easing, int duration, float to, EaseType type, int delay = 0, Action onComplete = null)
    {
        Func<float, float> curve = type switch
        {
            EaseType.InOut => t => t * t * (3f - 2f * t),
            EaseType.Out or EaseType.QuadOut => t => 1f - (1f - t) * (1f - t),
            _ => Curve(easing),
        };
        if (type == EaseType.Out)
            return new Tween(target, curve, duration, to, delay, onComplete, s => s.Y, (s, v) => s.Y = (int)MathF.Round(v));
        return new Tween(target, curve, duration, to, delay, onComplete, s => s.Alpha, (s, v) => s.Alpha = v);
    }

    private static Func<float, float> Curve(Easing easing) => easing switch
    {
        Easing.In => t => t * t,
        Easing.Out => t => 1f - (1f - t) * (1f - t),
        Easing.InOut => t => t * t * (3f - 2f * t),
        _ => t => t,
    };

    // Advances by elapsed milliseconds; true once finished.
    internal bool Step(double elapsedMs)
    {
        _elapsed += elapsedMs;
        if (_elapsed < 0) return false;
        if (!_started)
        {
            _started = true;
            _from = _get(_target);
        }
        float t = _duration == 0 ? 1f : (float)Math.Min(1d, _elapsed / _duration);
        _set(_target, _from + (_to - _from) * _curve(t));
        if (t < 1f) return false;
        _onComplete?.Invoke();
        return true;
    }
}

public static class GTween
{
    private static readonly List<Tween> Active = new();

    public static void Add(Tween tween)
    {
        if (tween != null) Active.Add(tween);
    }

    // Runs by the stage once a frame; tweens added while running start next frame.
    internal static void Update(double elapsedMs)
    {
        var running = Active.ToArray();
        foreach (var tween in running)
        {
            if (tween.Step(elapsedMs)) Active.Remove(tween);
        }
    }
}
