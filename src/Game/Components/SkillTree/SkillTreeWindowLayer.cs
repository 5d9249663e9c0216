/*
 * Hosts the skill tree window over the screen, with an optional small launcher that toggles it.
 * Opening requests fresh skill tree status, creates the window with Close as its close callback,
 * and sizes it to the last screen size given to Resize. Leaving the stage closes the window.
 */
using RenlaLio.Ui.Components.Elements;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.SkillTree;

public sealed class SkillTreeWindowLayer : Sprite
{
    /// <summary>
    /// Unassigned when showLauncher is false; ContainsScreenPoint's null-conditional covers that
    /// case.
    /// </summary>
    private readonly SkillButton _button;
    private SkillTreeWindow? _window;
    public bool IsOpen => _window != null;
    /// <summary>
    /// Used until the first Resize call.
    /// </summary>
    private int _screenWidth = 1280;
    private int _screenHeight = 720;

    public SkillTreeWindowLayer(bool showLauncher = true)
    {
        if (showLauncher)
        {
            AddChild(new ColorRect(new ColorRectConfig
            {
                X = 12,
                Y = 258,
                Width = 42,
                Height = 42,
                Color = 0x1D1D1D,
                Alpha = 0.72f,
                MouseEnabled = true
            }));
            AddChild(new SimpleText(new TextConfig
            {
                Text = "S",
                X = 33,
                Y = 279,
                FontSize = 25,
                FontType = FontType.Bold,
                Color = 0xFFE36A,
                Anchor = UiAnchor.MiddleCenter,
                OutlineThickness = 1
            }));
            // Nearly transparent and stacked over the rect and "S", so those stay visible while
            // this takes the clicks.
            _button = new SkillButton("", 42, 42, Toggle, 1)
            {
                X = 12,
                Y = 258,
                Alpha = 0.01f
            };
            AddChild(_button);
        }

        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }
    /// <summary>
    /// Hit-tests the launcher and any open window together.
    /// </summary>
    public bool ContainsScreenPoint(Vector2i point) => (_button?.IsInBounds(point) ?? false) || (_window?.IsInBounds(point) ?? false);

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
        SkillTreeState.RequestStatus();
        _window = new SkillTreeWindow(Close);
        AddChild(_window);
        Layout();
    }

    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
    }

    /// <summary>
    /// Does nothing while closed; Open calls it so a new window gets the stored size.
    /// </summary>
    private void Layout()
    {
        _window?.Layout(_screenWidth, _screenHeight);
    }

    private void OnRemoved() => Close();
}
