/*
 * Builds a hover tooltip for one item by stacking text, icons and rectangles from top to bottom,
 * with every placement step reading and advancing the shared vertical cursor _cursorY. The
 * constructor runs the steps in a fixed order: rarity banner, header, source line, text sections,
 * caller-supplied content, class grid and optional item history. It then sizes the background
 * panel from the final cursor and slides it underneath every child added so far. Item text is
 * first collected into lists of DetailLine records, each with its own color and weight, and only
 * afterwards laid out, so later builders can check what earlier ones already added. Quality data
 * scales the numbers shown, and the local player's equipped item decides the comparison colors of
 * stat lines. After construction, an EnterFrame listener recolors the border segments on every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alloy.UiLib;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

namespace RenlaLio.Ui.Components.Tooltips;

/// <summary>
/// Children are placed at absolute tooltip coordinates, with text inset from the left edge by
/// ContentPadding and the background panel starting at _panelTop.
/// </summary>
public sealed class EquipmentToolTip : Tooltip
{
    /// <summary>
    /// One laid-out text line. AddDetailLine maps Bold to DEFAULT_BOLD, and Color defaults to
    /// white.
    /// </summary>
    private sealed record DetailLine(
        string Text,
        uint Color = 0xFFFFFF,
        bool Bold = false);

    /// <summary>
    /// Label/value pair drawn by AddDetailRow. The value drops below the label when Stacked is set
    /// or when it is longer than 25 characters.
    /// </summary>
    private sealed record DetailRow(
        string Label,
        string Value,
        uint Color = 0xFFFFFF,
        bool Stacked = false);

    /// <summary>
    /// Titled group of rows drawn by AddSection, which draws nothing for a section without rows.
    /// </summary>
    private sealed class DetailSection(string title, uint color)
    {
        public string Title { get; } = title;
        public uint Color { get; } = color;
        public List<DetailRow> Rows { get; } = [];
    }

    private const int DefaultTooltipWidth = 400;
    private const int DefaultContentPadding = 22;
    private const int HeaderVerticalMargin = 18;
    private const int SectionVerticalMargin = 12;
    private const int BorderThickness = 3;
    /// <summary>
    /// The banner is centered horizontally: 400 / 2 - 180 / 2 gives an X of 110.
    /// </summary>
    private const int RarityBannerWidth = 180;
    private const int RarityBannerHeight = 42;
    private const int RarityBannerY = 12;
    /// <summary>
    /// Added to RarityBannerY, so the badge is drawn at Y = 12 - 4 = 8.
    /// </summary>
    private const int RarityBannerVisualOffsetY = -4;
    private const int RarityBannerOverlap = 8;

    /// <summary>
    /// Colors are 24-bit 0xRRGGBB values with no alpha byte; LerpColor and SplitColor read them as
    /// three 8-bit channels.
    /// </summary>
    private const uint DarkSectionColor = 0x222224;
    private const uint MiddleSectionColor = 0x2D2D2D;
    private const uint SeparatorColor = 0x626262;
    private const uint MutedTextColor = 0x929292;
    private const uint LabelColor = 0x929292;
    private const uint ValueColor = 0xFFFFFF;
    private const uint WarningColor = 0xFF7777;
    private const uint PositiveColor = 0x7DFF95;
    private const uint ItemStatColor = 0x95D8FF;
    private const uint FameBonusColor = 0xFF9A2F;
    private const uint DamageColor = 0xFFFF8F;
    private const uint AbilityColor = 0x95D8FF;

    private readonly ItemDesc _itemDesc;
    private readonly QualityInfo _quality;
    private readonly EnchantInfo _enchant;
    private readonly bool _isEquipped;
    private readonly bool _showUseHint;

    private int ContentPadding => DefaultContentPadding;

    private readonly uint _accentColor;
    /// <summary>
    /// Every rectangle of the animated border, paired with its starting point on the gradient.
    /// AddBorder passes 0f for every segment, so all segments share one color on any given frame.
    /// </summary>
    private readonly List<(ColorRect Segment, float Position)> _borderSegments = [];
    /// <summary>
    /// Used by the key modifier lines, and only when its ItemType matches this item's ObjectType.
    /// </summary>
    private readonly ItemDetailsState.Details _instanceDetails;
    private readonly bool _keyEnchantLoading;
    /// <summary>
    /// Y of the next free row. Each Add* layout method places its children here and moves it down
    /// past what it drew.
    /// </summary>
    private int _cursorY;
    /// <summary>
    /// Top of the background panel. It is non-zero only for custom-rarity items, to leave room for
    /// the banner above the panel.
    /// </summary>
    private int _panelTop;
    private int _panelHeight;

    /// <summary>
    /// appendContent is called with this tooltip and the current cursor, and must return the
    /// vertical space it used.
    /// </summary>
    public EquipmentToolTip(
        ItemDesc itemDesc,
        QualityInfo quality = null,
        EnchantInfo enchant = null,
        bool isEquipped = false,
        Func<Sprite, int, int> appendContent = null,
        bool tooltipMode = true,
        bool showUseHint = true,
        bool appendContentGap = true,
        bool showInstanceDetails = false,
        ItemDetailsState.Details instanceDetails = null,
        bool keyEnchantLoading = false)
        : base(DefaultTooltipWidth, 100)
    {
        TooltipMode = tooltipMode;
        _itemDesc = itemDesc;
        _quality = quality;
        _enchant = enchant;
        _isEquipped = isEquipped;
        _showUseHint = showUseHint;
        _instanceDetails = instanceDetails;
        _keyEnchantLoading = keyEnchantLoading;
        // Computed once, because the header and the fallback tier text both read it.
        _accentColor = GetAccentColor(itemDesc);
        // With custom rarity the panel starts at 42 + 4 = 46 and the first row at 46 + 18 = 64;
        // without it they are 0 and 18.
        _panelTop = _itemDesc.HasCustomRarity ? RarityBannerHeight + 4 : 0;
        _cursorY = _panelTop + HeaderVerticalMargin;

        // The banner does not move the cursor; its space was already reserved through _panelTop
        // above.
        AddRarityBanner();
        AddHeader();
        if (_itemDesc.HasCustomRarity && ItemRarityVisual.TryGet(_itemDesc.Rarity, out ItemRarityVisual visual))
            AddSourceLine(visual.Source);

        // The returned flag is true only when the footer list had lines. The extra 8-pixel gap
        // before appended content depends on that flag.
        bool addedModifierSection = AddSections();
        if (appendContent != null)
        {
            if (addedModifierSection && appendContentGap)
                _cursorY += 8;
            // The callback's return value advances the cursor, so its height is part of the panel
            // size.
            _cursorY += appendContent(this, _cursorY);
        }

        AddUsableBy();
        if (showInstanceDetails)
            AddInstanceDetails(instanceDetails);
        // Adds room for the bottom border and measures from the panel top. For example, a cursor
        // of 400 with a top of 46 gives 357, and ToolHeight becomes 403.
        _panelHeight = _cursorY + BorderThickness - _panelTop;
        ToolHeight = _panelTop + _panelHeight;
        // Must run last, after the height is known, because the panel is sized from _panelHeight
        // and pushed beneath everything added before it.
        AddAssetPanel();
        // Only custom-rarity items change color over time, but the handler also runs for other
        // items and simply reapplies the first gradient color.
        AddEventListener(Event.EnterFrame, UpdateAnimatedBorder);
    }

    /// <summary>
    /// Draws a separator and an "ITEM HISTORY" heading, then either a loading notice when details
    /// are null or the serial, quarantine flag and drop record.
    /// </summary>
    private void AddInstanceDetails(ItemDetailsState.Details details)
    {
        AddChild(new ColorRect(new ColorRectConfig
        {
            X = ContentPadding,
            Y = _cursorY,
            Width = ToolWidth - ContentPadding * 2,
            Height = 1,
            Color = SeparatorColor
        }));
        _cursorY += SectionVerticalMargin;
        AddHistoryLine("ITEM HISTORY", AbilityColor);
        if (details == null)
        {
            AddHistoryLine("Loading item details...", MutedTextColor);
            return;
        }

        AddHistoryLine(ItemHistoryToggleState.SerialLabel(details.TypeSerial));
        if (details.Quarantined)
            AddHistoryLine("Quarantined: duplicate ID detected", WarningColor);

        // The pattern matches only when DroppedAt holds a value, so the dropper, enemy and map
        // lines appear only alongside a drop time.
        if (details.DroppedAt is DateTime dropped)
        {
            AddHistoryLine($"Dropped for: {details.Dropper}");
            // Converting to UTC and formatting with the invariant culture keeps the timestamp text
            // the same whatever the local time zone and culture.
            AddHistoryLine("Dropped: " + dropped.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'",
                System.Globalization.CultureInfo.InvariantCulture));
            AddHistoryLine($"Enemy: {details.Enemy}");
            AddHistoryLine($"Map: {details.World}");
        }
        else
            AddHistoryLine("Drop history unknown", MutedTextColor);
    }

    /// <summary>
    /// 14-point muted line, wrapped to the content width. The cursor moves past its measured height
    /// plus 10 pixels.
    /// </summary>
    private void AddSourceLine(string source)
    {
        var sourceText = new SimpleText(SimpleConfig("Primary source: " + source, 14,
            color: MutedTextColor, maxWidth: ToolWidth - ContentPadding * 2))
        {
            X = ContentPadding,
            Y = _cursorY
        };
        AddChild(sourceText);
        _cursorY += sourceText.Height + 10;
    }

    /// <summary>
    /// The border goes on the outside edge, and a dark fill sits inside it, inset by
    /// BorderThickness on every side.
    /// </summary>
    private void AddAssetPanel()
    {
        var panel = new Sprite();
        AddBorder(panel, 0, _panelTop, ToolWidth, _panelHeight);
        panel.AddChild(new ColorRect(new ColorRectConfig
        {
            X = BorderThickness,
            Y = _panelTop + BorderThickness,
            Width = ToolWidth - BorderThickness * 2,
            Height = _panelHeight - BorderThickness * 2,
            Color = DarkSectionColor
        }));
        AddChild(panel);
        // Index 0 puts the panel beneath the middle-section shading, which AddLineSection had
        // already moved to index 0 earlier. The shading therefore stays visible above the dark
        // fill.
        SetChildIndex(panel, 0);
        // Height is set to the full tooltip height, including the banner area above the panel.
        Height = ToolHeight;
    }

    /// <summary>
    /// Eight rectangles with no overlap: four corner squares, then the top and bottom edges between
    /// the corners, then the left and right edges. With a width of 400, the top edge runs from x 3
    /// for 394 pixels.
    /// </summary>
    private void AddBorder(Sprite parent, int x, int y, int width, int height)
    {
        AddBorderSegment(parent, x, y, BorderThickness, BorderThickness, 0f);
        AddBorderSegment(parent, x + width - BorderThickness, y, BorderThickness, BorderThickness, 0f);
        AddBorderSegment(parent, x, y + height - BorderThickness, BorderThickness, BorderThickness, 0f);
        AddBorderSegment(parent, x + width - BorderThickness, y + height - BorderThickness, BorderThickness, BorderThickness, 0f);

        AddBorderSegment(parent, x + BorderThickness, y, width - BorderThickness * 2, BorderThickness, 0f);
        AddBorderSegment(parent, x + BorderThickness, y + height - BorderThickness, width - BorderThickness * 2, BorderThickness, 0f);

        AddBorderSegment(parent, x, y + BorderThickness, BorderThickness, height - BorderThickness * 2, 0f);
        AddBorderSegment(parent, x + width - BorderThickness, y + BorderThickness, BorderThickness, height - BorderThickness * 2, 0f);
        // New segments are created white, so they are colored once here rather than waiting for
        // the first frame event.
        UpdateAnimatedBorder();
    }

    private void AddBorderSegment(Sprite parent, int x, int y, int width, int height, float position)
    {
        var segment = new ColorRect(new ColorRectConfig
        {
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Color = ValueColor
        });
        // Recorded before being parented, so UpdateAnimatedBorder can reach each segment directly
        // without walking the display tree.
        _borderSegments.Add((segment, position));
        parent.AddChild(segment);
    }

    /// <summary>
    /// Puts a 64×64 icon at the left, title and category to its right, and tier and quality text
    /// right-aligned. The cursor then moves below the lowest of these plus HeaderVerticalMargin.
    /// </summary>
    private void AddHeader()
    {
        int headerTop = _cursorY;
        // A zero ObjectType is replaced with a fixed atlas id before the texture lookup.
        TextureInfo texture = TextureHelper.FromGameAtlas(_itemDesc.ObjectType == 0
            ? (ushort)150
            : _itemDesc.ObjectType);

        if (_itemDesc.HasCustomRarity)
        {
            // Aura copies are added before the icon, so the icon draws over them; each copy is
            // offset by one entry from BuildRarityAuraOffsets.
            foreach ((int offsetX, int offsetY, float opacity) in BuildRarityAuraOffsets())
            {
                var aura = new ObjectRect(new ObjectRectConfig
                {
                    Texture = texture,
                    Width = 64,
                    Height = 64,
                    OutlineEnabled = false,
                    GlowEnabled = false
                });
                (byte red, byte green, byte blue) = SplitColor(
                    ItemRarityVisual.TryGet(_itemDesc.Rarity, out ItemRarityVisual auraVisual)
                        ? auraVisual.GradientStart
                        : _itemDesc.RarityColor);
                // Takes 0 for the first three arguments, the ring's opacity as the fourth, and the
                // tint's red, green and blue as the next three.
                aura.ColorTransformation = new ColorTransform(
                    0.0f,
                    0.0f,
                    0.0f,
                    opacity,
                    red,
                    green,
                    blue,
                    0);
                aura.SetColorSecondary(0x000000, 0.0f);
                aura.X = ContentPadding + offsetX;
                aura.Y = headerTop + offsetY;
                AddChild(aura);
            }
        }
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = texture,
            Width = 64,
            Height = 64
        });
        if (_itemDesc.HasCustomRarity)
        {
            icon.SetEffects(true, false);
            icon.SetColorSecondary(0x000000, 1.0f);
        }
        icon.X = ContentPadding;
        icon.Y = headerTop;
        AddChild(icon);

        string tier = GetTierText(_itemDesc);
        float tierY;
        float tierHeight;
        // The gradient text is right-aligned by subtracting its own width. The plain text instead
        // uses a TOP_RIGHT anchor at the same right edge, 400 - 22 = 378.
        if (_itemDesc.HasCustomRarity && ItemRarityVisual.TryGet(_itemDesc.Rarity, out ItemRarityVisual visual))
        {
            var tierText = new GradientText(tier,
                visual.GradientStart,
                visual.GradientMiddle,
                visual.GradientEnd,
                30,
                FontType.DEFAULT_BOLD,
                0f,
                0x000000,
                default,
                true);
            tierText.X = ToolWidth - ContentPadding - tierText.Width;
            tierText.Y = headerTop + 14;
            tierY = tierText.Y;
            tierHeight = tierText.Height;
            AddChild(tierText);
        }
        else
        {
            // The plain tier text is capped at 90 pixels wide and colored with the accent color.
            var tierText = new SimpleText(SimpleConfig(tier, 30,
                FontType.DEFAULT_BOLD, _accentColor, maxWidth: 90));
            tierText.SetAnchor(UiAnchor.TOP_RIGHT);
            tierText.X = ToolWidth - ContentPadding;
            tierText.Y = headerTop + 14;
            tierY = tierText.Y;
            tierHeight = tierText.Height;
            AddChild(tierText);
        }

        SimpleText qualityText = null;
        if (_quality != null)
        {
            qualityText = new SimpleText(SimpleConfig(_quality.Display, 30,
                FontType.DEFAULT_BOLD, _quality.Color, maxWidth: 100));
            qualityText.SetAnchor(UiAnchor.TOP_RIGHT);
            qualityText.X = ToolWidth - ContentPadding;
            // Placed 1 pixel below the tier text and rounded to a whole pixel, because the tier
            // position and height are floats.
            qualityText.Y = (int)MathF.Round(tierY + tierHeight + 1);
            AddChild(qualityText);
        }

        // The title takes the accent color only for custom rarity; every other item gets a white
        // title.
        uint typeColor = _itemDesc.HasCustomRarity ? _accentColor : ValueColor;
        var title = new SimpleText(SimpleConfig(GetTooltipTitle(_itemDesc), 28,
            FontType.DEFAULT_BOLD, typeColor, maxWidth: 230))
        {
            // Starts 12 pixels to the right of the icon: 22 + 64 + 12 = 98.
            X = ContentPadding + 64 + 12,
            Y = headerTop + 12
        };
        AddChild(title);

        // The category width is the content width minus the icon column: 400 - 44 - 76 = 280.
        var category = new SimpleText(SimpleConfig(GetCategoryName(_itemDesc), 18,
            FontType.DEFAULT_BOLD, ValueColor,
            maxWidth: ToolWidth - ContentPadding * 2 - 64 - 12))
        {
            X = title.X,
            Y = title.Y + title.Height + 2
        };
        AddChild(category);

        // The header ends at whichever is lowest: the icon bottom, the category bottom or, when
        // present, the quality text bottom.
        int contentBottom = Math.Max(headerTop + 64, category.Y + category.Height);
        if (qualityText != null)
            contentBottom = Math.Max(contentBottom, qualityText.Y + qualityText.Height);
        _cursorY = contentBottom + HeaderVerticalMargin;
    }

    /// <summary>
    /// Draws nothing when the item has no custom rarity or the rarity has no visual. The space from
    /// _panelTop stays reserved in both cases, because it depends only on HasCustomRarity.
    /// </summary>
    private void AddRarityBanner()
    {
        if (!_itemDesc.HasCustomRarity)
            return;
        if (!ItemRarityVisual.TryGet(_itemDesc.Rarity, out ItemRarityVisual visual))
            return;
        var badge = new RarityBadge(visual, RarityBannerWidth, RarityBannerHeight);
        badge.X = ToolWidth / 2 - RarityBannerWidth / 2;
        badge.Y = RarityBannerY + RarityBannerVisualOffsetY;
        AddChild(badge);
    }

    /// <summary>
    /// The main lines get the shaded middle band. Their bottom margin is added only when footer
    /// lines follow, and the footer always gets one.
    /// </summary>
    private bool AddSections()
    {
        List<DetailLine> footerLines = BuildFooterLines();
        var mainLines = BuildMainLines();
        AddLineSection(mainLines, middleSection: true, addBottomMargin: footerLines.Count > 0);
        AddLineSection(footerLines, middleSection: false, addBottomMargin: true);
        return footerLines.Count > 0;
    }

    /// <summary>
    /// Draws a separator and a "Usable by" heading. It then shows the usage description when no
    /// class matches, and a portrait grid sized by ItemClassUsage.Layout otherwise.
    /// </summary>
    private void AddUsableBy()
    {
        ItemClassUsageInfo usage = ItemClassUsage.ResolveLoaded(_itemDesc);
        int usableWidth = ToolWidth - ContentPadding * 2;
        _cursorY += 8;
        AddChild(new ColorRect(new ColorRectConfig
        {
            X = ContentPadding,
            Y = _cursorY,
            Width = usableWidth,
            Height = 1,
            Color = SeparatorColor
        }));
        _cursorY += 12;
        var header = new SimpleText(SimpleConfig("Usable by", 18, FontType.DEFAULT_BOLD, MutedTextColor, maxWidth: usableWidth))
        {
            X = ContentPadding,
            Y = _cursorY
        };
        AddChild(header);
        _cursorY += header.Height + 6;

        // With no classes the description text stands in for the grid, and the loop below then has
        // nothing to place.
        if (usage.Classes.Length == 0)
        {
            var text = new SimpleText(SimpleConfig(usage.Description, 16, color: MutedTextColor, maxWidth: usableWidth))
            {
                X = ContentPadding,
                Y = _cursorY
            };
            AddChild(text);
            _cursorY += text.Height;
        }
        (int columns, int rows, int height) = ItemClassUsage.Layout(usage.Classes.Length, usableWidth);
        // Portraits are placed on a grid whose step is CellSize + CellGap (42 pixels); column
        // count comes from ItemClassUsage.Layout.
        for (int i = 0; i < usage.Classes.Length; i++)
        {
            // For example, with 4 columns, index 5 falls in column 1 of row 1, giving x = 22 + 42
            // = 64 and y = cursor + 42.
            ItemClassPortrait portrait = usage.Classes[i];
            int x = ContentPadding + i % columns * (ItemClassUsage.CellSize + ItemClassUsage.CellGap);
            int y = _cursorY + i / columns * (ItemClassUsage.CellSize + ItemClassUsage.CellGap);
            // A class without a portrait texture leaves its grid cell empty but still takes up its
            // position.
            if (ItemClassUsage.TryGetPortrait(portrait.Type, out TextureInfo texture))
            {
                AddChild(new ObjectRect(new ObjectRectConfig
                {
                    Texture = texture,
                    X = x + 2,
                    Y = y + 2,
                    Width = ItemClassUsage.PortraitSize,
                    Height = ItemClassUsage.PortraitSize,
                    OutlineEnabled = false,
                    GlowEnabled = false
                }));
            }
        }
        // Advances by the grid height that Layout returned, not by the rows actually drawn, plus a
        // 12-pixel gap.
        _cursorY += height + 12;
    }

    /// <summary>
    /// An empty list draws nothing and leaves the cursor unchanged.
    /// </summary>
    private void AddLineSection(List<DetailLine> lines, bool middleSection = false, bool addBottomMargin = true)
    {
        if (lines.Count == 0)
            return;
        int sectionTop = _cursorY;
        _cursorY += SectionVerticalMargin;
        foreach (DetailLine line in lines)
            AddDetailLine(line);
        if (addBottomMargin)
            _cursorY += Math.Max(0, SectionVerticalMargin - 4);

        if (middleSection)
        {
            // The shading spans the full width inside the border, from the section top down to the
            // cursor after the margin.
            var colorRect = new ColorRect(new ColorRectConfig
            {
                X = BorderThickness,
                Y = sectionTop,
                Width = ToolWidth - BorderThickness * 2,
                Height = _cursorY - sectionTop,
                Color = MiddleSectionColor
            });
            AddChild(colorRect);
            // Index 0 keeps the shading behind the section's text, which was added before it.
            SetChildIndex(colorRect, 0);
        }
    }

    /// <summary>
    /// 18-point text wrapped to the content width of 356 pixels; the cursor moves past its measured
    /// height plus a 4-pixel gap.
    /// </summary>
    private void AddDetailLine(DetailLine line)
    {
        FontType font = line.Bold ? FontType.DEFAULT_BOLD : FontType.DEFAULT;
        int contentWidth = ToolWidth - ContentPadding * 2;
        var text = new SimpleText(SimpleConfig(line.Text, 18, font, line.Color, maxWidth: contentWidth))
        {
            X = ContentPadding,
            Y = _cursorY
        };
        AddChild(text);
        _cursorY = text.Y + text.Height + 4;
    }

    /// <summary>
    /// The title uses a CENTER_LEFT anchor placed 13 pixels below the cursor. Rows start 5 pixels
    /// below its bottom, and 5 more pixels follow the last row.
    /// </summary>
    private void AddSection(DetailSection section)
    {
        if (section.Rows.Count == 0)
            return;
        var title = new SimpleText(SimpleConfig(section.Title, 17,
            FontType.DEFAULT_BOLD, section.Color, maxWidth: ToolWidth - 36));
        title.SetAnchor(UiAnchor.CENTER_LEFT);
        title.X = ContentPadding;
        title.Y = _cursorY + 13;
        AddChild(title);
        _cursorY = title.Y + title.Height + 5;

        foreach (DetailRow row in section.Rows)
            AddDetailRow(row);
        _cursorY += 5;
    }

    /// <summary>
    /// The label is always on the left. A value is stacked beneath it, indented 8 pixels, when
    /// flagged or longer than 25 characters; otherwise it is bold, right-aligned and capped at 200
    /// pixels.
    /// </summary>
    private void AddDetailRow(DetailRow row)
    {
        var label = new SimpleText(SimpleConfig(row.Label, 18,
            color: LabelColor, maxWidth: ToolWidth - ContentPadding * 2))
        {
            X = ContentPadding,
            Y = _cursorY
        };
        AddChild(label);

        if (row.Stacked || row.Value.Length > 25)
        {
            var value = new SimpleText(SimpleConfig(row.Value, 18,
                color: row.Color, maxWidth: ToolWidth - ContentPadding * 2 - 10))
            {
                X = ContentPadding + 8,
                Y = label.Y + label.Height + 2
            };
            AddChild(value);
            _cursorY = value.Y + value.Height + 5;
        }
        else
        {
            var value = new SimpleText(SimpleConfig(row.Value, 18, FontType.DEFAULT_BOLD,
                row.Color, maxWidth: 200));
            value.SetAnchor(UiAnchor.TOP_RIGHT);
            value.X = ToolWidth - ContentPadding;
            value.Y = _cursorY;
            AddChild(value);
            // A side-by-side row ends below whichever of label and value wraps taller.
            _cursorY = Math.Max(label.Y + label.Height, value.Y + value.Height) + 5;
        }
    }

    /// <summary>
    /// Order matters: AddUniqueLine and AddEffectInfoLines skip text that an earlier builder
    /// already added to the list.
    /// </summary>
    private List<DetailLine> BuildMainLines()
    {
        List<DetailLine> lines = [];
        AddWeaponLines(lines);
        AddUseLines(lines);
        AddAbilityPurposeLines(lines);
        AddEquipLines(lines);
        AddEffectInfoLines(lines);
        AddPropertyLines(lines);
        return lines;
    }

    /// <summary>
    /// Adds nothing for items without projectile data. Damage is quality-scaled, and a single
    /// number is shown when min and max are equal.
    /// </summary>
    private void AddWeaponLines(List<DetailLine> lines)
    {
        ProjectileProperties projectile = _itemDesc.Projectiles;
        if (projectile == null)
            return;
        if (_itemDesc.NumProjectiles > 1)
            lines.Add(new DetailLine($"Shots: {_itemDesc.NumProjectiles}"));
        int minDamage = _quality?.Scale(projectile.MinDamage) ?? projectile.MinDamage;
        int maxDamage = _quality?.Scale(projectile.MaxDamage) ?? projectile.MaxDamage;
        lines.Add(new DetailLine(minDamage == maxDamage
            ? $"Damage: {minDamage}"
            : $"Damage: {minDamage} - {maxDamage}", DamageColor));
        // Speed times lifetime divided by 10000; for example, speed 100 and lifetime 500 ms give a
        // range of 5.
        lines.Add(new DetailLine("Range: " + FormatNumber(projectile.Speed * projectile.LifetimeMS / 10000.0f)));
        if (projectile.PassesCover)
            lines.Add(new DetailLine("Shots pass through obstacles", AbilityColor, true));
        if (projectile.MultiHit)
            lines.Add(new DetailLine("Shots hit multiple targets", AbilityColor, true));
        if (projectile.ArmorPiercing)
            lines.Add(new DetailLine("Shots ignore armor", AbilityColor, true));
        if (projectile.Wavy)
            lines.Add(new DetailLine("Shots are wavy", AbilityColor, true));
        if (projectile.Parametric)
            lines.Add(new DetailLine("Shots are parametric", AbilityColor, true));
        if (projectile.Boomerang)
            lines.Add(new DetailLine("Shots return", AbilityColor, true));
        // The arc gap is shown only with more than one projectile, like the shot count line.
        if (_itemDesc.NumProjectiles > 1)
            lines.Add(new DetailLine("Arc Gap: " + FormatNumber(_itemDesc.ArcGap) + " degrees"));
        // The multiplier becomes a whole percentage, so 1.15 is shown as "115%".
        lines.Add(new DetailLine("Rate of Fire: " + FormatNumber(_itemDesc.RateOfFire * 100, 0) + "%"));

        foreach (ConditionEffectDesc effect in projectile.Effects)
        {
            // The duration is given in milliseconds; for example, 3000 becomes " for 3s". A zero
            // duration adds no suffix.
            string duration = effect.DurationMS > 0
                ? " for " + FormatSeconds(effect.DurationMS / 1000.0f)
                : "";
            lines.Add(new DetailLine("Shot Effect: " + SplitWords(effect.EffectName) + duration, AbilityColor));
        }
    }

    /// <summary>
    /// Seal lines are inserted right after MP cost. Cooldown is hidden for unusable, backpack and
    /// potion-belt items. Each activate effect becomes one line unless a recovery-potion sentence
    /// replaces it.
    /// </summary>
    private void AddUseLines(List<DetailLine> lines)
    {
        if (_itemDesc.MpCost > 0)
            lines.Add(new DetailLine($"MP Cost: {_itemDesc.MpCost}"));
        AddSealLines(lines);
        if (_itemDesc.MpEndCost > 0)
            lines.Add(new DetailLine($"MP End Cost: {_itemDesc.MpEndCost}"));
        if (_itemDesc.Cooldown > 0 && _itemDesc.Usable && !_itemDesc.Backpack && !_itemDesc.PotionBelt)
            lines.Add(new DetailLine("Cooldown: " + FormatSeconds(_itemDesc.Cooldown)));
        if (_itemDesc.Doses > 0)
            lines.Add(new DetailLine($"Doses: {_itemDesc.Doses}"));
        if (_itemDesc.ActivateEffects == null)
            return;
        foreach (ActivateEffectDesc effect in _itemDesc.ActivateEffects)
        {
            if (TryGetRecoveryPotionLine(_itemDesc, effect, out string recoveryLine))
            {
                lines.Add(new DetailLine(recoveryLine, AbilityColor, true));
                continue;
            }
            string value = FormatActivate(effect);
            // FormatActivate returns the "Activated on use" placeholder when it found no details;
            // in that case only the spaced effect name is shown.
            lines.Add(new DetailLine(value == "Activated on use"
                ? SplitWords(effect.Effect)
                : SplitWords(effect.Effect) + ": " + value, AbilityColor));
        }
    }

    /// <summary>
    /// Adds nothing without a seal. Durations are given in milliseconds and shown in seconds, and
    /// only the shield amount is quality-scaled.
    /// </summary>
    private void AddSealLines(List<DetailLine> lines)
    {
        SealDesc seal = _itemDesc.Seal;
        if (seal == null)
            return;
        // The seal's MP cost appears only when the item itself has none, so the two never produce
        // two "MP Cost" lines.
        if (_itemDesc.MpCost <= 0 && seal.MpCost > 0)
            lines.Add(new DetailLine($"MP Cost: {seal.MpCost}"));
        if (seal.DurationMS > 0)
            lines.Add(new DetailLine("Duration: " + FormatSeconds(seal.DurationMS / 1000.0f), AbilityColor));
        if (seal.BoostDurationMS > 0)
            lines.Add(new DetailLine("Boost Duration: " + FormatSeconds(seal.BoostDurationMS / 1000.0f), AbilityColor));
        if (seal.Radius > 0)
            lines.Add(new DetailLine("Radius: " + FormatNumber(seal.Radius)));
        if (seal.ShieldAmount > 0)
            lines.Add(new DetailLine($"Shield: {_quality?.Scale(seal.ShieldAmount) ?? seal.ShieldAmount}", AbilityColor));
        if (seal.MaxAllies > 0)
            lines.Add(new DetailLine($"Max Allies: {seal.MaxAllies}"));
        foreach (SealStatsModifierDesc modifier in seal.StatsModifiers)
        {
            // A modifier is listed only when both its stat name and its amount text are non-blank.
            if (!string.IsNullOrWhiteSpace(modifier.Stat) && !string.IsNullOrWhiteSpace(modifier.Amount))
                lines.Add(new DetailLine(SplitWords(modifier.Stat) + ": " + modifier.Amount, AbilityColor));
        }
    }

    private void AddAbilityPurposeLines(List<DetailLine> lines)
    {
        if (!IsAbility(_itemDesc))
            return;
        foreach (string line in GetAbilityPurposeLines(_itemDesc))
            AddUniqueLine(lines, line, AbilityColor);
    }

    /// <summary>
    /// Blank text is ignored, and text matching an existing line (ignoring case) is skipped. Lines
    /// that are added are always bold.
    /// </summary>
    private static void AddUniqueLine(List<DetailLine> lines, string text, uint color)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        foreach (DetailLine line in lines)
        {
            if (string.Equals(line.Text, text, StringComparison.OrdinalIgnoreCase))
                return;
        }
        lines.Add(new DetailLine(text, color, true));
    }

    /// <summary>
    /// Fixed descriptions per ability slot type; Seal has two variants, chosen by whether seal data
    /// exists. Any other slot type yields an empty array.
    /// </summary>
    internal static string[] GetAbilityPurposeLines(ItemDesc item) => item.SlotType switch
    {
        ItemSlotType.Tome => ["Heals you and nearby allies", "Heal amount scales from the tome tier"],
        ItemSlotType.Shield => ["Fires a shield bash projectile", "Can stun enemies on hit"],
        ItemSlotType.Spell => ["Creates a blast at the cursor", "Damages enemies in the target area"],
        ItemSlotType.Seal => item.Seal != null
            ? ["Places a banner aura", "Grants shield and attack speed"]
            : ["Buffs and heals nearby allies", "Grants Healing and Damaging"],
        ItemSlotType.Cloak => ["Grants Invisibility for a short time"],
        ItemSlotType.Quiver => ["Fires a special arrow", "Can slow or paralyze enemies on hit"],
        ItemSlotType.Helm => ["Grants Speedy to you", "Grants Berserk to nearby allies"],
        ItemSlotType.Poison => ["Throws a poison bottle to the cursor", "Poisons enemies over time in the area"],
        ItemSlotType.Skull => ["Blasts enemies near the cursor", "Heals you based on enemies hit"],
        ItemSlotType.Trap => ["Places a visible trap at the cursor", "Explodes shortly after placement and slows enemies"],
        ItemSlotType.Orb => ["Paralyzes enemies near the cursor", "Higher tiers also curse enemies"],
        ItemSlotType.Prism => ["Teleports you to the cursor", "Leaves a decoy at your old position"],
        ItemSlotType.Scepter => ["Chains lightning between nearby enemies", "Damage decreases with each chained target"],
        ItemSlotType.Shuriken => ["Throws a focused shuriken projectile"],
        ItemSlotType.Wakizashi => ["Slashes enemies in an arc", "Exposes weak points with focused blade strikes"],
        ItemSlotType.Lute => ["Inspires nearby allies: +25% weapon projectile speed and range", "Temporarily increases nearby allies' defense"],
        _ => []
    };

    /// <summary>
    /// Skipped when there are no stat boosts and the ability cost multiplier is not below 1.
    /// Comparison is done only for items that are not already equipped.
    /// </summary>
    private void AddEquipLines(List<DetailLine> lines)
    {
        if ((_itemDesc.StatBoosts == null || _itemDesc.StatBoosts.Length <= 0) &&
            (_itemDesc.AbilityUseCostMultiplier >= 1m))
            return;
        lines.Add(new DetailLine("On Equip:"));
        var equippedItem = _isEquipped
            ? null
            : GetEquippedItemForComparison(_itemDesc);
        // The equipped item's boosts are scaled by the player's quality for the slot this item
        // would use, so both sides are compared after quality scaling.
        var equippedBoosts = equippedItem == null
            ? null
            : BuildStatBoostMap(equippedItem, ForgeState.GetPlayerQuality(FindCurrentClassEquipSlot(_itemDesc)));
        // An empty-slot check happens only when there is no equipped item to compare against.
        var hasEmptyEquipSlot = equippedItem == null && HasEmptyCurrentClassEquipSlot(_itemDesc);
        foreach (StatBoostDesc boost in _itemDesc.StatBoosts ?? [])
        {
            int amount = _quality?.Scale(boost.Amount) ?? boost.Amount;
            uint color = GetEquipStatColor(amount, boost.Stat, equippedBoosts, hasEmptyEquipSlot);
            lines.Add(new DetailLine(FormatSigned(amount) + " " + StatsUtil.FromId(boost.Stat), color));
        }
        if (_itemDesc.AbilityUseCostMultiplier < 1m)
        {
            // For example, a multiplier of 0.85 gives (1 - 0.85) × 100 = 15, shown as "15% reduced
            // ability MP cost".
            decimal reduction = (1m - _itemDesc.AbilityUseCostMultiplier) * 100m;
            lines.Add(new DetailLine($"{reduction:0.#}% reduced ability MP cost", PositiveColor));
        }
    }

    /// <summary>
    /// With a comparison map, a stat the equipped item lacks counts as 0, so +5 against nothing is
    /// shown as better and -2 as worse. Without a map, an empty slot gives PositiveColor and
    /// anything else AbilityColor.
    /// </summary>
    private static uint GetEquipStatColor(
        int amount,
        int stat,
        IReadOnlyDictionary<int, int> equippedBoosts,
        bool hasEmptyEquipSlot)
    {
        if (equippedBoosts != null)
        {
            equippedBoosts.TryGetValue(stat, out int equippedAmount);
            if (amount > equippedAmount)
                return PositiveColor;
            return amount < equippedAmount ? WarningColor : ValueColor;
        }
        if (!hasEmptyEquipSlot)
            return AbilityColor;
        return PositiveColor;
    }

    /// <summary>
    /// Boosts on the same stat are summed; for example, two boosts of 2 and 4 on one stat give 6. A
    /// null item or null boost list gives an empty map.
    /// </summary>
    private static Dictionary<int, int> BuildStatBoostMap(ItemDesc item,
                                                          QualityInfo quality = null)
    {
        Dictionary<int, int> result = [];
        if (item?.StatBoosts == null)
            return result;
        foreach (StatBoostDesc boost in item.StatBoosts)
        {
            result.TryGetValue(boost.Stat, out int amount);
            result[boost.Stat] = amount + (quality?.Scale(boost.Amount) ?? boost.Amount);
        }
        return result;
    }

    /// <summary>
    /// Returns null when there is no local player, the item is consumable, no matching slot is
    /// found, the slot is out of range or empty, or the equipped item's slot type differs.
    /// </summary>
    private static ItemDesc GetEquippedItemForComparison(ItemDesc item)
    {
        Player player = Map.LocalPlayer;
        if (player == null || item == null || IsConsumable(item))
            return null;
        int slot = FindCurrentClassEquipSlot(item);
        if (slot < 0 || slot >= player.Equipment.Length)
            return null;
        ItemDesc equipped = player.Equipment[slot];
        return equipped == null || equipped.SlotType != item.SlotType
            ? null
            : equipped;
    }

    /// <summary>
    /// True only when the item maps to an existing equipment slot of the local player and that slot
    /// is empty.
    /// </summary>
    private static bool HasEmptyCurrentClassEquipSlot(ItemDesc item)
    {
        Player player = Map.LocalPlayer;
        if (player == null || item == null || IsConsumable(item))
            return false;
        int slot = FindCurrentClassEquipSlot(item);
        return slot >= 0 && slot < player.Equipment.Length && player.Equipment[slot] == null;
    }

    private void AddPropertyLines(List<DetailLine> lines)
    {
        if (_itemDesc.FameBonus != 0)
            lines.Add(new DetailLine($"Fame Bonus: {_itemDesc.FameBonus}%", FameBonusColor));
        if (_itemDesc.LootBoost != 0)
        {
            lines.Add(new DetailLine("Loot Boost: " + FormatSigned(_itemDesc.LootBoost) + "%", PositiveColor));
            // Both lines use FormatSigned, so a positive boost shows a "+" and a negative one
            // keeps its minus sign.
            lines.Add(new DetailLine("Increases item drop chance by " + FormatSigned(_itemDesc.LootBoost) + "%.", AbilityColor, true));
        }
        if (_itemDesc.Resurrects)
            lines.Add(new DetailLine("Effect: Resurrects", AbilityColor));
        if (_itemDesc.Backpack)
            lines.Add(new DetailLine("Effect: Unlocks backpack", AbilityColor));
        if (_itemDesc.PotionBelt)
            lines.Add(new DetailLine("Effect: Unlocks potion belt", AbilityColor));
        if (_itemDesc.XpBoost)
            lines.Add(new DetailLine("XP Boost", PositiveColor));
        if (_itemDesc.LDBoosted)
            lines.Add(new DetailLine("Loot Drop Boost", PositiveColor));
        if (_itemDesc.LTBoosted)
            lines.Add(new DetailLine("Loot Tier Boost", PositiveColor));
    }

    /// <summary>
    /// The name prefix is dropped when it is blank or literally "Effect". Whitespace runs are
    /// collapsed before the case-insensitive duplicate check against every line collected so far,
    /// including lines added earlier in this loop.
    /// </summary>
    private void AddEffectInfoLines(List<DetailLine> lines)
    {
        if (_itemDesc.EffectInfos == null || _itemDesc.EffectInfos.Length <= 0)
            return;
        foreach (EffectInfoDesc info in _itemDesc.EffectInfos)
        {
            string description = NormalizeText(info.Description);
            if (string.IsNullOrWhiteSpace(description))
                continue;
            string text = string.IsNullOrWhiteSpace(info.Name) ||
                          string.Equals(info.Name, "Effect", StringComparison.OrdinalIgnoreCase)
                ? description
                : info.Name + ": " + description;
            string normalized = NormalizeText(text);
            bool duplicate = false;
            foreach (DetailLine line in lines)
            {
                if (string.Equals(NormalizeText(line.Text), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
                lines.Add(new DetailLine(text, AbilityColor));
        }
    }

    /// <summary>
    /// The blank spacer added after quality when an enchant exists ends up at the end of the
    /// footer's stat block, and TrimTrailingBlankLines removes it.
    /// </summary>
    private void AddQualityLines(List<DetailLine> lines)
    {
        if (_quality == null)
            return;
        lines.Add(new DetailLine($"Quality: {_quality.Name} ({_quality.Display})",
            _quality.Color, true));
        lines.Add(new DetailLine(BuildQualityDescription(_quality)));
        if (_enchant != null)
            lines.Add(new DetailLine(" ", MutedTextColor));
    }

    private void AddEnchantLines(List<DetailLine> lines)
    {
        if (_enchant == null)
            return;

        // The enchant name uses its own fixed color, shared with the key-modifier heading.
        lines.Add(new DetailLine("Enchantment: " + _enchant.Name, 0xD889AD, true));
        lines.Add(new DetailLine(_enchant.Description));
        // Adds a spacer only when quality lines will follow in the footer.
        if (_quality != null)
            lines.Add(new DetailLine(" "));
    }

    private void AddKeyEnchantLines(List<DetailLine> lines)
    {
        // The loading notice takes priority and suppresses all other key lines.
        if (_keyEnchantLoading)
        {
            lines.Add(new DetailLine("Loading key modifiers...", MutedTextColor));
            return;
        }
        // Details fetched for a different item type are ignored, so stale data is never shown for
        // this item.
        if (_instanceDetails == null || _instanceDetails.ItemType != _itemDesc.ObjectType)
            return;
        if (_instanceDetails.KeyEnchantLevel <= 0)
        {
            // The "not rolled" notice appears only for items that have a CreatePortal activate
            // effect; any other item with level 0 or less shows nothing.
            if (Array.Exists(
                _itemDesc.ActivateEffects ?? [],
                effect => effect.Effect == "CreatePortal"))
                lines.Add(new DetailLine("Key stats not rolled", MutedTextColor));
            return;
        }

        // The format "+0;-0;0" turns 10 into "+10%", -5 into "-5%" and 0 into "0% (unchanged)".
        // When higherIsBetter is false, a negative value gets PositiveColor.
        void Stat(string label, int value, bool higherIsBetter)
        {
            uint color = value == 0
                ? MutedTextColor
                : higherIsBetter ? value > 0 ? PositiveColor : WarningColor
                    : value < 0 ? PositiveColor : WarningColor;
            lines.Add(new DetailLine(
                $"{label}: {value:+0;-0;0}%" + (value == 0 ? " (unchanged)" : ""),
                color));
        }
        Common.Game.KeyEnchantCatalog.Modifiers modifiers = Common.Game.KeyEnchantCatalog.Effect(
            _instanceDetails.KeyEnchantLevel,
            _instanceDetails.KeyEnchantAffix);
        lines.Add(new DetailLine("Key modifiers", 0xD889AD, true));
        Stat("Enemy HP", modifiers.Hp, false);
        Stat("Projectile damage", modifiers.Damage, false);
        Stat("Loot chance", modifiers.Loot, true);
        // This spacer is removed later by TrimTrailingBlankLines if nothing follows it.
        lines.Add(new DetailLine(" ", MutedTextColor));
    }

    /// <summary>
    /// Stat blocks come first, trailing spacers are trimmed, then at most one hint line is added.
    /// Loot-boost items always get the inventory hint, even when showUseHint is false or the item
    /// is equipped.
    /// </summary>
    private List<DetailLine> BuildFooterLines()
    {
        List<DetailLine> lines = [];
        AddKeyEnchantLines(lines);
        AddEnchantLines(lines);
        AddQualityLines(lines);
        TrimTrailingBlankLines(lines);

        if (_itemDesc.LootBoost > 0)
        {
            lines.Add(new DetailLine("Keep in inventory to receive this boost"));
            return lines;
        }
        if (!_showUseHint || _isEquipped)
            return lines;
        if (!IsConsumable(_itemDesc))
        {
            // Non-consumables get either the equip hint or a warning, depending on
            // CanCurrentClassEquip.
            lines.Add(CanCurrentClassEquip(_itemDesc)
                ? new DetailLine("Double-Click to equip")
                : new DetailLine("Not usable by your class", WarningColor));
        }
        else
        {
            lines.Add(new DetailLine("Double-Click to use"));
        }
        return lines;
    }

    /// <summary>
    /// Removes only trailing whitespace-only lines; blank lines between blocks are kept.
    /// </summary>
    private static void TrimTrailingBlankLines(List<DetailLine> lines)
    {
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1].Text))
            lines.RemoveAt(lines.Count - 1);
    }

    /// <summary>
    /// Maps quality stat positions 0–7 to display names; any other index falls back to "Stat".
    /// </summary>
    private static string QualityStatName(int index) => index switch
    {
        0 => "Max HP",
        1 => "Max MP",
        2 => "Attack",
        3 => "Defense",
        4 => "Speed",
        5 => "Vitality",
        6 => "Wisdom",
        7 => "Dexterity",
        _ => "Stat"
    };

    private static string GetTooltipTitle(ItemDesc item)
    {
        return GetDisplayName(item);
    }

    /// <summary>
    /// Estimates wrapped height by summing glyph advances and kerning, both scaled by font size.
    /// Wrapping happens per character, not at word boundaries; '\r' is skipped, '\n' forces a new
    /// line, and glyphs missing from the font add no width.
    /// </summary>
    private static int EstimateTextHeight(string text, int fontSize, FontType fontType, int maxWidth)
    {
        BitmapFont font = UiRender.GetFont(fontType);
        // The line height is at least 1 pixel; for example, a LineHeight of 1.2 at size 18 gives
        // ceil(21.6) = 22.
        int lineHeight = Math.Max(1, (int)Math.Ceiling(font.LineHeight * fontSize));
        int lines = 1;
        float lineWidth = 0;
        char previous = '\0';
        string value = text ?? "";

        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            if (character == '\r')
                continue;
            if (character == '\n')
            {
                lines++;
                lineWidth = 0;
                previous = '\0';
                continue;
            }
            if (!font.Glyphs.TryGetValue(character, out var glyph))
                continue;

            float width = glyph.Advance * fontSize;
            if (previous != '\0' && font.Kernings.TryGetValue((previous, character), out float kerning))
                width += kerning * fontSize;

            // A glyph that would reach maxWidth starts a new line, but never on an empty line, so
            // a single over-wide glyph still counts toward one line. A maxWidth of 0 or less
            // disables wrapping.
            if (maxWidth > 0 && lineWidth > 0 && lineWidth + width >= maxWidth)
            {
                lines++;
                lineWidth = 0;
            }

            lineWidth += width;
            previous = character;
        }

        return lines * lineHeight;
    }

    /// <summary>
    /// Lists the non-zero stats in index order; for example, [10, 0, 2] gives "+10 Max HP, +2
    /// Attack". A null quality or null stats give an empty string.
    /// </summary>
    private static string BuildQualityBonusText(QualityInfo quality)
    {
        if (quality?.Stats == null)
            return "";

        List<string> parts = [];
        for (int i = 0; i < quality.Stats.Length; i++)
        {
            int value = quality.Stats[i];
            if (value != 0)
                parts.Add($"{FormatSigned(value)} {QualityStatName(i)}");
        }
        return string.Join(", ", parts);
    }

    private static string BuildQualityDescription(QualityInfo quality) =>
        $"{quality.Display} equipment bonuses, damage and healing. Does not affect character base stats.";

    /// <summary>
    /// Short forms of the same positions used by QualityStatName; any other index gives "STAT".
    /// </summary>
    private static string QualityStatShortName(int index) => index switch
    {
        0 => "HP",
        1 => "MP",
        2 => "ATT",
        3 => "DEF",
        4 => "SPD",
        5 => "VIT",
        6 => "WIS",
        7 => "DEX",
        _ => "STAT"
    };

    /// <summary>
    /// Collects the non-zero details in a fixed order and joins them with " | ". For example,
    /// amount 50 with a stat, DurationSec 4 and Radius 3.5 give "+50 &lt;stat name&gt; | 4s |
    /// radius 3.5".
    /// </summary>
    private string FormatActivate(ActivateEffectDesc effect)
    {
        List<string> parts = [];
        int amount = effect.Amount;
        // Quality scales the amount only for HealNova, and for StatBoostAura when its Stats value
        // is 21.
        if (effect.Effect == "HealNova" ||
            (effect.Effect == "StatBoostAura" &&
             effect.Stats == 21))
            amount = _quality?.Scale(amount) ?? amount;
        if (amount != 0)
            parts.Add(effect.HasStat ? FormatSigned(amount) + " " + StatsUtil.FromId(effect.Stats) : FormatSigned(amount));
        if (effect.TotalDamage != 0)
            parts.Add($"{_quality?.Scale(effect.TotalDamage) ?? effect.TotalDamage} damage");
        // The condition is treated as absent when its underlying byte value is 0; otherwise its
        // enum name is split into words.
        if ((byte)effect.ConditionEffect != 0)
            parts.Add(SplitWords(effect.ConditionEffect.ToString()));
        if (effect.EffectDuration > 0)
            parts.Add(FormatSeconds(effect.EffectDuration));
        if (effect.DurationSec > 0)
            parts.Add(FormatSeconds(effect.DurationSec));
        if (effect.Radius > 0)
            parts.Add("radius " + FormatNumber(effect.Radius));
        if (effect.Range > 0)
            parts.Add("range " + FormatNumber(effect.Range));
        if (effect.MaximumDistance > 0)
            parts.Add("max distance " + FormatNumber(effect.MaximumDistance));
        if (effect.MaxTargets > 0)
            parts.Add($"{effect.MaxTargets} targets");
        if (!string.IsNullOrWhiteSpace(effect.ObjectId))
            parts.Add(effect.ObjectId);
        // AddUseLines compares against this exact placeholder string.
        return parts.Count == 0 ? "Activated on use" : string.Join(" | ", parts);
    }

    private static string GetDisplayName(ItemDesc item)
    {
        if (!string.IsNullOrWhiteSpace(item.DisplayName))
            return item.DisplayName;
        return item.ObjectId;
    }

    /// <summary>
    /// The consumable check runs first, so a consumable with custom rarity still shows "USE". A
    /// negative tier shows no tier text.
    /// </summary>
    private static string GetTierText(ItemDesc item)
    {
        if (IsConsumable(item))
            return "USE";
        if (item.HasCustomRarity)
            return item.RarityPrefix;
        return item.Tier < 0 ? "" : $"T{item.Tier}";
    }

    /// <summary>
    /// Precedence is potion frame color, then consumable, then custom rarity color, then tier: 10
    /// and above get one color, 6–9 another, and lower or negative tiers the default.
    /// </summary>
    private static uint GetAccentColor(ItemDesc item)
    {
        if (TryGetPotionFrameColor(item, out uint potionColor))
            return potionColor;
        if (IsConsumable(item))
            return 0x68E394;
        if (item.HasCustomRarity)
            return item.RarityColor;
        if (item.Tier < 0)
            return 0xD7DEE7;
        return item.Tier >= 10 ? 0xFFD166u : item.Tier >= 6 ? 0x70C7FFu : 0xD7DEE7u;
    }

    /// <summary>
    /// Always returns exactly three colors, so SampleGradient can blend through them; potions and
    /// ordinary items repeat one color and therefore show a constant border.
    /// </summary>
    private static uint[] GetBorderColors(ItemDesc item)
    {
        if (TryGetPotionFrameColor(item, out uint potionColor))
            return [potionColor, potionColor, potionColor];
        if (item.HasCustomRarity && ItemRarityVisual.TryGet(item.Rarity, out ItemRarityVisual visual))
            return [visual.GradientStart, visual.GradientMiddle, visual.GradientEnd];
        return [ValueColor, ValueColor, ValueColor];
    }

    /// <summary>
    /// Only the two pairs of object types below qualify, and only when the effect name matches
    /// (ignoring case). The Amount value is shown as a percentage.
    /// </summary>
    private static bool TryGetRecoveryPotionLine(ItemDesc item,
                                                 ActivateEffectDesc effect,
                                                 out string line)
    {
        line = null;
        if ((item.ObjectType == 2594 || item.ObjectType == 2795) &&
            string.Equals(effect.Effect, "Heal", StringComparison.OrdinalIgnoreCase))
        {
            line = $"Restores {effect.Amount}% of maximum health.";
            return true;
        }
        if ((item.ObjectType == 2595 || item.ObjectType == 2796) &&
            string.Equals(effect.Effect, "Magic", StringComparison.OrdinalIgnoreCase))
        {
            line = $"Restores {effect.Amount}% of maximum magic.";
            return true;
        }
        return false;
    }

    private static bool TryGetPotionFrameColor(ItemDesc item, out uint color)
    {
        color = 0;
        // A null item or a non-potion reports no frame color. Every potion gets one, falling back
        // to the default consumable color.
        if (item?.Potion != true)
            return false;
        if (item.ObjectType == 2594 || item.ObjectType == 2795)
        {
            color = 0xD84242;
            return true;
        }
        if (item.ObjectType == 2595 || item.ObjectType == 2796)
        {
            color = 0x2E8FE8;
            return true;
        }

        // Only the first IncrementStat effect that has a stat decides the color; later effects are
        // not examined.
        foreach (ActivateEffectDesc effect in item.ActivateEffects ?? [])
        {
            if (!string.Equals(effect.Effect, "IncrementStat", StringComparison.OrdinalIgnoreCase) ||
                !effect.HasStat)
                continue;

            color = effect.Stats switch
            {
                0 => 0x2EAFB5,
                3 => 0xC2A42C,
                20 => 0xB731C4,
                21 => 0x565555,
                22 => 0x2BB05D,
                23 or 26 => 0xB91621,
                24 or 27 => 0x3D6FD9,
                25 or 28 => 0xE34418,
                _ => 0x68E394
            };
            return true;
        }

        color = 0x68E394;
        return true;
    }

    /// <summary>
    /// The drift cycles from 0 to 1 over 2600 ms, and only for custom rarity. At 1300 ms into a
    /// cycle the drift is 0.5, which gives the halfway blend between the second and third gradient
    /// colors.
    /// </summary>
    private void UpdateAnimatedBorder()
    {
        if (_borderSegments.Count == 0)
            return;
        uint[] colors = GetBorderColors(_itemDesc);
        float drift = _itemDesc.HasCustomRarity
            ? Environment.TickCount64 % 2600 / 2600.0f
            : 0.0f;
        for (int i = 0; i < _borderSegments.Count; i++)
        {
            // The modulo keeps each segment's sample inside [0, 1) once the drift is added.
            float sample = (_borderSegments[i].Position + drift) % 1.0f;
            _borderSegments[i].Segment.SetColor(SampleGradient(colors, sample));
        }
    }

    /// <summary>
    /// A looping three-stop gradient: each third blends one stop into the next, and the last third
    /// blends back into the first, so t near 1 meets t = 0 without a jump.
    /// </summary>
    private static uint SampleGradient(uint[] colors, float t)
    {
        if (colors.Length < 3)
            return colors.Length == 0 ? ValueColor : colors[0];
        if (t < 1f / 3f)
            return LerpColor(colors[0], colors[1], t * 3f);
        if (t < 2f / 3f)
            return LerpColor(colors[1], colors[2], (t - 1f / 3f) * 3f);
        return LerpColor(colors[2], colors[0], (t - 2f / 3f) * 3f);
    }

    /// <summary>
    /// t is clamped first, then each channel is blended and rounded separately. For example,
    /// 0x000000 to 0xFF0000 at 0.5 gives a red channel of round(127.5) = 128, so 0x800000.
    /// </summary>
    private static uint LerpColor(uint a, uint b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        int aR = (int)(a >> 16) & 0xFF;
        int aG = (int)(a >> 8) & 0xFF;
        int aB = (int)a & 0xFF;
        int bR = (int)(b >> 16) & 0xFF;
        int bG = (int)(b >> 8) & 0xFF;
        int bB = (int)b & 0xFF;
        uint r = (uint)Math.Round(aR + (bR - aR) * t);
        uint g = (uint)Math.Round(aG + (bG - aG) * t);
        uint bl = (uint)Math.Round(aB + (bB - aB) * t);
        return (r << 16) | (g << 8) | bl;
    }

    /// <summary>
    /// Builds rings from distance 5 inward; each ring holds the integer offsets whose length lies
    /// in (distance - 1, distance]. Distance 1 yields the four direct neighbors, and distance 2 the
    /// four diagonals (√2) and four offsets of 2.
    /// </summary>
    private static (int OffsetX, int OffsetY, float Opacity)[] BuildRarityAuraOffsets()
    {
        List<(int OffsetX, int OffsetY, float Opacity)> offsets = [];
        // Outer, fainter rings come first, so the stronger inner copies are added later and drawn
        // on top of them.
        for (int distance = 5; distance >= 1; distance--)
        {
            float opacity = distance switch
            {
                5 => 0.06f,
                4 => 0.08f,
                3 => 0.11f,
                2 => 0.16f,
                _ => 0.22f
            };
            for (int offsetX = -distance; offsetX <= distance; offsetX++)
            {
                for (int offsetY = -distance; offsetY <= distance; offsetY++)
                {
                    if (offsetX == 0 && offsetY == 0)
                        continue;
                    double center = Math.Sqrt((offsetX * offsetX) + (offsetY * offsetY));
                    if (center > distance || center <= distance - 1)
                        continue;
                    offsets.Add((offsetX, offsetY, opacity));
                }
            }
        }
        return [.. offsets];
    }

    /// <summary>
    /// Splits a 0xRRGGBB value into its three byte channels; any bits above bit 23 are dropped.
    /// </summary>
    private static (byte R, byte G, byte B) SplitColor(uint color)
    {
        return (
            (byte)((color >> 16) & 0xFF),
            (byte)((color >> 8) & 0xFF),
            (byte)(color & 0xFF));
    }

    /// <summary>
    /// Any slot type not listed falls back to "Equipment".
    /// </summary>
    private static string GetCategoryName(ItemDesc item)
    {
        return item.SlotType switch
        {
            ItemSlotType.Sword => "Sword",
            ItemSlotType.Dagger => "Dagger",
            ItemSlotType.Bow => "Bow",
            ItemSlotType.Tome => "Tome",
            ItemSlotType.Shield => "Shield",
            ItemSlotType.Leather => "Leather armor",
            ItemSlotType.Heavy => "Heavy armor",
            ItemSlotType.Wand => "Wand",
            ItemSlotType.Ring => "Ring",
            ItemSlotType.Potion => "Consumable",
            ItemSlotType.Spell => "Spell",
            ItemSlotType.Seal => "Seal",
            ItemSlotType.Cloak => "Cloak",
            ItemSlotType.Robe => "Robe",
            ItemSlotType.Quiver => "Quiver",
            ItemSlotType.Helm => "Helm",
            ItemSlotType.Staff => "Staff",
            ItemSlotType.Poison => "Poison",
            ItemSlotType.Skull => "Skull",
            ItemSlotType.Trap => "Trap",
            ItemSlotType.Orb => "Orb",
            ItemSlotType.Prism => "Prism",
            ItemSlotType.Scepter => "Scepter",
            ItemSlotType.Katana => "Katana",
            ItemSlotType.Shuriken => "Shuriken",
            ItemSlotType.Wakizashi => "Wakizashi",
            ItemSlotType.Lute => "Lute",
            _ => "Equipment"
        };
    }

    /// <summary>
    /// Returns true when there is no local player, no item or an ObjectType of 0. Otherwise it
    /// resolves class usage against only the local player's class properties.
    /// </summary>
    private static bool CanCurrentClassEquip(ItemDesc item)
    {
        if (Map.LocalPlayer == null || item == null || item.ObjectType == 0)
            return true;
        return ItemClassUsage.Resolve(item, [Map.LocalPlayer.Properties]).Classes.Length != 0;
    }

    /// <summary>
    /// Returns the first of the player's slots whose type matches the item. Slot type 29 searches
    /// from index 20 up to Player.PlayerSlots; every other type checks only the first 4 slots. Both
    /// are capped by the number of slot types; -1 means no match.
    /// </summary>
    private static int FindCurrentClassEquipSlot(ItemDesc item)
    {
        Player player = Map.LocalPlayer;
        if (player == null || item == null)
            return -1;

        var slotTypes = player.Properties.SlotTypes;
        int equipmentSlotCount = item.SlotType == 29 ? Player.PlayerSlots : 4;
        int count = Math.Min(equipmentSlotCount, slotTypes.Count);
        int start = item.SlotType == 29 ? 20 : 0;
        for (int i = start; i < count; i++)
        {
            if (slotTypes[i] == item.SlotType)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Either the consumable flag or the Potion slot type makes an item consumable.
    /// </summary>
    private static bool IsConsumable(ItemDesc item)
        => item.Consumable || item.SlotType == ItemSlotType.Potion;

    /// <summary>
    /// The same 16 slot types that get non-empty lists from GetAbilityPurposeLines.
    /// </summary>
    private static bool IsAbility(ItemDesc item) => item.SlotType switch
    {
        ItemSlotType.Tome or
        ItemSlotType.Shield or
        ItemSlotType.Spell or
        ItemSlotType.Seal or
        ItemSlotType.Cloak or
        ItemSlotType.Quiver or
        ItemSlotType.Helm or
        ItemSlotType.Poison or
        ItemSlotType.Skull or
        ItemSlotType.Trap or
        ItemSlotType.Orb or
        ItemSlotType.Prism or
        ItemSlotType.Scepter or
        ItemSlotType.Shuriken or
        ItemSlotType.Wakizashi or
        ItemSlotType.Lute => true,
        _ => false
    };

    /// <summary>
    /// Collapses runs of spaces, tabs and line breaks into single spaces; for example, "a \n  b"
    /// becomes "a b". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : string.Join(" ", value.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
    }

    private static string FormatSeconds(float seconds)
        => FormatNumber(seconds) + "s";

    /// <summary>
    /// Only positive values get a '+'; for example, 5 gives "+5", -3 gives "-3" and 0 gives "0".
    /// </summary>
    private static string FormatSigned(int value) => value > 0
        ? $"+{value}"
        : value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds first, then formats with the invariant culture; "0.#" drops a trailing zero. For
    /// example, 3.46 gives "3.5" and 2.0 gives "2", and with 0 places 114.6 gives "115".
    /// </summary>
    private static string FormatNumber(float value, int decimalPlaces = 1)
    {
        float rounded = MathF.Round(value, decimalPlaces);
        string format = decimalPlaces == 0 ? "0" : "0.#";
        return rounded.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Inserts a space before each uppercase letter that does not follow whitespace. "HealNova"
    /// becomes "Heal Nova", and a run of capitals is split letter by letter.
    /// </summary>
    private static string SplitWords(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";
        StringBuilder builder = new(value.Length + 8);
        for (int i = 0; i < value.Length; i++)
        {
            char current = value[i];
            if (i > 0 && char.IsUpper(current) && !char.IsWhiteSpace(value[i - 1]))
                builder.Append(' ');
            builder.Append(current);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The default maxWidth is the full tooltip width, and every text gets a 1-pixel black outline
    /// unless overridden.
    /// </summary>
    private static TextConfig SimpleConfig(string text = "", int size = 12,
                                           FontType type = FontType.DEFAULT,
                                           uint color = 0xFFFFFF, uint outline = 0x000000,
                                           float thickness = 1f,
                                           int maxWidth = DefaultTooltipWidth) => new()
    {
        FontSize = size,
        FontType = type,
        Text = text,
        Color = color,
        OutlineColor = outline,
        OutlineThickness = thickness,
        MaxWidth = maxWidth
    };

    /// <summary>
    /// 16-point line wrapped to the content width; the cursor advances by its height plus a
    /// 10-pixel gap.
    /// </summary>
    private void AddHistoryLine(string text, uint color = ValueColor)
    {
        var line = new SimpleText(SimpleConfig(text, 16, color: color, maxWidth: ToolWidth - ContentPadding * 2))
        {
            X = ContentPadding,
            Y = _cursorY
        };
        AddChild(line);
        _cursorY += line.Height + 10;
    }
}
