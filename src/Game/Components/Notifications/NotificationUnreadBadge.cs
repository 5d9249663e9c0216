/*
 * The red count bubble on the notification launcher; hidden at zero, "99+" above 99.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Game.Components.Notifications;

public sealed class NotificationUnreadBadge : Sprite
{
    private readonly ColorRect _background;
    private readonly SimpleText _count;

    public NotificationUnreadBadge()
    {
        MouseEnabled = false;
        _background = AddChild(new ColorRect(new ColorRectConfig { Width = 18, Height = 16, Color = 0xC8322A }));
        _count = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            X = 9,
            Y = 8,
            FontSize = 11,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 1,
            Anchor = UiAnchor.Center
        }));
        Visible = false;
    }

    /// <summary>
    /// A count of zero or less hides the bubble and keeps its old text; above 99 the text is capped
    /// at "99+".
    /// </summary>
    public void SetCount(int count)
    {
        Visible = count > 0;
        if (count <= 0) return;
        _count.SetText(count > 99 ? "99+" : count.ToString());
        // The bubble is at least 18 wide and otherwise the text width plus 8; the text is
        // recentred at half that width, so text 20 wide gives a 28-wide bubble with the text at
        // 14.
        int width = Math.Max(18, (int)_count.Width + 8);
        _background.Resize(width, 16);
        _count.X = width / 2;
    }
}
