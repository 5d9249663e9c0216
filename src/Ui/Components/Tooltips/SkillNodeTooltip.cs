/*
 * Draws a fixed-layout skill-node tooltip 340 px wide and 168 px tall: a coloured frame, a header
 * with the name, a grey band with the description, and a dark footer with level and cost. Every
 * position is a constant, with no running cursor, and the bands stack exactly: the band covers 55
 * to 127, the footer 127 to 165, and the 3 px border fills the rest. Because the panel is added
 * first, later children draw over it with no reordering.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Ui.Components.Tooltips;

/// <summary>Item-style tooltip for an unlocked skill-tree node.</summary>
public sealed class SkillNodeTooltip : Tooltip
{
    private const int WidthPx = 340;
    private const int Padding = 20;
    private const int BorderThickness = 3;
    private const int HeaderHeight = 52;
    private const int MiddleSectionTop = 55;
    private const int MiddleSectionHeight = 72;
    private const int FooterHeight = 38;
    private const uint HeaderColor = 0xFFFFFF;
    private const uint LabelColor = 0xC8C8C8;
    private const uint ValueColor = 0xFFE36A;
    private const uint DarkSectionColor = 0x222224;
    private const uint MiddleSectionColor = 0x2D2D2D;

    /// <param name="name">Skill name.</param>
    /// <param name="description">Single description line.</param>
    /// <param name="level">Current/max level text (e.g. "1/2").</param>
    /// <param name="cost">Skill-point cost (e.g. "1 SP").</param>
    /// <param name="frameColor">Frame color of the tooltip border.</param>
    public SkillNodeTooltip(string name, string description, string level, string cost,
        uint frameColor) : base(WidthPx, 168)
    {
        // The order matters: the frame and dark panel must come first so that the band, footer and
        // text are added on top of them.
        AddPanel(frameColor);
        AddHeader(name);
        AddMiddle(description);
        AddFooter(level, cost);
    }

    private void AddPanel(uint frameColor)
    {
        // The frame fills the whole tooltip, and the dark rectangle inset by BorderThickness
        // leaves a coloured border of that width in frameColor.
        AddChild(new ColorRect(new ColorRectConfig
        {
            Width = ToolWidth,
            Height = ToolHeight,
            Color = frameColor
        }));

        AddChild(new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = BorderThickness,
            Width = ToolWidth - BorderThickness * 2,
            Height = ToolHeight - BorderThickness * 2,
            Color = DarkSectionColor
        }));
    }

    private void AddHeader(string name)
    {
        AddChild(new SimpleText(new TextConfig
        {
            Text = name,
            X = Padding,
            Y = Padding,
            FontSize = 24,
            FontType = FontType.Bold,
            Color = HeaderColor,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f,
            MaxWidth = ToolWidth - Padding * 2
        }));
    }

    private void AddMiddle(string description)
    {
        AddChild(new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = MiddleSectionTop,
            Width = ToolWidth - BorderThickness * 2,
            Height = MiddleSectionHeight,
            Color = MiddleSectionColor
        }));

        // The description sits 12 px below the top of the band and wraps within the padded width.
        AddChild(new SimpleText(new TextConfig
        {
            Text = description,
            X = Padding,
            Y = 67,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = 0x95D8FF,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f,
            MaxWidth = ToolWidth - Padding * 2
        }));
    }

    private void AddFooter(string level, string cost)
    {
        // The footer starts right where the band ends, at y 127, and its three texts sit 10 px
        // lower on one baseline.
        int top = MiddleSectionTop + MiddleSectionHeight;

        AddChild(new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = top,
            Width = ToolWidth - BorderThickness * 2,
            Height = FooterHeight,
            Color = DarkSectionColor
        }));

        AddChild(new SimpleText(new TextConfig
        {
            Text = "Level",
            X = Padding,
            Y = top + 10,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = LabelColor,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f
        }));

        // The level value sits in a fixed column at x 126, to the right of the "Level" label.
        AddChild(new SimpleText(new TextConfig
        {
            Text = level,
            X = 126,
            Y = top + 10,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = HeaderColor,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f
        }));

        // The cost is right-aligned to ToolWidth minus Padding (x 320), so it grows leftward and
        // is capped at 130 px.
        AddChild(new SimpleText(new TextConfig
        {
            Text = cost,
            X = ToolWidth - Padding,
            Y = top + 10,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = ValueColor,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1f,
            MaxWidth = 130
        }));
    }
}
