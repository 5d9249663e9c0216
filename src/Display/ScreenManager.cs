/*
 * Holds the current screen. SetScreen swaps at once; FadeTo and FadeToScreen fade the current
 * screen out over the FadeScreen colour beneath, swap, and fade the new screen in. A world change
 * puts a loading cover over the current screen until the game screen takes it away.
 */
using Alloy.Common;
using Alloy.UiLib.Core;
using Alloy.UiLib.Extra;

namespace RenlaLio.Display;

public sealed class ScreenManager : Sprite
{
    private const int DefaultFadeMs = 250;

    public static readonly FadeScreen FadeScreen = new(0x000000);

    private static ScreenManager _instance;
    private static Screen _current;
    private static Screen _pending;
    private static Easing _fadeEasing = Easing.Linear;
    private static double _fadeMs;
    private static double _fadeElapsed;
    private static bool _fadingOut;

    public static WorldLoadingScreen WorldCover { get; private set; }

    public ScreenManager()
    {
        _instance = this;
        if (_current != null) AddChild(_current);
    }

    public static void SetScreen(Screen screen)
    {
        _pending = null;
        _fadeMs = 0;
        if (_instance != null) _instance.Alpha = 1f;
        Swap(screen);
    }

    public static void FadeTo(Screen screen) => FadeToScreen(screen);

    public static void FadeToScreen(Screen screen) => FadeToScreen(screen, Easing.Linear, DefaultFadeMs);

    /// <summary>
    /// Fades out for ms, swaps, then fades in for ms. A fade asked for during another replaces its
    /// destination.
    /// </summary>
    public static void FadeToScreen(Screen screen, Easing easing, int ms)
    {
        if (_current == null || ms <= 0)
        {
            SetScreen(screen);
            return;
        }

        _pending = screen;
        _fadeEasing = easing;
        if (_fadeMs > 0 && _fadingOut) return;
        // Fading in when asked: fade out from the alpha reached so far.
        _fadeElapsed = _fadeMs > 0 ? (1 - (_instance?.Alpha ?? 1)) * ms : 0;
        _fadeMs = ms;
        _fadingOut = true;
    }

    /// <summary>
    /// Covers the current screen with the world loading screen until TakeWorldCover is called.
    /// </summary>
    public static void CoverWorldTransition()
    {
        if (WorldCover != null || _instance == null) return;
        WorldCover = _instance.AddChild(new WorldLoadingScreen());
    }

    /// <summary>
    /// Removes the world cover and hands its overlay to the caller, which fades it out.
    /// </summary>
    public static Ui.Components.Graphics.WorldLoadingOverlay TakeWorldCover()
    {
        if (WorldCover == null) return null;
        var overlay = WorldCover.DetachLoadingOverlay();
        _instance.RemoveChild(WorldCover);
        WorldCover = null;
        return overlay;
    }

    public static void Update(GameTime gameTime)
    {
        AdvanceFade(gameTime.ElapsedMs);
        _current?.Update(gameTime);
        WorldCover?.Update(gameTime);
    }

    public static void Draw(GameTime gameTime)
    {
        _current?.Draw(gameTime);
        WorldCover?.Draw(gameTime);
    }

    private static void AdvanceFade(double elapsedMs)
    {
        if (_fadeMs <= 0 || _instance == null) return;

        _fadeElapsed += elapsedMs;
        float t = (float)Math.Clamp(_fadeElapsed / _fadeMs, 0, 1);
        if (_fadeEasing == Easing.InOut) t = t * t * (3 - 2 * t);
        _instance.Alpha = _fadingOut ? 1 - t : t;
        if (t < 1) return;

        if (_fadingOut)
        {
            Swap(_pending);
            _pending = null;
            _fadingOut = false;
            _fadeElapsed = 0;
            return;
        }

        _fadeMs = 0;
        _instance.Alpha = 1f;
    }

    private static void Swap(Screen screen)
    {
        if (_current != null && _current.Parent != null)
            _instance.RemoveChild(_current);
        _current = screen;
        if (_instance != null && screen != null)
            _instance.AddChildAt(screen, 0);
    }
}
