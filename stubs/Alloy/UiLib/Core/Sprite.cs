// Stand-in for the engine's UI library (Alloy.UiLib.Core display tree), written for this project from the callers in src/.
// Positions are integers in the parent's space; a sprite's size is its own content (if any) joined with its visible
// children, times its scale. Rotation is kept but not used for bounds. Nothing is drawn.
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using Alloy.UiLib.Rendering;
using OpenTK.Mathematics;

namespace Alloy.UiLib.Core;

internal readonly record struct RectF(float X, float Y, float W, float H)
{
    public static readonly RectF Empty = new(0, 0, -1, -1);
    public bool IsEmpty => W < 0 || H < 0;
    public float Right => X + W;
    public float Bottom => Y + H;
    public bool Contains(float x, float y) => !IsEmpty && x >= X && y >= Y && x < Right && y < Bottom;

    public RectF Union(RectF o)
    {
        if (o.IsEmpty) return this;
        if (IsEmpty) return o;
        float x = MathF.Min(X, o.X), y = MathF.Min(Y, o.Y);
        return new RectF(x, y, MathF.Max(Right, o.Right) - x, MathF.Max(Bottom, o.Bottom) - y);
    }

    public RectF Intersect(RectF o)
    {
        float x = MathF.Max(X, o.X), y = MathF.Max(Y, o.Y);
        float r = MathF.Min(Right, o.Right), b = MathF.Min(Bottom, o.Bottom);
        return r < x || b < y ? Empty : new RectF(x, y, r - x, b - y);
    }
}

// The child list; every DisplayContainer is a Sprite, so a Parent (typed Sprite) can be cast to it.
public abstract class DisplayContainer
{
    internal readonly List<Sprite> Children = new();

    public Sprite Parent { get; internal set; }

    public int NumChildren => Children.Count;

    private Sprite Self => (Sprite)this;

    public T AddChild<T>(T child) where T : Sprite => AddChildAt(child, Children.Count);

    public T AddChildAt<T>(T child, int index) where T : Sprite
    {
        if (child == null) return null;
        if (child.Parent == Self)
        {
            // Already here: only its place in the draw order changes.
            if (Children.IndexOf(child) < index) index--;
            SetChildIndex(child, index);
            return child;
        }
        child.Parent?.RemoveChild(child);
        Children.Insert(Math.Clamp(index, 0, Children.Count), child);
        child.Parent = Self;
        if (Self.Stage != null) child.Staged(Self.Stage);
        return child;
    }

    public T RemoveChild<T>(T child) where T : Sprite
    {
        if (child == null || child.Parent != Self) return child;
        RemoveChildAt(Children.IndexOf(child));
        return child;
    }

    public Sprite RemoveChildAt(int index)
    {
        if (index < 0 || index >= Children.Count) return null;
        var child = Children[index];
        if (child.Stage != null) child.Unstaged();
        Children.Remove(child);
        child.Parent = null;
        return child;
    }

    public void RemoveChildren(int beginIndex = 0, int endIndex = int.MaxValue)
    {
        int end = Math.Min(endIndex, Children.Count - 1);
        for (int i = end; i >= Math.Max(0, beginIndex); i--)
            RemoveChildAt(Math.Min(i, Children.Count - 1));
    }

    public Sprite GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;

    public int GetChildIndex(Sprite child) => Children.IndexOf(child);

    public void SetChildIndex(Sprite child, int index)
    {
        if (!Children.Remove(child)) return;
        Children.Insert(Math.Clamp(index, 0, Children.Count), child);
    }
}

public class Sprite : DisplayContainer
{
    private sealed record Listener(Delegate Key, Action<Event> Invoke, bool Capture);

    private readonly Dictionary<string, List<Listener>> _listeners = new();
    private int _explicitWidth = -1, _explicitHeight = -1;

    public int X { get; set; }
    public int Y { get; set; }
    public float ScaleX { get; set; } = 1f;
    public float ScaleY { get; set; } = 1f;
    public float Rotation { get; set; }
    public float Alpha { get; set; } = 1f;
    public bool Visible { get; set; } = true;
    public bool MouseEnabled { get; set; }
    public ColorTransform ColorTransformation { get; set; }
    public UiAnchor Anchor { get; private set; } = UiAnchor.TopLeft;
    public Stage Stage { get; internal set; }

    public Vector2 Scale
    {
        get => new(ScaleX, ScaleY);
        set { ScaleX = value.X; ScaleY = value.Y; }
    }

    // Custom geometry kept for the renderer that is not here.
    public TextureType TextureId { get; set; }
    public VertexUi[] VertexData { get; set; }
    public ushort[] Indices { get; set; }
    public Vector4 Extra1 { get; set; }
    public Vector4 Extra2 { get; set; }
    public Vector4 Extra3 { get; set; }
    public Vector4 Extra4 { get; set; }
    internal uint TintColor { get; private set; } = 0xFFFFFF;
    internal float TintAlpha { get; private set; } = 1f;
    internal uint TintSecondary { get; private set; }

    public void SetGraphicsBuffer() { }

    public void SetAnchor(UiAnchor anchor) => Anchor = anchor;

    // The tint and its own alpha; the sprite's Alpha is separate.
    public virtual void SetColor(uint color, float alpha = 1f)
    {
        TintColor = color;
        TintAlpha = alpha;
    }

    public void SetColor(int color, float alpha = 1f) => SetColor((uint)color, alpha);

    public void SetColorSecondary(int color = 0, float alpha = 1f) => TintSecondary = (uint)color;

    public virtual int Width
    {
        get { var r = LocalRect(); return r.IsEmpty ? 0 : (int)MathF.Round(r.W * MathF.Abs(ScaleX)); }
        set => _explicitWidth = value;
    }

    public virtual int Height
    {
        get { var r = LocalRect(); return r.IsEmpty ? 0 : (int)MathF.Round(r.H * MathF.Abs(ScaleY)); }
        set => _explicitHeight = value;
    }

    // ---- geometry ----

    // The sprite's own content in its unanchored local space, or Empty when it has none.
    internal virtual RectF ContentRect()
    {
        if (_explicitWidth >= 0 || _explicitHeight >= 0)
            return new RectF(0, 0, Math.Max(0, _explicitWidth), Math.Max(0, _explicitHeight));
        if (VertexData is { Length: > 0 })
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var v in VertexData)
            {
                minX = MathF.Min(minX, v.Position.X); minY = MathF.Min(minY, v.Position.Y);
                maxX = MathF.Max(maxX, v.Position.X); maxY = MathF.Max(maxY, v.Position.Y);
            }
            return new RectF(minX, minY, maxX - minX, maxY - minY);
        }
        return RectF.Empty;
    }

    // Children are clipped to this rect (unanchored local space) when it is not Empty.
    internal virtual RectF ClipRect() => RectF.Empty;

    private RectF RawRect()
    {
        var r = ContentRect();
        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            r = r.Union(child.RectInParent());
        }
        var clip = ClipRect();
        return clip.IsEmpty || r.IsEmpty ? r : r.Intersect(clip);
    }

    private Vector2 AnchorOffset(RectF raw)
    {
        if (Anchor is UiAnchor.TopLeft or UiAnchor.None || raw.IsEmpty) return Vector2.Zero;
        var (fx, fy) = AnchorMath.Fraction(Anchor);
        return new Vector2(fx == 0 ? 0 : -(raw.X + fx * raw.W), fy == 0 ? 0 : -(raw.Y + fy * raw.H));
    }

    // Bounds in local space after the anchor shift.
    internal RectF LocalRect()
    {
        var raw = RawRect();
        if (raw.IsEmpty) return raw;
        var o = AnchorOffset(raw);
        return raw with { X = raw.X + o.X, Y = raw.Y + o.Y };
    }

    internal RectF RectInParent()
    {
        var r = LocalRect();
        if (r.IsEmpty) return r;
        float x0 = X + r.X * ScaleX, x1 = X + r.Right * ScaleX;
        float y0 = Y + r.Y * ScaleY, y1 = Y + r.Bottom * ScaleY;
        return new RectF(MathF.Min(x0, x1), MathF.Min(y0, y1), MathF.Abs(x1 - x0), MathF.Abs(y1 - y0));
    }

    // Maps a point from this sprite's unanchored local space into its parent's space.
    internal Vector2 ToParent(Vector2 p)
    {
        var o = Anchor is UiAnchor.TopLeft or UiAnchor.None ? Vector2.Zero : AnchorOffset(RawRect());
        return new Vector2(X + (p.X + o.X) * ScaleX, Y + (p.Y + o.Y) * ScaleY);
    }

    internal Vector2 FromParent(Vector2 p)
    {
        var o = Anchor is UiAnchor.TopLeft or UiAnchor.None ? Vector2.Zero : AnchorOffset(RawRect());
        return new Vector2((p.X - X) / (ScaleX == 0 ? 1 : ScaleX) - o.X, (p.Y - Y) / (ScaleY == 0 ? 1 : ScaleY) - o.Y);
    }

    internal Vector2 LocalToStage(Vector2 p)
    {
        for (Sprite s = this; s != null && s is not Alloy.UiLib.Core.Stage; s = s.Parent) p = s.ToParent(p);
        return p;
    }

    internal Vector2 StageToLocal(Vector2 p)
    {
        var chain = new List<Sprite>();
        for (Sprite s = this; s != null && s is not Alloy.UiLib.Core.Stage; s = s.Parent) chain.Add(s);
        for (int i = chain.Count - 1; i >= 0; i--) p = chain[i].FromParent(p);
        return p;
    }

    // Bounds in stage coordinates (Empty when the sprite has no size).
    internal RectF StageRect()
    {
        var raw = RawRect();
        if (raw.IsEmpty) return raw;
        var a = LocalToStage(new Vector2(raw.X, raw.Y));
        var b = LocalToStage(new Vector2(raw.Right, raw.Bottom));
        return new RectF(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Abs(b.X - a.X), MathF.Abs(b.Y - a.Y));
    }

    // Hit test on this sprite alone, point in unanchored local space.
    internal virtual bool HitsLocal(Vector2 p) => RawRect().Contains(p.X, p.Y);

    // ---- mouse ----

    // The pointer in stage coordinates.
    public Vector2i MousePosition => Stage.Pointer;

    public Vector2i GetRelativeMousePosition()
    {
        var p = StageToLocal(new Vector2(Stage.Pointer.X, Stage.Pointer.Y));
        return new Vector2i((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y));
    }

    // Whether a stage point lies inside this sprite's stage bounds.
    public bool IsInBounds(Vector2i coords) => StageRect().Contains(coords.X, coords.Y);

    // ---- staging ----

    internal void Staged(Stage stage)
    {
        Stage = stage;
        DispatchEvent(new Event(Event.AddedToStage));
        foreach (var child in Children.ToArray())
            if (child.Parent == this && child.Stage == null) child.Staged(stage);
    }

    internal void Unstaged()
    {
        DispatchEvent(new Event(Event.RemovedFromStage));
        foreach (var child in Children.ToArray())
            if (child.Stage != null) child.Unstaged();
        Stage = null;
    }

    // ---- listeners ----

    // Every string overload takes the capture flag under either name, `capture` or `useCapture`.
    public void AddEventListener(string type, Action listener, bool capture = false, bool useCapture = false) =>
        Add(type, listener, _ => listener(), capture || useCapture);

    public void AddEventListener<T>(string type, Action<T> listener, bool capture = false, bool useCapture = false) where T : Event =>
        Add(type, listener, e => { if (e is T t) listener(t); }, capture || useCapture);

    public void AddEventListener<T>(string type, Action listener, bool capture = false, bool useCapture = false) where T : Event =>
        Add(type, listener, _ => listener(), capture || useCapture);

    public void AddEventListener(string type, Action<MouseEvent> listener, bool capture = false, bool useCapture = false) =>
        AddEventListener<MouseEvent>(type, listener, capture || useCapture);

    public void AddEventListener(string type, Action<KeyboardEvent> listener, bool capture = false, bool useCapture = false) =>
        AddEventListener<KeyboardEvent>(type, listener, capture || useCapture);

    // Runs the callback on the UI thread, on a later frame, once the task has finished.
    public void AddEventListener(Task task, Action callback) =>
        Stage.WhenDone(task, callback);

    // As above, passing the task's result (default when it failed).
    public void AddEventListener<T>(Task<T> task, Action<T> callback) =>
        Stage.WhenDone(task, () => callback(task.IsCompletedSuccessfully ? task.Result : default));

    public void RemoveEventListener(string type, Action listener, bool capture = false, bool useCapture = false) =>
        Remove(type, listener, capture || useCapture);

    public void RemoveEventListener<T>(string type, Action<T> listener, bool capture = false, bool useCapture = false) where T : Event =>
        Remove(type, listener, capture || useCapture);

    public void RemoveEventListener<T>(string type, Action listener, bool capture = false, bool useCapture = false) where T : Event =>
        Remove(type, listener, capture || useCapture);

    public void RemoveEventListener(string type, Action<MouseEvent> listener, bool capture = false, bool useCapture = false) =>
        Remove(type, listener, capture || useCapture);

    public void RemoveEventListener(string type, Action<KeyboardEvent> listener, bool capture = false, bool useCapture = false) =>
        Remove(type, listener, capture || useCapture);

    private void Add(string type, Delegate key, Action<Event> invoke, bool capture)
    {
        if (key == null) return;
        if (!_listeners.TryGetValue(type, out var list)) _listeners[type] = list = new List<Listener>();
        if (list.Any(l => Equals(l.Key, key) && l.Capture == capture)) return;
        list.Add(new Listener(key, invoke, capture));
    }

    private void Remove(string type, Delegate key, bool capture)
    {
        if (key != null && _listeners.TryGetValue(type, out var list))
            list.RemoveAll(l => Equals(l.Key, key) && l.Capture == capture);
    }

    internal bool HasMouseListener() => _listeners.Any(p => p.Value.Count > 0 && p.Key is MouseEvent.LeftClick or MouseEvent.LeftDown
        or MouseEvent.LeftUp or MouseEvent.RightClick or MouseEvent.RightDown or MouseEvent.RightUp or MouseEvent.MouseOver
        or MouseEvent.MouseOut or MouseEvent.ScrollVertical or MouseEvent.MouseMove);

    // Runs this sprite's listeners of one phase; false when propagation must stop.
    internal bool Invoke(Event e, bool capturePhase)
    {
        if (!_listeners.TryGetValue(e.Type, out var list) || list.Count == 0) return !e.StopNow;
        foreach (var l in list.ToArray())
        {
            if (l.Capture != capturePhase || !list.Contains(l)) continue;
            l.Invoke(e);
            if (e.StopNow) return false;
        }
        return true;
    }

    // Dispatches to this sprite alone (no capture, no bubbling).
    public void DispatchEvent(Event e)
    {
        e.Target = this;
        Invoke(e, false);
    }
}
