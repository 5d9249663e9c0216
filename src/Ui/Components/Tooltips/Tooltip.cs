/*
 * Base of the hover tooltips: a fixed-width panel whose height subclasses set once their content
 * is laid out. In tooltip mode it follows the mouse, kept inside the stage.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Ui.Components.Tooltips;

public abstract class Tooltip : Sprite
{
    private const int MouseOffset = 16;
    private const int EdgeMargin = 8;

    public readonly int ToolWidth;
    public int ToolHeight;
    public bool TooltipMode;

    protected Tooltip(int width, int height)
    {
        ToolWidth = width;
        ToolHeight = height;
        MouseEnabled = false;
        AddEventListener(Event.EnterFrame, FollowMouse);
    }

    private void FollowMouse()
    {
        if (!TooltipMode || Stage == null) return;

        // Placed below-right of the cursor, flipped to the other side where it would leave the stage.
        var mouse = Stage.MousePosition;
        int x = mouse.X + MouseOffset;
        int y = mouse.Y + MouseOffset;
        if (x + ToolWidth > Stage.StageWidth - EdgeMargin) x = mouse.X - ToolWidth - MouseOffset;
        if (y + ToolHeight > Stage.StageHeight - EdgeMargin) y = mouse.Y - ToolHeight - MouseOffset;
        X = Math.Max(EdgeMargin, x);
        Y = Math.Max(EdgeMargin, y);
    }
}
