/*
 * Keeps at most one tooltip on screen, as a child of the most recently constructed manager. Both
 * fields are static, so callers use the static methods, and each call does nothing until an
 * instance exists.
 */
using Alloy.UiLib.Core;
using RenlaLio.Ui.Components.Tooltips;

namespace RenlaLio.Display;

public sealed class TooltipManager : Sprite
{
    private static TooltipManager _instance;
    private static Tooltip _current;

    public TooltipManager()
    {
        _instance = this;
    }

    public static void AddTooltip(Tooltip tooltip)
    {
        if (_instance == null)
            return;

        // A new tooltip replaces the previous one instead of stacking on it.
        if (_current != null)
            _instance.RemoveChild(_current);

        _current = tooltip;
        _instance.AddChild(_current);
    }

    public static void RemoveTooltip(Tooltip tooltip)
    {
        if (_instance == null)
            return;

        // Ignores a removal for a tooltip that is no longer current, so that call cannot hide the
        // newer tooltip.
        if (_current != tooltip)
            return;

        _instance.RemoveChild(_current);
        _current = null;
    }

    public static bool IsActive(Tooltip tooltip)
    {
        return tooltip != null && _current == tooltip;
    }

    public static void Clear()
    {
        if (_instance == null)
            return;

        if (_current == null)
            return;

        _instance.RemoveChild(_current);
        _current = null;
    }
}
