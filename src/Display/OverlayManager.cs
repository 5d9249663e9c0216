/*
 * Shows one overlay at a time above the screens. Behind an input-blocking overlay lies a backdrop
 * that takes the clicks meant for the screen beneath, tinted when the overlay asks for a blurred
 * backdrop, and closing the overlay when it is dismissed by an outside click. Fullscreen overlays
 * are laid out at 1280x720 and scaled to fit the stage; the others are centred.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Ui.Components.Panels;

namespace RenlaLio.Display;

public sealed class OverlayManager : Sprite
{
    private static OverlayManager _instance;
    private static Overlay _current;
    private static ColorRect _backdrop;

    public static bool IsOpen => _current != null;

    public OverlayManager()
    {
        _instance = this;
        AddEventListener(Event.EnterFrame, Layout);
    }

    public static void Set(Overlay overlay)
    {
        Clear();
        if (_instance == null || overlay == null) return;

        _current = overlay;
        if (overlay.InputBlocker)
        {
            _backdrop = _instance.AddChild(new ColorRect(new ColorRectConfig
            {
                Width = _instance.Stage.StageWidth,
                Height = _instance.Stage.StageHeight,
                Color = overlay.BlurBackdrop ? overlay.BackdropColor : 0x000000,
                Alpha = overlay.BlurBackdrop ? overlay.BackdropAlpha : 0f
            }));
            _backdrop.MouseEnabled = true;
            if (overlay.DismissOnOutsideClick)
                _backdrop.AddEventListener(MouseEvent.LeftClick, () => overlay.CloseOverlay());
        }

        _instance.AddChild(overlay);
        _instance.Layout();
    }

    public static void Clear()
    {
        if (_instance == null) return;
        if (_backdrop != null) _instance.RemoveChild(_backdrop);
        if (_current?.Parent != null) _instance.RemoveChild(_current);
        _backdrop = null;
        _current = null;
    }

    private void Layout()
    {
        if (_current == null) return;

        int width = Stage.StageWidth, height = Stage.StageHeight;
        _backdrop?.Resize(width, height);
        if (_current.FullscreenOverlay)
        {
            float scale = Math.Min(width / 1280f, height / 720f);
            _current.Scale = new(scale);
            _current.X = (int)((width - 1280 * scale) / 2);
            _current.Y = (int)((height - 720 * scale) / 2);
            return;
        }

        _current.Scale = Stage.ScreenScale;
        _current.X = width / 2;
        _current.Y = height / 2;
    }
}
