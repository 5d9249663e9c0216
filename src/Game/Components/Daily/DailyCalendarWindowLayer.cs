/*
 * Hosts the daily calendar window and, optionally, a small launcher that toggles it. The launcher
 * is a dark square with a "D" label, covered by a nearly transparent DailyButton placed over it.
 * Opening requests status from DailyCalendarState, creates the window with Close as its close
 * callback, and lays it out using the last size passed to Resize.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Components.Crates;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Daily;

public sealed class DailyCalendarWindowLayer : Sprite
{
    private readonly DailyButton _button;
    private DailyCalendarWindow _window;
    /// <summary>
    /// This screen size is used for layout until Resize supplies the real one.
    /// </summary>
    private int _screenWidth = 1280, _screenHeight = 720;
    public bool IsOpen => _window != null;

    public DailyCalendarWindowLayer(bool showLauncher = true)
    {
        if (showLauncher)
        {
            AddChild(new ColorRect(new ColorRectConfig
            {
                X = 12,
                Y = 210,
                Width = 42,
                Height = 42,
                Color = 0x1D1D1D,
                Alpha = 0.72f,
                MouseEnabled = true
            }));
            // The label's centre at 33, 231 is the centre of the 42-pixel square at 12, 210.
            AddChild(new SimpleText(new TextConfig
            {
                Text = "D",
                X = 33,
                Y = 231,
                FontSize = 25f,
                FontType = FontType.Bold,
                Color = 0x7FD8FF,
                Anchor = UiAnchor.MiddleCenter,
                OutlineThickness = 1f
            }));

            // Sits exactly over the square so that its callback, Toggle, fires from the launcher;
            // it stays null when showLauncher is false.
            _button = new DailyButton("", 42, 42, Toggle, 1)
            {
                X = 12,
                Y = 210,
                Alpha = 0.01f
            };
            AddChild(_button);
        }
        AddEventListener<Event>(Event.RemovedFromStage, OnRemoved);
    }

    public bool ContainsScreenPoint(Vector2i point)
    {
        // A missing launcher or a closed window counts as not containing the point.
        return _button?.IsInBounds(point) == true || _window?.IsInBounds(point) == true;
    }

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        Layout();
    }

    public void Toggle()
    {
        if (_window == null) Open();
        else Close();
    }

    public void Open()
    {
        // A second Open is ignored, so each open creates one window and makes one status request.
        if (_window != null) return;
        DailyCalendarState.RequestStatus();
        _window = new DailyCalendarWindow(Close);
        AddChild(_window);
        Layout();
    }

    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
    }

    private void Layout() => _window?.Layout(_screenWidth, _screenHeight);

    private void OnRemoved()
    {
        Close();
    }
}
