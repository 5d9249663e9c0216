// Stand-in for the engine's UI library (Alloy.UiLib.Core events), written for this project from the callers in src/.
// Event types are strings; the constants below are the ones src/ listens for.
using OpenTK.Mathematics;
using OpenTK.Platform;

namespace Alloy.UiLib.Core;

public class Event
{
    public const string EnterFrame = "enterFrame";
    public const string AddedToStage = "addedToStage";
    public const string RemovedFromStage = "removedFromStage";
    public const string FontChanged = "fontChanged";

    public string Type { get; }
    public Sprite Target { get; internal set; }
    internal bool StopNow { get; private set; }

    public Event(string type)
    {
        Type = type;
    }

    // No further listener runs, on this sprite or any other.
    public void StopImmediatePropagation() => StopNow = true;
}

public class MouseEvent : Event
{
    public const string LeftClick = "leftClick";
    public const string LeftDown = "leftDown";
    public const string LeftUp = "leftUp";
    public const string RightClick = "rightClick";
    public const string RightDown = "rightDown";
    public const string RightUp = "rightUp";
    public const string MouseOver = "mouseOver";
    public const string MouseOut = "mouseOut";
    public const string MouseMove = "mouseMove";
    public const string ScrollVertical = "scrollVertical";

    // Stage coordinates.
    public Vector2i Coords { get; }
    public float Delta { get; }
    public bool CtrlKey { get; }
    public bool ShiftKey { get; }

    public MouseEvent(string type, Vector2i coords, float delta = 0f, bool ctrlKey = false, bool shiftKey = false) : base(type)
    {
        Coords = coords;
        Delta = delta;
        CtrlKey = ctrlKey;
        ShiftKey = shiftKey;
    }
}

public class KeyboardEvent : Event
{
    public const string KeyDown = "keyDown";
    public const string KeyUp = "keyUp";

    public Key Key { get; }
    public Scancode Code { get; }
    public bool Ctrl { get; }
    public bool Shift { get; }

    public KeyboardEvent(string type, Key key, Scancode code, bool ctrl = false, bool shift = false) : base(type)
    {
        Key = key;
        Code = code;
        Ctrl = ctrl;
        Shift = shift;
    }
}

public class ResizeEvent : Event
{
    public const string Resize = "resize";

    public int Width { get; }
    public int Height { get; }

    public ResizeEvent(string type, int width, int height) : base(type)
    {
        Width = width;
        Height = height;
    }
}
