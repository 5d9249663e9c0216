/*
 * Builds a clickable button from a nine-slice background and a centred IconTitle label, with a
 * background tint that reflects hover, press, selection and disabled states. Mouse listeners
 * registered in the constructor drive the tint: hover and press colours apply only while enabled,
 * and RefreshTint picks the resting colour from Enabled and _selected. Label text comes from a
 * provider function that is re-read on release and on RefreshText, so callers can pass text that
 * changes over time; the string constructors wrap a fixed string in such a function. The action
 * runs on left click.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using RenlaLio.Ui.Components.Elements;

using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Common;

public class GameWindowButton : Sprite
{
    /// <summary>
    /// Default normal, hover and pressed tints used when the caller supplies none.
    /// </summary>
    private const uint Tint = 0x34a52f;
    private const uint HoverTint = 0x48c940;
    private const uint PressedTint = 0x267d23;

    private readonly NineSliceImage _background;
    private readonly IconTitle _label;
    private readonly System.Action _action;
    private readonly System.Func<string> _textProvider;
    private readonly uint _tint;
    private readonly uint _hoverTint;
    private readonly uint _pressedTint;
    /// <summary>
    /// Set by LeftDown on this button, so LeftUp only refreshes the label and tint when the press
    /// began here; MouseOut and SetEnabled clear it.
    /// </summary>
    private bool _pressed;
    private bool _selected;

    public GameWindowButton(
        string text,
        int width,
        int height,
        System.Action action,
        int fontSize) : this(() => text, width, height, action, fontSize, Tint, HoverTint, PressedTint)
    {
    }

    public GameWindowButton(
        string text,
        int width,
        int height,
        System.Action action,
        int fontSize,
        uint tint,
        uint hoverTint,
        uint pressedTint,
        string iconTitle = "") : this(() => text, width, height, action, fontSize, tint, hoverTint, pressedTint, iconTitle)
    {
    }

    public bool Enabled { get; private set; } = true;

    public GameWindowButton(
        System.Func<string> textProvider,
        int width,
        int height,
        System.Action action,
        int fontSize,
        uint tint = Tint,
        uint hoverTint = HoverTint,
        uint pressedTint = PressedTint,
        string iconTitle = "")
    {
        _action = action;
        _textProvider = textProvider;
        _tint = tint;
        _hoverTint = hoverTint;
        _pressedTint = pressedTint;
        MouseEnabled = true;

        _background = new NineSliceImage("Button", width, height, 16, 4, false, 0, 0, false, 0, 2.5f);
        _background.SetTint(_tint, 1f);
        _background.MouseEnabled = true;
        AddChild(_background);

        // The label gets the button width minus 10 and is anchored at its centre, so a 200×44
        // button places it at (100, 22) with 190 units of room.
        _label = new IconTitle(_textProvider(), fontSize, width - 10, iconTitle)
        {
            X = width / 2,
            Y = height / 2
        };
        _label.SetAnchor(UiAnchor.Center);
        AddChild(_label);

        AddEventListener(MouseEvent.MouseOver, () =>
        {
            // A selected button keeps its selected tint under hover.
            if (Enabled && !_selected)
            {
                _background.SetTint(_hoverTint, 1f);
            }
        });

        AddEventListener(MouseEvent.MouseOut, () =>
        {
            // Leaving the button cancels a pending press and restores the resting tint.
            _pressed = false;
            RefreshTint();
        });

        AddEventListener(MouseEvent.LeftDown, () =>
        {
            if (!Enabled)
            {
                return;
            }
            _pressed = true;
            _background.SetTint(_pressedTint, 1f);
        });

        AddEventListener(MouseEvent.LeftUp, () =>
        {
            if (!Enabled)
            {
                return;
            }
            if (!_pressed)
            {
                return;
            }
            _pressed = false;
            // Re-reads the provider on each completed press, so text that depends on state changed
            // by clicking can update.
            _label.SetText(_textProvider());
            RefreshTint();
        });

        AddEventListener<MouseEvent>(MouseEvent.LeftClick, args =>
        {
            if (!Enabled)
            {
                return;
            }
            // Stops the remaining listeners for this click from also handling it.
            args.StopImmediatePropagation();
            Utils.SoundUtils.PlayButtonClick();
            _action?.Invoke();
        });

    }

    /// <summary>
    /// Disabling fades the whole button to 0.55 alpha and applies the grey tint; the listeners stay
    /// attached but each returns early while Enabled is false. Re-enabling restores full alpha.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        _pressed = false;
        Alpha = enabled ? 1f : 0.55f;
        RefreshTint();
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        RefreshTint();
    }

    public void RefreshText() => _label.SetText(_textProvider());

    /// <summary>
    /// Resting colour priority is disabled, then selected, then the normal tint, so a selected but
    /// disabled button shows the disabled colour.
    /// </summary>
    private void RefreshTint() => _background.SetTint(
        !Enabled ? 0x555555 : _selected ? 0xe0a62d : _tint,
        1f);
}
