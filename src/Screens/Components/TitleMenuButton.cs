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
        // Does nothing when the state is unchanged, so alpha and paint are not redone.
        if (_enabled == enabled) return;
        _enabled = enabled;
        Alpha = enabled ? 1 : 0.50f;
        Paint(false);
    }

    /// <summary>Updates the label and scales it down to fit its width.</summary>
    public void SetText(string text)
    {
        // Scale is reset before measuring; otherwise the width would be read from the old, shrunk
        // label.
        _label.Scale = Vector2.One;
        _label.SetText(text);
        if (_label.Width > _labelWidth) _label.Scale = new Vector2(_labelWidth / (float)_label.Width);
    }

    private void Paint(bool hover)
    {
        // Priority order: disabled, then pressed, then danger, then selected, then hover, then
        // default.
        var tint = !_enabled ? 0x44464Bu
            : _pressed ? PressedTint
            : _danger ? (hover ? 0xC53939u : 0x8F2424u)
            : _selected ? 0xB88422u
            : hover ? HoverTint : DefaultTint;
        _background.SetTint(tint);
        // Without a drawn background, the label itself shows hover and press through a red tint.
        var textColor = (uint)(!_enabled ? 0xA0A0A0
            : !_backgroundVisible && _pressed ? 0xFFAAA5
            : !_backgroundVisible && hover ? 0xFF6259
            : 0xFFFFFF);
        _label.SetColor(textColor);
    }
}
