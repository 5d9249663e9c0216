/*
 * A fixed-height tab with a centred label and an accent underline that shows only while selected.
 * Hovering lightens the label, and clicking plays the button sound when asked and then runs the
 * callback.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Utils;

namespace RenlaLio.Screens.Components;

public sealed class MenuTabButton : Container
{
    public const int TabHeight = 44;

    private readonly ColorRect _underline, _background;
    private readonly SimpleText _label;
    private bool _selected;

    /// <summary>
    /// A tab of TabHeight with its label centred; the click sound plays when playSound is set.
    /// </summary>
    public MenuTabButton(string label, int width, Action onClick, bool playSound = true)
        : base(new ContainerConfig { Width = width, Height = TabHeight })
    {
        _background = MenuUi.Rect(this, 0, 0, width, TabHeight, 0);
        _underline = MenuUi.Rect(this, 0, TabHeight - 3, width, 3, MenuUi.Accent);
        // maxWidth leaves 8 px on each side, so a 180 wide tab fits its label into 164.
        _label = MenuUi.Text(this, label, width / 2, TabHeight / 2, 18, anchor: UiAnchor.Center, maxWidth: width - 16);
        MouseEnabled = true;

        AddEventListener(MouseEvent.MouseOver, () => Paint(true));
        AddEventListener(MouseEvent.MouseOut, () => Paint(false));
        AddEventListener(MouseEvent.LeftClick, () =>
        {
            if (playSound) SoundUtils.PlayButtonClick();
            onClick?.Invoke();
        });
        Paint(false);
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        Paint(false);
    }

    /// <summary>
    /// Selected wins over hover: the label is white when selected, a lighter grey on hover and the
    /// idle grey otherwise. The background is repainted fully transparent each time.
    /// </summary>
    private void Paint(bool hover)
    {
        _underline.Visible = _selected;
        _underline.SetColor(MenuUi.Accent);
        _background.SetColor(0);
        _background.Alpha = 0f;
        _label.SetColor(_selected ? 0xFFFFFFu : hover ? 0xF1F1F3u : 0xBFC2C9u);
    }
}
