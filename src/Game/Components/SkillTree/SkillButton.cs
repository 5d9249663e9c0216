/*
 * Defines two skill tree buttons. The first is a thin wrapper that forwards every argument to
 * GameWindowButton. The second draws itself from a border rect, an inset fill rect and a centered
 * label, and it keeps selected and enabled flags. Mouse listeners recolor the fill on hover and
 * press. Refresh restores the resting colors when the mouse leaves, when the button is released,
 * and whenever either flag changes through its setters.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Common;

namespace RenlaLio.Game.Components.SkillTree;

internal sealed class SkillButton : GameWindowButton
{
    public SkillButton(string text, int width, int height, Action action, int fontSize)
        : base(text, width, height, action, fontSize)
    {
    }
}

internal sealed class SkillTreeButton : Sprite
{
    private readonly ColorRect _fill;
    private readonly SimpleText _label;
    private bool _selected;
    private bool _enabled = true;

    public SkillTreeButton(string text, int width, int height, Action action, int fontSize = 14)
    {
        MouseEnabled = true;
        AddChild(new ColorRect(new()
        {
            Width = width,
            Height = height,
            Color = 0x0066543a
        }));
        // The fill is inset one pixel on every side, so the rect beneath shows only as a one-pixel
        // border; a 100×30 button gets a 98×28 fill at (1,1).
        _fill = AddChild(new ColorRect(new()
        {
            X = 1,
            Y = 1,
            Width = width - 2,
            Height = height - 2,
            Color = 0x00171b20,
            MouseEnabled = true
        }));
        // The label sits at the button's center with a middle anchor, and its font size is scaled
        // by 1.5, so the default 14 becomes 21.
        _label = AddChild(new SimpleText(new()
        {
            Text = text,
            X = width / 2,
            Y = height / 2,
            FontSize = fontSize * 1.5f,
            FontType = Alloy.UiLib.Enums.FontType.Bold,
            Color = 0x00c9ba9d,
            Anchor = Alloy.UiLib.Enums.UiAnchor.Middle,
            OutlineThickness = 1
        }));

        AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
        {
            if (_enabled) _fill.SetColor(0x0034302a);
        });
        // Leaving or releasing calls Refresh, which drops any hover or press color and returns to
        // the selected or unselected resting color.
        AddEventListener<MouseEvent>(MouseEvent.MouseOut, Refresh);
        AddEventListener<MouseEvent>(MouseEvent.LeftDown, () =>
        {
            if (_enabled) _fill.SetColor(0x00151719);
        });
        AddEventListener<MouseEvent>(MouseEvent.LeftUp, Refresh);
        AddEventListener<MouseEvent>(MouseEvent.LeftClick, e =>
        {
            // Propagation stops before the enabled check, so even a disabled button swallows the
            // click and it reaches no other listener.
            e.StopImmediatePropagation();
            if (!_enabled) return;
            RenlaLio.Utils.SoundUtils.PlayButtonClick();
            action();
        });
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        Refresh();
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        // A disabled button stays visible but is dimmed to 45% opacity. Hover and press recoloring
        // are skipped while disabled, but Refresh still applies the resting color.
        Alpha = enabled ? 1 : 0.45f;
        Refresh();
    }

    private void Refresh()
    {
        // Refresh ignores hover state, so a flag change while the mouse is over the button shows
        // the resting color until the next MouseOver.
        _fill.SetColor(_selected ? 0x00423724u : 0x00171b20u);
        _label.SetColor(_selected ? 0x00e9d6a4u : 0x00c9ba9du);
    }
}
