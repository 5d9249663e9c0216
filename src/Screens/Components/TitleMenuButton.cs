/*
 * A clickable button built from a nine-slice background and a bold label that shrinks to fit. Its
 * tint follows the enabled, pressed, danger, selected and hover state. Mouse events set the
 * pressed flag and call Paint with the hover state, while the setters change one flag and repaint
 * without hover. Clicks play the button sound and run the action unless the button is disabled.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Events;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Screens.Components;

public sealed class TitleMenuButton : Container
{
    private const uint DefaultTint = 0x292B30;
    private const uint HoverTint = 0x9E2828;
    private const uint PressedTint = 0x6E1D1D;

    private readonly NineSliceImage _background;
    private readonly SimpleText _label;
    private bool _enabled = true, _selected, _danger, _pressed;
    private readonly int _labelWidth;
    private readonly bool _backgroundVisible;

    /// <summary>
    /// The label sits where anchor says inside the button (centred by default) and shrinks to fit.
    /// With draw false only the label shows, tinted on hover and press. centerIcon is accepted for
    /// callers that pass it; these buttons carry no icon.
    /// </summary>
    public TitleMenuButton(string text, int width, int height, int fontSize, Action action, bool draw = true,
        UiAnchor anchor = UiAnchor.Center, bool centerIcon = true)
        : base(new ContainerConfig { Width = width, Height = height })
    {
        _backgroundVisible = draw;
        // The label may use the width minus 10 px of padding on each side, for example 200 for a
        // 220 wide button.
        _labelWidth = width - LabelPadding * 2;
        _background = AddChild(new NineSliceImage("Button", width, height, 16, 4, false, 0, 0, false, 0, 2.5f));
        _background.Visible = draw;
        _label = AddChild(new SimpleText(new TextConfig
        {
            Text = text, FontSize = fontSize, FontType = FontType.Bold, Color = 0xFFFFFF, Shadow = true
        }));
        // The text is sized before PlaceLabel runs, so placement uses the scaled label size.
        SetText(text);
        PlaceLabel(anchor, width, height);
        MouseEnabled = true;

        AddEventListener(MouseEvent.MouseOver, () => Paint(true));
        AddEventListener(MouseEvent.MouseOut, () =>
        {
            // Leaving the button drops the pressed look even while the mouse button is still held.
            _pressed = false;
            Paint(false);
        });
        AddEventListener(MouseEvent.LeftDown, () =>
        {
            if (!_enabled) return;
            _pressed = true;
            Paint(true);
        });
        AddEventListener(MouseEvent.LeftUp, () =>
        {
            _pressed = false;
            Paint(true);
        });
        AddEventListener(MouseEvent.LeftClick, () =>
        {
            // Disabled buttons ignore clicks.
            if (!_enabled) return;
            SoundUtils.PlayButtonClick();
            action?.Invoke();
        });
        Paint(false);
    }

    private const int LabelPadding = 10;

    private void PlaceLabel(UiAnchor anchor, int width, int height)
    {
        // Anchors collapse to a column (0 left, 1 centre, 2 right) and a row (0 top, 1 middle).
        // Any anchor not listed, including bottom anchors, centres the label both ways.
        var (horizontal, vertical) = anchor switch
        {
            UiAnchor.Left or UiAnchor.W or UiAnchor.CenterLeft or UiAnchor.LeftCenter or UiAnchor.CENTER_LEFT or UiAnchor.MiddleLeft => (0, 1),
            UiAnchor.Right or UiAnchor.E or UiAnchor.CenterRight or UiAnchor.RightCenter => (2, 1),
            UiAnchor.TopLeft or UiAnchor.NW => (0, 0),
            UiAnchor.TopRight or UiAnchor.TOP_RIGHT or UiAnchor.NE => (2, 0),
            UiAnchor.Top or UiAnchor.TopCenter or UiAnchor.N => (1, 0),
            _ => (1, 1)
        };
        float labelWidth = _label.Width * _label.Scale.X, labelHeight = _label.Height * _label.Scale.Y;
        // For right alignment, a 112 wide button with a 60 wide label puts the label at 112 - 10 -
        // 60 = 42.
        _label.X = horizontal switch
        {
            0 => LabelPadding,
            2 => (int)(width - LabelPadding - labelWidth),
            _ => (int)((width - labelWidth) / 2)
        };
        // Top anchors place the label half the padding, 5 px, from the top edge.
        _label.Y = vertical == 0 ? LabelPadding / 2 : (int)((height - labelHeight) / 2);
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        Paint(false);
    }

    public void SetDanger(bool danger)
    {
        _danger = danger;
        Paint(false);
    }
    /// <summary>Disabled buttons are dimmed and ignore input.</summary>
    public void SetEnabled(bool enabled)
    {
        // An unchanged state returns early, skipping the alpha change and the repaint.
        if (_enabled == enabled) return;
        _enabled = enabled;
        Alpha = enabled ? 1 : 0.50f;
        Paint(false);
    }

    /// <summary>Updates the label and scales it down to fit its width.</summary>
    public void SetText(string text)
    {
        // The scale is reset before measuring so repeated calls don't shrink an already scaled
        // label further; a 250 wide label with a 200 limit gets scale 0.8.
        _label.Scale = Vector2.One;
        _label.SetText(text);
        if (_label.Width > _labelWidth) _label.Scale = new Vector2(_labelWidth / (float)_label.Width);
    }

    private void Paint(bool hover)
    {
        // Disabled grey wins over pressed, then danger, then selected gold, then the hover or
        // default tint.
        var tint = !_enabled ? 0x44464Bu
            : _pressed ? PressedTint
            : _danger ? (hover ? 0xC53939u : 0x8F2424u)
            : _selected ? 0xB88422u
            : hover ? HoverTint : DefaultTint;
        _background.SetTint(tint);
        // Label colour reacts to press and hover only when the background is hidden, since the
        // tint then has no visible surface to show on.
        var textColor = (uint)(!_enabled ? 0xA0A0A0
            : !_backgroundVisible && _pressed ? 0xFFAAA5
            : !_backgroundVisible && hover ? 0xFF6259
            : 0xFFFFFF);
        _label.SetColor(textColor);
    }
}
