/*
 * Builds a bordered hover panel that breaks one value into labelled rows and a highlighted final
 * total, laid out from top to bottom by a running vertical cursor. Each Add method places its
 * elements at _cursorY and then advances it, so the calls must run in reading order.
 * BeginMiddleSection records where the grey band starts, and EndMiddleSection draws it once the
 * rows have set its bottom. The band and the outer frame are added after the content they sit
 * behind, so both are moved to child index 0. The final height is read from the cursor, and only
 * then is the frame built to fit it.
 */
using Alloy.UiLib.BuiltIn;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Utils;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Ui.Components.Tooltips;

/// <summary>
/// Item-style tooltip for character stats.
/// </summary>
public sealed class PlayerStatTooltip : Tooltip
{
    private const int WidthPx = 300;
    private const int Padding = 20;
    private const int BottomPadding = 3;
    private const int HeaderIconSize = 42;
    private const int HeaderIconGap = 12;
    private const int RowHeight = 23;
    private const int BorderThickness = 3;
    private const int MiddleSectionTopPadding = 8;
    private const int MiddleSectionBottomPadding = 0;
    private const uint HeaderColor = 0xFFFFFF;
    private const uint LabelColor = 0xC8C8C8;
    private const uint ValueColor = 0xFFFFFF;
    private const uint PositiveColor = 0x7DFF95;
    private const uint ExaltColor = 0xC985FF;
    private const uint SkillTreeColor = 0x95D8FF;
    private const uint DarkSectionColor = 0x222224;
    private const uint MiddleSectionColor = 0x2D2D2D;

    /// <summary>
    /// Top edge of the grey band now being built; BeginMiddleSection sets it and EndMiddleSection
    /// reads it to size the band.
    /// </summary>
    private int _middleSectionTop;
    /// <summary>
    /// Next free y position inside the tooltip; it starts level with Padding, and every Add method
    /// advances it by the height it used.
    /// </summary>
    private int _cursorY = Padding;

    /// <summary>
    /// Trace for this constructor: the header moves the cursor from 20 to 70, the band starts at 70
    /// and rows begin at 78, six rows of 23 reach 216 (a band of 146), and the final strip ends at
    /// 248, so ToolHeight becomes 251.
    /// </summary>
    public PlayerStatTooltip(PlayerStatDetails stat) : base(WidthPx, 196)
    {
        AddStatHeader(stat);

        BeginMiddleSection(); AddRow("Base", stat.BaseValue.ToString());
        AddRow("Potions", FormatSigned(stat.PotionBonus), GetPotionColor(stat.PotionTier));
        AddRow("Equipment", FormatSigned(stat.EquipmentBonus), PositiveColor);
        // The percent note is added only when it is above zero, so for example a bonus of 5 with
        // 10 percent reads "+5 (+10%)".
        AddRow("Exaltations", FormatSigned(stat.ExaltationBonus,
            stat.ExaltationPercent > 0 ? $"+{stat.ExaltationPercent}%" : null), ExaltColor);
        AddRow("Skill Tree", FormatSigned(stat.SkillTreeBonus), SkillTreeColor);
        AddRow("Effect", GetDerivedEffect(stat), 0xFFE36A);
        EndMiddleSection(); AddFinal(stat.Current);

        // ToolHeight must be final before AddItemStylePanel runs, because the frame takes its size
        // from it.
        ToolHeight = _cursorY + BottomPadding;
        AddItemStylePanel(GetPotionIconColor(stat.Kind, stat.PotionTier));
    }

    /// <summary>
    /// Generic form with a plain title and caller-supplied rows; the cursor goes 20 to 54 for the
    /// title, 62 after band padding, plus 23 per row, then 32 for the final strip, so two rows give
    /// a ToolHeight of 143.
    /// </summary>
    public PlayerStatTooltip(string label, string value, params (string Label, string Value)[] rows)
        : base(WidthPx, 92 + rows.Length * RowHeight)
    {
        AddTitle(label);
        BeginMiddleSection(); foreach (var row in rows)
            AddRow(row.Label, row.Value);
        EndMiddleSection(); AddFinal(value);
        ToolHeight = _cursorY + BottomPadding;

        AddItemStylePanel(0x8C8C8C);
    }

    /// <summary>
    /// Frame colour fills the whole area, and a dark rectangle inset by BorderThickness on each
    /// side leaves a 3 px coloured border.
    /// </summary>
    private void AddItemStylePanel(uint frameColor)
    {
        var panel = new Sprite();
        panel.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = ToolWidth,
            Height = ToolHeight,
            Color = frameColor
        }));
        panel.AddChild(new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = BorderThickness,
            Width = ToolWidth - BorderThickness * 2,
            Height = ToolHeight - BorderThickness * 2,
            Color = DarkSectionColor
        }));
        AddChild(panel);
        // This runs after EndMiddleSection has put the band at index 0, so the frame lands below
        // the band and everything else stays visible on top.
        SetChildIndex(panel, 0);
        // Keeps the sprite's Height equal to the height computed from the cursor.
        Height = ToolHeight;
    }

    private void AddStatHeader(PlayerStatDetails stat)
    {
        // The icon starts 2 px above the cursor and the title text 7 px below it, so the two line
        // up; the text width is capped to the space left of the icon.
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(GetPotionObjectType(stat.Kind, stat.PotionTier)),
            X = Padding,
            Y = _cursorY - 2,
            Width = HeaderIconSize,
            Height = HeaderIconSize
        });
        AddChild(icon);
        AddChild(new SimpleText(new TextConfig
        {
            Text = GetTooltipLabel(stat),
            X = Padding + HeaderIconSize + HeaderIconGap,
            Y = _cursorY + 7,
            FontSize = 24,
            FontType = FontType.Bold,
            Color = HeaderColor,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f,
            MaxWidth = ToolWidth - Padding * 2 - HeaderIconSize - HeaderIconGap
        }));

        // The header takes the 42 px icon plus an 8 px gap, so the cursor moves 50 px.
        _cursorY += HeaderIconSize + 8;
    }

    private static string GetTooltipLabel(PlayerStatDetails stat)
    {
        // Kinds not listed here fall back to the label carried by the details object.
        return stat.Kind switch
        {
            PlayerStatKind.Hp => "Health",
            PlayerStatKind.Mp => "Magic",
            PlayerStatKind.Attack => "Attack",
            PlayerStatKind.Defense => "Defense",
            PlayerStatKind.Speed => "Speed",
            PlayerStatKind.Dexterity => "Dexterity",
            PlayerStatKind.Vitality => "Vitality",
            PlayerStatKind.Wisdom => "Wisdom",
            _ => stat.Label
        };
    }

    private static string GetDerivedEffect(PlayerStatDetails stat)
    {
        // Each kind turns Current into a readable effect through CombatTiming; Defense is clamped
        // at zero, so a Current of -5 shows "-0 damage (15% min)", and unlisted kinds show the raw
        // number.
        return stat.Kind switch
        {
            PlayerStatKind.Attack => $"x{Common.Game.CombatTiming.AttackDamageMultiplier(stat.Current):0.00} damage",
            PlayerStatKind.Defense => $"-{Math.Max(0, stat.Current)} damage (15% min)",
            PlayerStatKind.Speed => $"{Common.Game.CombatTiming.MoveSpeedTilesPerSecond(stat.Current):0.00} tiles/s",
            PlayerStatKind.Dexterity => $"{Common.Game.CombatTiming.ShotsPerSecond(stat.Current):0.00} shots/s",
            PlayerStatKind.Vitality => $"{Common.Game.CombatTiming.VitalityRegenPerSecond(stat.Current):0.0} HP/s",
            PlayerStatKind.Wisdom => $"{Common.Game.CombatTiming.WisdomRegenPerSecond(stat.Current):0.0} MP/s",
            PlayerStatKind.Hp => $"{stat.Current} maximum HP",
            PlayerStatKind.Mp => $"{stat.Current} maximum MP",
            _ => stat.Current.ToString()
        };
    }

    /// <summary>Adds the tooltip title.</summary>
    private void AddTitle(string text)
    {
        AddChild(
            new SimpleText(new TextConfig
            {
                Text = text,
                X = Padding,
                Y = _cursorY,
                FontSize = 24f,
                FontType = FontType.Bold,
                Color = HeaderColor,
                Anchor = UiAnchor.TopLeft,
                OutlineThickness = 1f,
                MaxWidth = ToolWidth - Padding * 2
            })
        );

        // A plain title advances 34 px, which is less than the 50 px used by the icon header.
        _cursorY += 34;
    }

    private void BeginMiddleSection()
    {
        _middleSectionTop = _cursorY;
        _cursorY += MiddleSectionTopPadding;
    }

    /// <summary>
    /// The band spans from the recorded top to the current cursor, so the rows and the top padding
    /// set its height; the cursor itself does not move.
    /// </summary>
    private void EndMiddleSection()
    {
        int bottom = _cursorY;

        var background = new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = _middleSectionTop,
            Width = ToolWidth - BorderThickness * 2,
            Height = bottom - _middleSectionTop,
            Color = MiddleSectionColor
        });

        AddChild(background);
        // The band is added after its rows, so it is moved to index 0 to draw behind the text.
        SetChildIndex(background, 0);

        _cursorY = bottom;
    }
    
    /// <summary>
    /// The label is left-aligned at Padding and the value is right-aligned to ToolWidth minus
    /// Padding (x 280), so values share a right edge; the widths are capped at 150 and 110 px.
    /// </summary>
    private void AddRow(string label, string value, uint color = HeaderColor)
    {
        AddChild(new SimpleText(new TextConfig
        {
            Text = label,
            X = Padding,
            Y = _cursorY,
            FontSize = 18f,
            FontType = FontType.Bold,
            Color = LabelColor,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f,
            MaxWidth = 150
        }));

        AddChild(new SimpleText(new TextConfig
        {
            Text = value,
            X = ToolWidth - Padding,
            Y = _cursorY,
            FontSize = 18f,
            FontType = FontType.Bold,
            Color = color,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1f,
            MaxWidth = 110
        }));

        _cursorY += RowHeight;
    }

    private void AddFinal(int value)
    {
        AddFinal(value.ToString());
    }
    
    /// <summary>
    /// Draws a 32 px dark strip across the inner width with "Final" and the value 8 px below its
    /// top, then moves the cursor past the strip.
    /// </summary>
    private void AddFinal(string value)
    {
        int top = _cursorY;

        AddChild(new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = top,
            Width = ToolWidth - BorderThickness * 2,
            Height = 32,
            Color = DarkSectionColor
        }));

        AddChild(new SimpleText(new TextConfig
        {
            Text = "Final",
            X = Padding,
            Y = top + 8,
            FontSize = 19f,
            FontType = FontType.Bold,
            Color = HeaderColor,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1f,
            MaxWidth = 150
        }));

        AddChild(new SimpleText(new TextConfig
        {
            Text = value,
            X = ToolWidth - Padding,
            Y = top + 8,
            FontSize = 19f,
            FontType = FontType.Bold,
            Color = 0xFFD84A, // yellow-orange
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1f,
            MaxWidth = 100
        }));

        _cursorY = top + 32;
    }
    
    /// <summary>
    /// Picks the game-atlas object type drawn as the header icon; unlisted kinds get a fallback
    /// type.
    /// </summary>
    private static ushort GetPotionObjectType(PlayerStatKind kind, PotionMaxTier tier)
    {
        return kind switch
        {
            PlayerStatKind.Hp => 0x236E,
            PlayerStatKind.Mp => 0x236F,
            PlayerStatKind.Attack => 0x2368,
            PlayerStatKind.Defense => 0x2369,
            PlayerStatKind.Speed => 0x236A,
            PlayerStatKind.Dexterity => 0x236D,
            PlayerStatKind.Vitality => 0x236B,
            PlayerStatKind.Wisdom => 0x236C,
            _ => 0x96
        };
    }

    private static string FormatSigned(int value, string? suffix = null)
    {
        // Only positive values get an explicit plus, so 4 gives "+4", while 0 gives "0" and -3
        // gives "-3".
        string text = value > 0 ? $"+{value}" : value.ToString();

        // A null or whitespace suffix leaves the number bare; otherwise the suffix is added in
        // parentheses.
        return string.IsNullOrWhiteSpace(suffix)
            ? text
            : $"{text} ({suffix})";
    }

    private static uint GetPotionColor(PotionMaxTier tier)
    {
        // Any tier other than Regular or Greater gets the grey colour.
        return tier switch
        {
            PotionMaxTier.Regular => 0x55FF55,
            PotionMaxTier.Greater => 0xFFD84A, // yellow-orange
            _ => 0x777777
        };
    }

    private static uint GetPotionIconColor(PlayerStatKind kind, PotionMaxTier tier)
    {
        // Each kind has two close shades of frame colour, picked by whether the tier is Greater;
        // unlisted kinds get the same grey frame as the generic constructor.
        bool greater = tier == PotionMaxTier.Greater;
        return kind switch
        {
            PlayerStatKind.Hp => greater ? (uint)0x2EAFB5 : (uint)0x2BA3AB,
            PlayerStatKind.Mp => greater ? (uint)0xC2A42C : (uint)0xB69F35,
            PlayerStatKind.Attack => greater ? (uint)0xB731C4 : (uint)0xB136BA,
            PlayerStatKind.Defense => greater ? (uint)0x565555 : (uint)0x636363,
            PlayerStatKind.Speed => greater ? (uint)0x2BB05D : (uint)0x2BAA5C,
            PlayerStatKind.Dexterity => greater ? (uint)0xE34418 : (uint)0xDF3B22,
            PlayerStatKind.Vitality => greater ? (uint)0xB91621 : (uint)0xB11A20,
            PlayerStatKind.Wisdom => greater ? (uint)0x3D6FD9 : (uint)0x476EDC,
            _ => 0x8C8C8C
        };
    }
}
