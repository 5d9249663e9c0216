/*
 * Provides shared layout and chrome for fixed-size 1280×720 game windows: a background rect, a
 * tinted frame, a title with separator and a close button. AddWindowSurface records a window's
 * background and frame under its sprite, so later calls can find them. AddCloseButton walks up the
 * parent chain to the nearest registered window. LayoutCentered scales and centres the window,
 * then stretches its recorded surface over the whole viewport and moves the close button to that
 * surface's top-right corner.
 */
using System.Runtime.CompilerServices;

using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Extra;

using RenlaLio.Ui.Components.Elements;

namespace RenlaLio.Game.Components.Common;

public static class GameWindowStyle
{
    public const int Width = 1280;
    public const int Height = 720;
    public const int Padding = 24;
    public const int HeaderHeight = 76;
    public const int CloseWidth = 56;
    public const int CloseHeight = 56;
    public const int CloseFrameGap = 0;
    public const int SlotSize = 56;
    public const int SlotGap = 4;

    private const int FrameMargin = 8;
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so a window's surface record lives exactly as
    /// long as the window sprite with no explicit unregister.
    /// </summary>
    private static readonly ConditionalWeakTable<Sprite, WindowSurface> Surfaces = [];

    /// <summary>
    /// Tint is the frame tint, or white at full alpha when none was given, and is handed to the
    /// close button constructor.
    /// </summary>
    private sealed record WindowSurface(ColorRect Background, NineSliceImage Frame, ColorTransform Tint)
    {
        public WindowCloseButton CloseButton { get; set; }
    }

    /// <summary>
    /// Searches target and its ancestors for a registered surface. When one is found, that window's
    /// previous close button is removed first, so repeated calls leave a single tracked button, and
    /// the new one is repositioned against the surface. Without a surface the button stays at the
    /// top-right of a width-wide window: with the default 1280, X = 1280 - 8 - 56 = 1216 and Y = 8.
    /// </summary>
    public static WindowCloseButton AddCloseButton(
            Sprite target,
            System.Action close,
            int width = Width)
    {
        WindowSurface surface = null;
        Sprite window = target;
        // When no ancestor is registered, the loop ends with window and surface both null.
        for (; window != null; window = window.Parent)
        {
            if (Surfaces.TryGetValue(window, out surface))
            {
                break;
            }
        }
        var old = surface?.CloseButton;
        old?.Parent?.RemoveChild(old);
        var button = target.AddChild(new WindowCloseButton(close, CloseHeight, surface?.Tint, surface != null)
        {
            X = width - FrameMargin - CloseWidth,
            Y = FrameMargin
        });
        if (surface != null)
        {
            surface.CloseButton = button;
            // Positions against the window where the surface was found, which may be an ancestor
            // of target.
            PositionCloseButton(window, surface);
        }

        return button;
    }

    public static void LayoutCentered(Sprite window, int contentWidth, int screenHeight)
    {
        (float scale, int x, int y) = CalculateCenteredLayout(contentWidth, screenHeight);
        window.Scale = new OpenTK.Mathematics.Vector2(scale);
        window.X = x;
        window.Y = y;
        ResizeSurfaceToViewport(window, contentWidth, screenHeight, (scale, x, y));
    }

    /// <summary>
    /// Fits the 1280×720 design to the screen by the smaller axis ratio, floors that ratio at 0.1,
    /// then shrinks it further when InterfaceScale is below 1, never enlarging it. For example,
    /// 1920×1080 at InterfaceScale 1 gives scale 1.5 with x = y = 0; 2560×1080 gives min(2, 1.5) =
    /// 1.5 and x = round((2560 - 1920) / 2) = 320.
    /// </summary>
    public static (float Scale, int X, int Y) CalculateCenteredLayout(int contentWidth, int screenHeight)
    {
        float scale = MathF.Max(0.1f, MathF.Min(contentWidth / (float)Width, screenHeight / (float)Height))
            * MathF.Min(1f, Alloy.UiLib.UiRender.InterfaceScale);
        int x = (int)MathF.Round((contentWidth - (Width * scale)) / 2f);
        int y = (int)MathF.Round((screenHeight - (Height * scale)) / 2f);
        return (scale, x, y);
    }

    /// <summary>
    /// Computes the background ColorRect extent that fits the visible viewport exactly,
    /// in content-space (i.e. pre-scale) coordinates. Negative origin so the surface
    /// extends past the centered window's frame edges.
    /// </summary>
    public static (int X, int Y, int Width, int Height) CalculateViewportSurface(
        int viewportWidth,
        int viewportHeight,
        (float Scale, int X, int Y) layout)
    {
        // Dividing screen offsets by the scale converts them to window-local units. Floor on the
        // origin and ceiling on the far edge round outward so no screen pixel is left uncovered.
        // For example, with scale 1.5, x 320 and a 2560-wide viewport, x = floor(-213.3) = -214
        // and right = ceil(2240 / 1.5) = 1494, giving width 1708.
        int x = (int)MathF.Floor((-layout.X) / layout.Scale);
        int y = (int)MathF.Floor((-layout.Y) / layout.Scale);
        int right = (int)MathF.Ceiling((viewportWidth - layout.X) / layout.Scale);
        int bottom = (int)MathF.Ceiling((viewportHeight - layout.Y) / layout.Scale);
        return (x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
    }
    /// <summary>
    /// The surface is registered before AddCloseButton runs, so the button is tracked and placed
    /// against it; it is also added first, so it precedes the title and button in child order.
    /// </summary>
    public static void AddWindowChrome(Sprite target, string title, System.Action close, Alloy.UiLib.Extra.ColorTransform? frameTint = null)
    {
        AddWindowSurface(target, frameTint);
        AddWindowTitle(target, title);
        AddCloseButton(target, close);
    }

    public static IconTitle AddWindowTitle(
        Sprite target,
        string title,
        int width = Width,
        bool showSeparator = true)
    {
        // Leaves 160 units plus Padding for the close-button area (1280 - 160 - 24 = 1096 by
        // default) and places the title at the window's horizontal midpoint. The separator spans
        // the width minus Padding on each side at Y 74.
        var titleText = new IconTitle(title, 40, width - 160 - Padding)
        {
            X = width / 2,
            Y = 18
        };
        target.AddChild(titleText);
        if (showSeparator)
        {
            target.AddChild(new ColorRect(new ColorRectConfig
            {
                X = Padding,
                Y = 74,
                Width = width - (Padding * 2),
                Height = 1,
                Color = 0x555555,
                Alpha = 0.72f
            }));
        }
        return titleText;
    }

    public static void AddWindowSurface(
        Sprite target,
        Alloy.UiLib.Extra.ColorTransform? frameTint = null)
        => AddWindowSurface(target, Width, Height, frameTint);
    /// <summary>
    /// Adds a mouse-enabled background of the full size and a frame inset by FrameMargin on every
    /// side (1264×704 at the default size), then re-registers target. The Remove comes first
    /// because ConditionalWeakTable.Add throws when the key already exists.
    /// </summary>
    public static void AddWindowSurface(
        Sprite target,
        int width,
        int height,
        Alloy.UiLib.Extra.ColorTransform? frameTint = null)
    {
        var background = new ColorRect(new ColorRectConfig
        {
            Width = width,
            Height = height,
            Color = 0x363636,
            MouseEnabled = true
        });
        target.AddChild(background);

        var frame = new NineSliceImage(
            "Window/Frame",
            width - (FrameMargin * 2),
            height - (FrameMargin * 2),
            48,
            16,
            16,
            16,
            16,
            16,
            16,
            false,
            0,
            0,
            false,
            0,
            2f)
        {
            X = FrameMargin,
            Y = FrameMargin,
            MouseEnabled = true
        };
        if (frameTint.HasValue)
        {
            frame.SetTint(frameTint.Value);
        }
        target.AddChild(frame);
        Surfaces.Remove(target);
        Surfaces.Add(target, new WindowSurface(background, frame, frameTint ?? new ColorTransform(1, 1, 1, 1)));
    }
    /// <summary>
    /// Adds four black copies of the slot image, offset one unit left, right, up and down, ahead of
    /// the tinted frame, which gives it a one-unit dark outline; only the top frame is returned.
    /// </summary>
    public static NineSliceImage AddPanelFrame(
        Sprite target,
        int x,
        int y,
        int width,
        int height,
        ColorTransform tint)
    {
        var shadow = new[] { (X: -1, Y: 0), (X: 1, Y: 0), (X: 0, Y: -1), (X: 0, Y: 1) };
        foreach ((int Dx, int Dy) in shadow)
        {
            var shade = new NineSliceImage("Inventory/Slot", width, height, 64, 20)
            {
                X = x + Dx,
                Y = y + Dy
            };
            shade.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
            target.AddChild(shade);
        }

        var frame = new NineSliceImage("Inventory/Slot", width, height, 64, 20)
        {
            X = x,
            Y = y
        };
        frame.SetTint(tint);
        target.AddChild(frame);
        return frame;
    }

    /// <summary>
    /// Does nothing for windows with no registered surface. Otherwise it moves the background to
    /// cover the whole viewport in window-local units, keeps the frame inset by FrameMargin inside
    /// it (clamped to at least 1), and re-anchors the close button.
    /// </summary>
    private static void ResizeSurfaceToViewport(
        Sprite window,
        int viewportWidth,
        int viewportHeight,
        (float Scale, int X, int Y) layout)
    {
        if (!Surfaces.TryGetValue(window, out var surface))
        {
            return;
        }

        (int surfaceX, int surfaceY, int surfaceWidth, int surfaceHeight) = CalculateViewportSurface(viewportWidth, viewportHeight, layout);
        surface.Background.X = surfaceX;
        surface.Background.Y = surfaceY;
        surface.Background.Resize(surfaceWidth, surfaceHeight);
        surface.Frame.X = surfaceX + FrameMargin;
        surface.Frame.Y = surfaceY + FrameMargin;
        surface.Frame.Resize(Math.Max(1, surfaceWidth - (FrameMargin * 2)), Math.Max(1, surfaceHeight - (FrameMargin * 2)));
        PositionCloseButton(window, surface);
    }

    /// <summary>
    /// The button may sit deeper than a direct child of window, so the X and Y offsets of its
    /// parents up to window are summed and subtracted. This places it at the background's right
    /// edge minus FrameMargin and CloseWidth; with background X -214 and width 1708, that is 1494 -
    /// 8 - 56 = 1430 before offsets. If the parent chain never reaches window, the button is left
    /// where it is.
    /// </summary>
    private static void PositionCloseButton(Sprite window, WindowSurface surface)
    {
        var button = surface.CloseButton;
        if (button?.Parent == null) return;
        int localX = 0;
        int localY = 0;
        Sprite current = button.Parent;
        while (current != null && current != window)
        {
            localX += current.X;
            localY += current.Y;
            current = current.Parent;
        }
        if (current != window) return;
        button.X = surface.Background.X + surface.Background.Width - FrameMargin - CloseWidth - localX;
        button.Y = surface.Background.Y + FrameMargin - localY;
    }
}
