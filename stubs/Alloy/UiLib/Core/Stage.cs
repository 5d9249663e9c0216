// Stand-in for the engine's UI library (Alloy.UiLib.Core.Stage), written for this project from the callers in src/.
// The root of the display tree: runs the frame (EnterFrame, tweens, finished-task callbacks) and turns pointer and
// keyboard input from the window host into events. Draw draws nothing.
using Alloy.Common;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib;
using Alloy.UiLib.Extra;
using OpenTK.Mathematics;
using OpenTK.Platform;

namespace Alloy.UiLib.Core;

public class Stage : Sprite
{
    private const float DesignWidth = 1280f, DesignHeight = 720f;

    private static readonly List<(Task Task, Action Callback)> PendingTasks = new();

    private List<Sprite> _hovered = new();
    private Sprite _leftDownTarget, _rightDownTarget;
    private TextInput _blurPending;

    // Uniform scale that fits the 1280x720 design inside the stage (the smaller ratio).
    public static Vector2 FitScale { get; private set; } = Vector2.One;
    // FitScale times the player's interface scale.
    public static Vector2 ScreenScale => FitScale * UiRender.InterfaceScale;
    public static GameTime GameTime { get; private set; } = new();

    internal static Vector2i Pointer { get; private set; }
    internal static TextInput FocusedInput { get; set; }

    public int StageWidth { get; }
    public int StageHeight { get; }

    public Stage(int width, int height)
    {
        StageWidth = width;
        StageHeight = height;
        Stage = this;
        MouseEnabled = true;
        float sx = width / DesignWidth, sy = height / DesignHeight;
        FitScale = new Vector2(MathF.Min(sx, sy));
        Pointer = new Vector2i(width / 2, height / 2);
        UiRender.CurrentStage = this;
    }

    internal override RectF ContentRect() => new(0, 0, StageWidth, StageHeight);

    internal void KeepFocus(TextInput input)
    {
        if (_blurPending == input) _blurPending = null;
    }

    internal static void WhenDone(Task task, Action callback)
    {
        if (task != null && callback != null) PendingTasks.Add((task, callback));
    }

    public void Update(GameTime gameTime)
    {
        GameTime = gameTime;
        // A press outside the focused input unfocuses it here, on the frame after the press.
        if (_blurPending != null)
        {
            if (_blurPending == FocusedInput) _blurPending.UnFocus();
            _blurPending = null;
        }
        if (FocusedInput != null && FocusedInput.Stage == null) FocusedInput = null;

        var all = new List<Sprite>();
        Collect(this, all);
        foreach (var sprite in all)
            if (sprite.Stage != null) sprite.DispatchEvent(new Event(Event.EnterFrame));

        foreach (var sprite in all)
            if (sprite is ObjectRect rect && rect.Stage != null) rect.FollowDrag();

        GTween.Update(gameTime.ElapsedMs);

        foreach (var pending in PendingTasks.ToArray())
        {
            if (!pending.Task.IsCompleted) continue;
            PendingTasks.Remove(pending);
            if (pending.Task.IsFaulted) Console.Error.WriteLine($"task failed: {pending.Task.Exception?.GetBaseException().Message}");
            pending.Callback();
        }
    }

    public void Draw(GameTime gameTime) { }

    private static void Collect(Sprite sprite, List<Sprite> into)
    {
        into.Add(sprite);
        foreach (var child in sprite.Children) Collect(child, into);
    }

    // Every staged sprite in draw order (parents before children, later children on top).
    internal List<Sprite> DrawOrder()
    {
        var all = new List<Sprite>();
        Collect(this, all);
        return all;
    }

    // ---- hit testing ----

    internal Sprite HitTest(Vector2i point) => Hit(this, new Vector2(point.X + .5f, point.Y + .5f)) ?? this;

    private Sprite Hit(Sprite sprite, Vector2 local)
    {
        if (!sprite.Visible) return null;
        var clip = sprite.ClipRect();
        if (clip.IsEmpty || clip.Contains(local.X, local.Y))
        {
            for (int i = sprite.Children.Count - 1; i >= 0; i--)
            {
                var child = sprite.Children[i];
                var hit = Hit(child, child.FromParent(local));
                if (hit != null) return hit;
            }
        }
        return sprite != this && sprite.MouseEnabled && sprite.HitsLocal(local) ? sprite : null;
    }

    // ---- dispatch ----

    // Capture listeners from the stage down to the target's parent, then the target, then bubbling up to the stage.
    internal void Bubble(Sprite target, Event e)
    {
        e.Target = target;
        var path = new List<Sprite>();
        for (var s = target.Parent; s != null; s = s.Parent) path.Add(s);
        for (int i = path.Count - 1; i >= 0; i--)
            if (!path[i].Invoke(e, true)) return;
        if (target == this && !Invoke(e, true)) return;
        if (!target.Invoke(e, false)) return;
        foreach (var s in path)
            if (!s.Invoke(e, false)) return;
    }

    private void UpdateHover(Sprite target)
    {
        var chain = new List<Sprite>();
        for (var s = target; s != null && s != this; s = s.Parent) chain.Add(s);
        foreach (var old in _hovered)
            if (!chain.Contains(old) && old.Stage != null) old.DispatchEvent(new MouseEvent(MouseEvent.MouseOut, Pointer));
        for (int i = chain.Count - 1; i >= 0; i--)
            if (!_hovered.Contains(chain[i])) chain[i].DispatchEvent(new MouseEvent(MouseEvent.MouseOver, Pointer));
        _hovered = chain;
    }

    internal void PointerMove(int x, int y, bool ctrl = false, bool shift = false)
    {
        Pointer = new Vector2i(x, y);
        var target = HitTest(Pointer);
        UpdateHover(target);
        Bubble(target, new MouseEvent(MouseEvent.MouseMove, Pointer, 0, ctrl, shift));
    }

    internal void PointerButton(bool right, bool down, bool ctrl = false, bool shift = false)
    {
        var target = HitTest(Pointer);
        UpdateHover(target);
        if (!right && down)
        {
            var input = FindInput(target);
            if (input != null) input.Focus();
            else if (FocusedInput != null) _blurPending = FocusedInput;
        }
        string type = right ? (down ? MouseEvent.RightDown : MouseEvent.RightUp) : (down ? MouseEvent.LeftDown : MouseEvent.LeftUp);
        Bubble(target, new MouseEvent(type, Pointer, 0, ctrl, shift));
        if (down)
        {
            if (right) _rightDownTarget = target; else _leftDownTarget = target;
            return;
        }
        var pressed = right ? _rightDownTarget : _leftDownTarget;
        if (right) _rightDownTarget = null; else _leftDownTarget = null;
        if (pressed == target)
            Bubble(target, new MouseEvent(right ? MouseEvent.RightClick : MouseEvent.LeftClick, Pointer, 0, ctrl, shift));
    }

    internal void PointerWheel(float delta, bool ctrl = false, bool shift = false)
    {
        var target = HitTest(Pointer);
        Bubble(target, new MouseEvent(MouseEvent.ScrollVertical, Pointer, delta, ctrl, shift));
    }

    private static TextInput FindInput(Sprite target)
    {
        for (var s = target; s != null; s = s.Parent)
            if (s is TextInput input) return input;
        return null;
    }

    // Stage listeners first, then the focused text input.
    internal void KeyInput(Key key, bool down, bool ctrl, bool shift)
    {
        Enum.TryParse(key.ToString(), out Scancode code);
        var e = new KeyboardEvent(down ? KeyboardEvent.KeyDown : KeyboardEvent.KeyUp, key, code, ctrl, shift);
        e.Target = this;
        if (Invoke(e, true)) Invoke(e, false);
        if (down) FocusedInput?.KeyDown(key, ctrl);
    }

    internal void TypeText(string text)
    {
        foreach (char c in text) FocusedInput?.TypeChar(c);
    }
}
