// Stand-in for the engine's window host (AlloyEngine.GameWindow), written for this project from the callers in src/.
// There is no window: Run makes the stage, then reads typed commands, one a line, from standard input and runs
// frames between them; at the end of input, on `quit` or Exit() it unloads and returns. Commands (one frame runs after each):
//   screen                    texts (`text "..." x,y wxh`, inputs as `input`, the focused one `input*`) then elements that
//                             take the mouse (`hit Type x,y wxh`), in draw order, stage coordinates
//   click X Y | click TEXT    left press and release (TEXT: centre of the topmost shown text equal to it)
//   rclick X Y, dclick X Y, move X Y, drag X1 Y1 X2 Y2, rdrag X1 Y1 X2 Y2 (right button), wheel X Y DELTA
//                             (click X Y and drag take [ctrl] [shift] too)
//   key NAME [ctrl] [shift] [MS]   key down, then up (after MS milliseconds of frames when given)
//   type TEXT                 characters to the focused text input
//   wait MS, quit
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Alloy.Common;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using OpenTK.Mathematics;
using OpenTK.Platform;

namespace AlloyEngine;

public abstract class GameWindow
{
    private readonly int _width, _height;
    private readonly Stopwatch _clock = new();
    private readonly HashSet<string> _reported = new();
    private double _lastFrameMs;
    private volatile bool _exit;

    public Stage Stage { get; private set; }

    protected GameWindow(int width, int height, string title)
    {
        _width = width > 0 ? width : 1280;
        _height = height > 0 ? height : 720;
    }

    protected virtual void OnLoad() { }
    protected virtual void OnUpdate(GameTime gameTime) { }
    protected virtual void OnRender(GameTime gameTime) { }
    protected virtual void OnUnload() { }

    public void Exit() => _exit = true;

    public void Run()
    {
        Stage = new Stage(_width, _height);
        _clock.Start();
        OnLoad();
        _lastFrameMs = _clock.Elapsed.TotalMilliseconds;

        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();

        while (!_exit)
        {
            if (lines.TryTake(out var command))
            {
                if (!Guard(() => RunCommand(command.Trim()))) break;
                Frame();
                continue;
            }
            if (lines.IsCompleted) break;
            Frame();
            Thread.Sleep(16);
        }
        OnUnload();
    }

    private void Frame()
    {
        double now = _clock.Elapsed.TotalMilliseconds;
        var time = new GameTime { TotalMs = now, ElapsedMs = now - _lastFrameMs };
        _lastFrameMs = now;
        Guard(() => { OnUpdate(time); return true; });
        Guard(() => { OnRender(time); return true; });
    }

    // Runs one step; an exception is printed (each distinct one once) and the loop goes on.
    private bool Guard(Func<bool> step)
    {
        try
        {
            return step();
        }
        catch (Exception e)
        {
            if (_reported.Add(e.GetType().Name + e.Message + e.StackTrace)) Console.Error.WriteLine($"error: {e}");
            return true;
        }
    }

    private void Wait(double ms)
    {
        var end = _clock.Elapsed.TotalMilliseconds + ms;
        while (!_exit && _clock.Elapsed.TotalMilliseconds < end)
        {
            Frame();
            Thread.Sleep(16);
        }
    }

    // False on `quit`.
    private bool RunCommand(string line)
    {
        if (line.Length == 0 || line.StartsWith('#')) return true;
        int space = line.IndexOf(' ');
        string name = (space < 0 ? line : line[..space]).ToLowerInvariant();
        string rest = space < 0 ? "" : line[(space + 1)..].Trim();
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int[] n = args.Select(a => int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : int.MinValue).ToArray();
        bool ctrlHeld = args.Any(a => a.Equals("ctrl", StringComparison.OrdinalIgnoreCase));
        bool shiftHeld = args.Any(a => a.Equals("shift", StringComparison.OrdinalIgnoreCase));
        bool Numbers(int count) => n.Length - (ctrlHeld ? 1 : 0) - (shiftHeld ? 1 : 0) == count && n.Take(count).All(v => v != int.MinValue);

        switch (name)
        {
            case "quit":
                return false;
            case "screen":
                PrintScreen();
                break;
            case "wait" when Numbers(1):
                Wait(n[0]);
                break;
            case "move" when Numbers(2):
                Stage.PointerMove(n[0], n[1]);
                break;
            case "click" when Numbers(2):
                Click(n[0], n[1], false, ctrlHeld, shiftHeld);
                break;
            case "click" when rest.Length > 0:
                var target = FindText(Unquote(rest));
                if (target == null) Console.WriteLine($"error: no text \"{Unquote(rest)}\" on screen");
                else Click(target.Value.X, target.Value.Y, false);
                break;
            case "rclick" when Numbers(2):
                Click(n[0], n[1], true);
                break;
            case "dclick" when Numbers(2):
                Click(n[0], n[1], false);
                Click(n[0], n[1], false);
                break;
            case "drag" when Numbers(4):
                Drag(n[0], n[1], n[2], n[3], ctrlHeld, shiftHeld);
                break;
            case "rdrag" when Numbers(4):
                Drag(n[0], n[1], n[2], n[3], right: true);
                break;
            case "wheel" when Numbers(3):
                Stage.PointerMove(n[0], n[1]);
                Stage.PointerWheel(n[2]);
                break;
            case "key" when args.Length >= 1:
                if (!Enum.TryParse(args[0], true, out Key key) || int.TryParse(args[0], out _))
                {
                    Console.WriteLine($"error: unknown key {args[0]}");
                    break;
                }
                bool ctrl = args.Skip(1).Any(a => a.Equals("ctrl", StringComparison.OrdinalIgnoreCase));
                bool shift = args.Skip(1).Any(a => a.Equals("shift", StringComparison.OrdinalIgnoreCase));
                int hold = n.Skip(1).FirstOrDefault(v => v != int.MinValue);
                Stage.KeyInput(key, true, ctrl, shift);
                // An optional number of milliseconds holds the key down while frames run.
                if (hold > 0) Wait(hold);
                Stage.KeyInput(key, false, ctrl, shift);
                break;
            case "type":
                Stage.TypeText(space < 0 ? "" : line[(space + 1)..]);
                break;
            default:
                Console.WriteLine($"error: unknown command: {line}");
                break;
        }
        return true;
    }

    private static string Unquote(string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    private void Click(int x, int y, bool right, bool ctrl = false, bool shift = false)
    {
        Stage.PointerMove(x, y);
        Stage.PointerButton(right, true, ctrl, shift);
        Stage.PointerButton(right, false, ctrl, shift);
    }

    private void Drag(int x1, int y1, int x2, int y2, bool ctrl = false, bool shift = false, bool right = false)
    {
        const int steps = 6;
        Stage.PointerMove(x1, y1);
        Stage.PointerButton(right, true, ctrl, shift);
        Frame();
        for (int i = 1; i <= steps; i++)
        {
            Stage.PointerMove(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps);
            Frame();
        }
        Stage.PointerButton(right, false, ctrl, shift);
    }

    // The centre of the topmost shown text equal to the given text (exact match first, then ignoring case).
    private Vector2i? FindText(string text)
    {
        var shown = Shown().Where(s => s.Sprite is SimpleText or TextInput && s.Alpha > 0).ToList();
        foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
        {
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                if (!string.Equals(TextOf(shown[i].Sprite), text, comparison)) continue;
                var r = shown[i].Rect;
                return new Vector2i((int)(r.X + r.W / 2), (int)(r.Y + r.H / 2));
            }
        }
        return null;
    }

    private static string TextOf(Sprite sprite) => sprite switch
    {
        SimpleText t => t.Text,
        TextInput i => i.Text,
        _ => null,
    };

    // Visible sprites in draw order with their stage bounds and alpha, when inside their clips and the stage.
    private List<(Sprite Sprite, (float X, float Y, float W, float H) Rect, float Alpha)> Shown()
    {
        var result = new List<(Sprite, (float, float, float, float), float)>();
        var screen = new RectF(0, 0, Stage.StageWidth, Stage.StageHeight);
        void Walk(Sprite sprite, float alpha, RectF clip)
        {
            if (!sprite.Visible) return;
            alpha *= sprite.Alpha;
            var rect = sprite.StageRect();
            if (!rect.IsEmpty && !rect.Intersect(clip).IsEmpty)
                result.Add((sprite, (rect.X, rect.Y, rect.W, rect.H), alpha));
            var own = sprite.ClipRect();
            if (!own.IsEmpty)
            {
                var a = sprite.LocalToStage(new Vector2(own.X, own.Y));
                var b = sprite.LocalToStage(new Vector2(own.Right, own.Bottom));
                clip = clip.Intersect(new RectF(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Abs(b.X - a.X), MathF.Abs(b.Y - a.Y)));
                if (clip.IsEmpty) return;
            }
            foreach (var child in sprite.Children.ToArray()) Walk(child, alpha, clip);
        }
        Walk(Stage, 1f, screen);
        return result;
    }

    private void PrintScreen()
    {
        var shown = Shown();
        Console.WriteLine($"screen {Stage.StageWidth}x{Stage.StageHeight}");
        foreach (var (sprite, r, alpha) in shown)
        {
            string text = TextOf(sprite);
            if (text == null || text.Length == 0 || alpha <= 0) continue;
            string kind = sprite is TextInput input ? (input.IsFocused ? "input* " : "input ") : "text ";
            Console.WriteLine($"{kind}\"{Escape(text)}\" {Bounds(r)}");
        }
        foreach (var (sprite, r, _) in shown)
        {
            if (sprite is Stage || !(sprite is TextInput || sprite.HasMouseListener() && Reachable(sprite))) continue;
            Console.WriteLine($"hit {sprite.GetType().Name} {Bounds(r)}");
        }
    }

    // Whether the pointer can reach the sprite: it or something inside it takes the mouse.
    private static bool Reachable(Sprite sprite) => sprite.MouseEnabled || sprite.Children.Any(c => c.Visible && Reachable(c));

    private static string Bounds((float X, float Y, float W, float H) r) =>
        $"{(int)MathF.Round(r.X)},{(int)MathF.Round(r.Y)} {(int)MathF.Round(r.W)}x{(int)MathF.Round(r.H)}";

    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
}
