/*
 * Draws an exaltation screen from the static ExaltationState: a summary panel on the left, a
 * clipped and scrollable list of arena rows in the center, and a detail pane for the selected
 * arena on the right. Each frame the window compares ExaltationState.Version with the version it
 * last drew. When they differ, Refresh removes every child of _content and rebuilds all three
 * panels. Clicking a row changes _selectedArenaId and rebuilds the same way. Scrolling keeps
 * _arenaScrollOffset across rebuilds and, between rebuilds, moves only the list sprite and the
 * thumb, whether driven by the wheel over the viewport or bar or by dragging the thumb.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;

namespace RenlaLio.Game.Components.Exaltations;

/// <summary>
/// RotMG-style Exaltations page with the left stats panel, centered arena tier
/// list, and selected-tier detail pane sharing one scaled layout rectangle.
/// </summary>
public sealed class ExaltationWindow : Sprite
{
    /// <summary>
    /// Every layout constant is in the window's own unscaled space; ScreenYToWindowY maps pointer
    /// positions into that space by undoing the window's Y and Scale.Y.
    /// </summary>
    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    private const int LeftX = 24;
    private const int LeftY = 94;
    private const int LeftWidth = 224;
    private const int CenterX = 268;
    private const int CenterY = 94;
    private const int CenterWidth = 676;
    private const int RightX = 964;
    private const int RightY = 94;
    private const int RightWidth = 292;
    private const int MainHeight = 586;
    private const int RowHeight = 96;
    /// <summary>
    /// A stride of 102 over a row height of 96 leaves a 6-unit gap between rows.
    /// </summary>
    private const int RowStride = 102;
    private const int MilestoneSize = 56;
    /// <summary>
    /// The viewport starts 10 right of and 56 below the center panel's corner. Its bottom, at 150 +
    /// 516 = 666, stays inside the panel's bottom at 94 + 586 = 680.
    /// </summary>
    private const int ArenaViewportX = 278;
    private const int ArenaViewportY = 150;
    private const int ArenaViewportWidth = 646;
    private const int ArenaViewportHeight = 516;
    private const int ArenaRowInsetX = 2;
    private const int ArenaRowWidth = 640;
    /// <summary>
    /// 924 is ArenaViewportX + ArenaViewportWidth, so the 10-wide bar sits flush against the
    /// viewport's right edge and ends at 934, inside the center panel.
    /// </summary>
    private const int ArenaScrollX = 924;
    private const int ArenaScrollWidth = 10;
    /// <summary>
    /// Each wheel event moves the list by this amount whatever the delta's size, because
    /// OnArenaListScroll uses only the sign.
    /// </summary>
    private const int ArenaScrollStep = 54;

    private readonly Action _close;
    private readonly Sprite _content = new();
    private Sprite? _arenaListContent;
    private Sprite? _arenaScrollThumb;
    /// <summary>
    /// Lives outside the rebuilt children, so the scroll position survives Refresh; AddArenaList
    /// clamps it again against the new maximum.
    /// </summary>
    private int _arenaScrollOffset;
    /// <summary>
    /// Distance from the thumb's top to the point where it was grabbed, so the thumb does not jump
    /// its top to the pointer when a drag starts.
    /// </summary>
    private int _arenaScrollDragOffset;
    private int _arenaListMaxScroll;
    private int _arenaListContentHeight;
    /// <summary>
    /// Refresh replaces this with the first arena's Id when no arena has this Id.
    /// </summary>
    private string _selectedArenaId = "Beach";
    /// <summary>
    /// Last ExaltationState.Version that was drawn; -1 differs from any version before the first
    /// Refresh.
    /// </summary>
    private int _seenVersion = -1;

    private static readonly ColorTransform ExaltFrameTint = new(0.78f, 0.34f, 1f, 1f);
    private static readonly ColorTransform PanelTint = CompactInventoryPanel.PanelAssetTint;
    private static readonly ColorTransform PanelDimTint = CompactInventoryPanel.PanelAssetDimTint;
    /// <summary>
    /// Used for the selected row and also for every reached milestone node and reward row.
    /// </summary>
    private static readonly ColorTransform SelectedTint = new(0.78f, 0.54f, 1.05f, 1f);

    public ExaltationWindow(Action close)
    {
        _close = close;
        MouseEnabled = true;
        GameWindowStyle.AddWindowChrome(this, "Exaltations", _close, ExaltFrameTint);
        AddChild(_content);
        // Polling each frame picks up state changes without subscribing to ExaltationState.
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        // A drag leaves listeners on Stage until release; removal from stage drops them if the
        // window goes away mid-drag.
        AddEventListener(Event.RemovedFromStage, OnRemoved);
        Refresh();
    }

    public void Layout(int contentWidth, int screenHeight)
    {
        // Positioning and sizing are left entirely to GameWindowStyle.
        GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);
    }

    private void OnFrameEnter()
    {
        // A version check alone, so frames without a state change cost no rebuild.
        if (_seenVersion != ExaltationState.Version)
            Refresh();
    }

    private void OnRemoved()
    {
        // Stage may already be null here, so the removals are null-conditional; they pass the same
        // handler and flag as the registrations in OnArenaScrollThumbDown.
        Stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnArenaScrollThumbUp, true);
        Stage?.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnArenaScrollThumbMove, true);
    }

    /// <summary>
    /// Records the version first, then throws away every child and rebuilds. Selection and scroll
    /// position therefore must live in fields, not in the children.
    /// </summary>
    private void Refresh()
    {
        _seenVersion = ExaltationState.Version;
        Clear(_content);

        var arenas = ExaltationState.Arenas;
        // Example: if the list lacks an arena with Id "Beach", selection moves to arenas[0]. With
        // an empty list the Id is left unchanged.
        if (arenas.Count > 0 && arenas.All(arena => arena.Id != _selectedArenaId))
            _selectedArenaId = arenas[0].Id;
        // With an empty arena list this yields null, and the detail pane is left out.
        var selected = arenas.FirstOrDefault(arena => arena.Id == _selectedArenaId) ?? arenas.FirstOrDefault();

        // Centered on the unscaled panel width, at x = 640.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"{ExaltationState.ClassName} Exaltations - shared by every {ExaltationState.ClassName} character",
            X = PanelWidth / 2,
            Y = 76,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xD6D6D6,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));

        // AddArenaList receives selected even when it is null, and it reads selected.Id only
        // inside its row loop, which runs no times for an empty list.
        AddOverviewPanel(arenas);
        AddArenaList(arenas, selected);
        if (selected != null) AddSelectedPanel(selected);
    }

    private void AddOverviewPanel(IReadOnlyList<ArenaExaltationInfo> arenas)
    {
        AddPanelFrame(_content, LeftX, LeftY, LeftWidth, MainHeight, PanelTint);
        AddSectionTitle(_content, ExaltationState.ClassName.ToUpperInvariant(), LeftX, LeftY + 18, LeftWidth);

        // An arena counts as completed once HighestWave reaches 25, whatever its Thresholds hold.
        var unlockedArenaCount = arenas.Count(arena => arena.HighestWave >= 25);
        var totalUnlockedMilestones = CountUnlockedMilestones(arenas);
        AddOverviewStat("ARENAS COMPLETED", $"{unlockedArenaCount} / {arenas.Count}", 0xFFE36A, 166);
        // The denominator is five per arena, the same cap the rows and the reward list use when
        // drawing thresholds.
        AddOverviewStat("MILESTONES UNLOCKED", $"{totalUnlockedMilestones} / {arenas.Count * 5}", 0xC985FF, 230);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Void Entity kills: {ExaltationState.VoidEntityKills}",
            X = LeftX + LeftWidth / 2,
            Y = 296,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = 0xCFCFCF,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));

        AddSectionTitle(_content, "PERMANENT BONUSES", LeftX, 324, LeftWidth);
        // Eight stats laid out in two columns: index i goes to column i % 2 and row i / 2.
        // Example: DEX at index 5 lands in column 1 at x = 24 + 20 + 98 = 142 and row 2 at y = 368
        // + 68 = 436.
        var statRows = GetStatRows(arenas).ToArray();
        for (var i = 0; i < statRows.Length; i++)
        {
            var column = i % 2;
            var rowIndex = i / 2;
            AddBonusRow(statRows[i].Stat, statRows[i].Value, statRows[i].Color,
                LeftX + 20 + column * 98, 368 + rowIndex * 34, 86);
        }

        AddSectionTitle(_content, "OVERALL COMPLETION", LeftX, 524, LeftWidth);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"{totalUnlockedMilestones} / {arenas.Count * 5}",
            X = LeftX + LeftWidth / 2,
            Y = 570,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
        // The zero-arena case returns 0 instead of dividing by zero. Example: 7 milestones over 4
        // arenas gives 7 / 20 = 0.35, and on a bar 168 wide the fill is round(58.8) = 59.
        AddProgressBar(_content, LeftX + 28, 610, LeftWidth - 56, 18,
            arenas.Count == 0 ? 0 : totalUnlockedMilestones / (float)(arenas.Count * 5), 0x8A2BE2);
    }

    /// <summary>
    /// Dim frame 184 wide and 56 high at the given y, with the label near its left and the value
    /// centered under it.
    /// </summary>
    private void AddOverviewStat(string label, string value, uint color, int y)
    {
        AddPanelFrame(_content, LeftX + 20, y, LeftWidth - 40, MilestoneSize, PanelDimTint);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = label,
            X = LeftX + 42,
            Y = y + 12,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xCFCFCF,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = value,
            X = LeftX + LeftWidth / 2,
            Y = y + 30,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = color,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
    }

    /// <summary>
    /// The stat name is left-aligned at x and the percent is right-anchored at x + width, so the
    /// values in each column line up on the right.
    /// </summary>
    private void AddBonusRow(string stat, int value, uint color, int x, int y, int width)
    {
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = stat,
            X = x,
            Y = y,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"+{value}%",
            X = x + width,
            Y = y,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = color,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
    }

    /// <summary>
    /// Rows live in _arenaListContent inside a clipping container; scrolling moves that sprite up
    /// by the offset, and the container hides whatever falls outside it.
    /// </summary>
    private void AddArenaList(IReadOnlyList<ArenaExaltationInfo> arenas, ArenaExaltationInfo selected)
    {
        AddPanelFrame(_content, CenterX, CenterY, CenterWidth, MainHeight, PanelTint);
        AddColumnHeader("ARENA", CenterX + 34, CenterY + 18);
        AddColumnHeader("PERMANENT BONUS & PROGRESS", CenterX + 236, CenterY + 18);
        AddColumnHeader("MILESTONES (WAVES)", CenterX + 486, CenterY + 18);

        _arenaListContentHeight = GetArenaListContentHeight(arenas.Count);
        // Example: 8 arenas give content 7 * 102 + 96 = 810, so the maximum scroll is 810 - 516 =
        // 294. Five arenas give 504, the maximum is 0, and no scrollbar is drawn.
        _arenaListMaxScroll = Math.Max(0, _arenaListContentHeight - ArenaViewportHeight);
        // The saved offset may exceed a smaller maximum if the arena count dropped since the last
        // rebuild.
        _arenaScrollOffset = Math.Clamp(_arenaScrollOffset, 0, _arenaListMaxScroll);

        var viewport = new Container(new ContainerConfig
        {
            X = ArenaViewportX,
            Y = ArenaViewportY,
            Width = ArenaViewportWidth,
            Height = ArenaViewportHeight,
            EnableClip = true
        });
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnArenaListScroll);
        // A transparent, mouse-enabled rectangle spanning the whole viewport gives it a hit target
        // in row gaps and below the last row.
        viewport.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = ArenaViewportWidth,
            Height = ArenaViewportHeight,
            Alpha = 0,
            MouseEnabled = true
        }));
        _content.AddChild(viewport);

        // Starting at -offset keeps the list where it was before the rebuild.
        _arenaListContent = new Sprite { Y = -_arenaScrollOffset };
        viewport.AddChild(_arenaListContent);

        for (var i = 0; i < arenas.Count; i++)
            AddArenaRow(_arenaListContent, arenas[i], selected.Id == arenas[i].Id, ArenaRowInsetX, i * RowStride);

        AddArenaScrollBar();
    }

    private void AddArenaRow(Sprite parent, ArenaExaltationInfo arena, bool selected, int x, int y)
    {
        // The click target is added after the frame and before the badge and texts.
        AddPanelFrame(parent, x, y, ArenaRowWidth, RowHeight, selected ? SelectedTint : PanelTint);
        var hitArea = new ColorRect(new ColorRectConfig
        {
            X = x,
            Y = y,
            Width = ArenaRowWidth,
            Height = RowHeight,
            Alpha = 0,
            MouseEnabled = true
        });
        // The click sets the selection and runs a full Refresh, which also discards this row and
        // its handler.
        hitArea.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
        {
            _selectedArenaId = arena.Id;
            Refresh();
        });
        parent.AddChild(hitArea);

        // Badge 64 square on the left, a text column from x + 96 up to 190 wide, and milestones
        // from x + 300.
        AddArenaBadge(parent, arena, x + 18, y + 16, 64);
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = arena.Name,
            X = x + 96,
            Y = y + 18,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            MaxWidth = 190,
            OutlineThickness = 1
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = arena.Stat + " Bonus",
            X = x + 96,
            Y = y + 46,
            FontSize = 15,
            FontType = FontType.Bold,
            Color = StatColor(arena.Stat),
            MaxWidth = 190,
            OutlineThickness = 1
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Highest Wave: {arena.HighestWave}",
            X = x + 96,
            Y = y + 68,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            MaxWidth = 190,
            OutlineThickness = 1
        }));

        var milestoneX = x + 300;
        // At most five nodes, 68 apart. The last starts at x + 572 and ends at x + 628, inside the
        // 640-wide row.
        for (var t = 0; t < arena.Thresholds.Length && t < 5; t++)
            AddMilestoneNode(parent, arena, arena.Thresholds[t], milestoneX + t * 68, y + 20, selected);
    }

    private void AddMilestoneNode(Sprite parent, ArenaExaltationInfo arena, int threshold, int x, int y, bool selected)
    {
        var done = arena.HighestWave >= threshold;
        // The next-milestone highlight appears only on the selected row, and only on the first
        // threshold not yet reached.
        var next = selected && threshold == NextMilestone(arena);
        AddPanelFrame(parent, x, y, MilestoneSize, MilestoneSize, done ? SelectedTint : PanelDimTint);
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = threshold.ToString(),
            X = x + MilestoneSize / 2,
            Y = y + 9,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = done ? 0xFFFFFF : next ? 0xFFE36A : 0xAFAFAF,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = $"+{PercentForThreshold(threshold)}%",
            X = x + MilestoneSize / 2,
            Y = y + 34,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = done ? StatColor(arena.Stat) : 0x999999,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
    }

    private void AddArenaScrollBar()
    {
        // Cleared first so the thumb handlers return early while the list fits and no bar exists.
        _arenaScrollThumb = null;
        if (_arenaListMaxScroll <= 0) return;

        var bar = new Sprite
        {
            X = ArenaScrollX,
            Y = ArenaViewportY,
            MouseEnabled = true
        };
        bar.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = ArenaScrollWidth,
            Height = ArenaViewportHeight,
            Color = 0x242424,
            Alpha = 0.9f,
            MouseEnabled = true
        }));
        bar.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnArenaListScroll);

        // The thumb is sized by the visible share of the content, at least 28 tall. Example: with
        // 810 of content, 516 * (516 / 810) = 328.7 truncates to 328, leaving a range of 188; an
        // offset of 147 of 294 places the thumb at 94.
        var thumbHeight = Math.Clamp((int)(ArenaViewportHeight * (ArenaViewportHeight / (float)_arenaListContentHeight)),
            28, ArenaViewportHeight);
        // At least 1, so the range never reaches zero when the thumb fills the track.
        var thumbRange = Math.Max(1, ArenaViewportHeight - thumbHeight);
        var thumbY = (int)Math.Round(_arenaScrollOffset / (float)_arenaListMaxScroll * thumbRange);
        _arenaScrollThumb = new ColorRect(new ColorRectConfig
        {
            Y = thumbY,
            Width = ArenaScrollWidth,
            Height = thumbHeight,
            Color = 0x9A9A9A,
            Alpha = 1f,
            MouseEnabled = true
        });
        _arenaScrollThumb.AddEventListener<MouseEvent>(MouseEvent.LeftDown, OnArenaScrollThumbDown);
        bar.AddChild(_arenaScrollThumb);
        _content.AddChild(bar);
    }

    private void OnArenaListScroll(MouseEvent args)
    {
        if (_arenaListMaxScroll <= 0) return;
        // Positive deltas lower the offset, moving toward the top of the list. Example: offset 100
        // with delta 1 becomes 46.
        SetArenaScrollOffset(_arenaScrollOffset - Math.Sign(args.Delta) * ArenaScrollStep);
        // Stops the wheel event here so it goes no further once the list has handled it.
        args.StopImmediatePropagation();
    }

    private void OnArenaScrollThumbDown(MouseEvent args)
    {
        if (_arenaScrollThumb == null) return;
        // Move and release are watched on Stage, not the thumb, so the drag keeps tracking after
        // the pointer leaves the thumb.
        Stage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnArenaScrollThumbUp, true);
        Stage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnArenaScrollThumbMove, true);
        // Example: a press at window Y 250 on a thumb at 60 gives an offset of 250 - 150 - 60 =
        // 40.
        _arenaScrollDragOffset = ScreenYToWindowY(args.Coords.Y) - ArenaViewportY - _arenaScrollThumb.Y;
        args.StopImmediatePropagation();
    }

    private void OnArenaScrollThumbUp(MouseEvent args)
    {
        args.StopImmediatePropagation();
        // Release ends the drag by removing both stage listeners with the flag used to add them.
        Stage.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnArenaScrollThumbUp, true);
        Stage.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnArenaScrollThumbMove, true);
    }

    private void OnArenaScrollThumbMove(MouseEvent args)
    {
        if (_arenaScrollThumb == null || _arenaListMaxScroll <= 0) return;
        var thumbRange = Math.Max(1, ArenaViewportHeight - _arenaScrollThumb.Height);
        // The thumb's new top is the pointer's window Y minus the viewport top and the grab
        // offset, clamped to the track. Example: thumb top 94 in a range of 188 with a maximum of
        // 294 gives offset 147.
        var thumbY = Math.Clamp(ScreenYToWindowY(args.Coords.Y) - ArenaViewportY - _arenaScrollDragOffset, 0, thumbRange);
        SetArenaScrollOffset((int)Math.Round(thumbY / (float)thumbRange * _arenaListMaxScroll));
        args.StopImmediatePropagation();
    }

    /// <summary>
    /// Wheel and drag both go through here. It clamps the offset, ignores calls that change
    /// nothing, shifts the list and repositions the thumb.
    /// </summary>
    private void SetArenaScrollOffset(int offset)
    {
        offset = Math.Clamp(offset, 0, _arenaListMaxScroll);
        if (offset == _arenaScrollOffset) return;
        _arenaScrollOffset = offset;
        if (_arenaListContent != null)
            _arenaListContent.Y = -_arenaScrollOffset;
        // During a drag the thumb is repositioned from the rounded offset, so it can sit a unit
        // away from where the pointer put it.
        UpdateArenaScrollThumb();
    }

    private void UpdateArenaScrollThumb()
    {
        if (_arenaScrollThumb == null || _arenaListMaxScroll <= 0) return;
        var thumbRange = Math.Max(1, ArenaViewportHeight - _arenaScrollThumb.Height);
        _arenaScrollThumb.Y = (int)Math.Round(_arenaScrollOffset / (float)_arenaListMaxScroll * thumbRange);
    }

    private int ScreenYToWindowY(int screenY)
    {
        // The 0.001 floor avoids dividing by a zero or negative scale. Example: Y 40, scale 0.5
        // and screen Y 140 give (140 - 40) / 0.5 = 200.
        var scaleY = Math.Max(Scale.Y, 0.001f);
        return (int)Math.Round((screenY - Y) / scaleY);
    }

    /// <summary>
    /// Most Y positions here are absolute, not offsets from RightY.
    /// </summary>
    private void AddSelectedPanel(ArenaExaltationInfo arena)
    {
        AddPanelFrame(_content, RightX, RightY, RightWidth, MainHeight, PanelTint);
        AddSectionTitle(_content, "SELECTED ARENA", RightX, RightY + 18, RightWidth);
        AddArenaBadge(_content, arena, RightX + 26, 160, 74);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = arena.Name,
            X = RightX + 116,
            Y = 166,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            MaxWidth = 150,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"{arena.Stat} Bonus",
            X = RightX + 116,
            Y = 198,
            FontSize = 15,
            FontType = FontType.Bold,
            Color = StatColor(arena.Stat),
            MaxWidth = 150,
            OutlineThickness = 1
        }));

        AddRightLabel("CURRENT BONUS", $"+{arena.Percent}% {arena.Stat}", StatColor(arena.Stat), 258);
        var next = NextMilestone(arena);
        // NextMilestone returns 0 once every threshold is reached, which shows as "Completed".
        AddRightLabel("NEXT MILESTONE", next == 0 ? "Completed" : $"Wave {next}  +{PercentForThreshold(next)}% {arena.Stat}",
            next == 0 ? 0x78FF8Bu : 0xFFE36A, 322);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = ArenaDescription(arena.Id),
            X = RightX + 22,
            Y = 400,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xD0D0D0,
            MaxWidth = 248,
            OutlineThickness = 1
        }));

        AddSectionTitle(_content, "MILESTONE REWARDS", RightX, 484, RightWidth);
        // Up to five rows 32 apart from 524; the fifth starts at 652 and ends at 680, the panel's
        // bottom edge.
        for (var i = 0; i < arena.Thresholds.Length && i < 5; i++)
            AddRewardRow(arena, arena.Thresholds[i], RightX + 18, 524 + i * 32);
    }

    private void AddRewardRow(ArenaExaltationInfo arena, int threshold, int x, int y)
    {
        // Same reached test as the milestone nodes, so the list and the detail pane agree.
        var done = arena.HighestWave >= threshold;
        AddPanelFrame(_content, x, y, 256, 28, done ? SelectedTint : PanelDimTint);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = done ? "DONE" : "LOCK",
            X = x + 12,
            Y = y + 6,
            FontSize = 11,
            FontType = FontType.Bold,
            Color = done ? 0x78FF8B : 0xAFAFAF,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Wave {threshold}",
            X = x + 70,
            Y = y + 5,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"+{PercentForThreshold(threshold)}% {arena.Stat}",
            X = x + 238,
            Y = y + 5,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = done ? StatColor(arena.Stat) : 0xAFAFAF,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
    }

    private void AddColumnHeader(string text, int x, int y)
    {
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            OutlineThickness = 1
        }));
    }

    private void AddRightLabel(string label, string value, uint valueColor, int y)
    {
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = label,
            X = RightX + 22,
            Y = y,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xBFBFBF,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = value,
            X = RightX + 22,
            Y = y + 22,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = valueColor,
            MaxWidth = 248,
            OutlineThickness = 1
        }));
    }

    /// <summary>
    /// Looks up an object type keyed by the arena Name plus " Portal" and draws its atlas texture
    /// inset by 8 on each side. Without a match, the stat text is centered in the frame instead.
    /// </summary>
    private static void AddArenaBadge(Sprite parent, ArenaExaltationInfo arena, int x, int y, int size)
    {
        AddPanelFrame(parent, x, y, size, size, PanelDimTint);
        var key = arena.Name + " Portal";
        if (ObjectLibrary.IdToObjectType.TryGetValue(key, out var type))
        {
            parent.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(type),
                X = x + 8,
                Y = y + 8,
                Width = size - 16,
                Height = size - 16,
                OutlineEnabled = true,
                OutlineThickness = 1,
                GlowEnabled = false
            }));
        }
        else
        {
            parent.AddChild(new SimpleText(new TextConfig
            {
                Text = arena.Stat,
                X = x + size / 2,
                Y = y + size / 2,
                FontSize = 18,
                FontType = FontType.Bold,
                Color = StatColor(arena.Stat),
                Anchor = UiAnchor.MiddleCenter,
                OutlineThickness = 1
            }));
        }
    }

    private static void AddPanelFrame(Sprite parent, int x, int y, int width, int height, ColorTransform tint)
    {
        // Four black copies shifted one unit left, right, up and down go under the tinted frame,
        // giving it a one-unit dark outline.
        foreach (var (xOffset, yOffset) in new[]
        {
            (-1, 0), (1, 0), (0, -1), (0, 1)
        })
        {
            var shadow = new NineSliceImage("Inventory/Slot", width, height, 64, 20)
            {
                X = x + xOffset,
                Y = y + yOffset
            };
            shadow.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
            parent.AddChild(shadow);
        }

        var frame = new NineSliceImage("Inventory/Slot", width, height, 64, 20)
        {
            X = x,
            Y = y
        };
        frame.SetTint(tint);
        parent.AddChild(frame);
    }

    private static void AddSectionTitle(Sprite parent, string text, int x, int y, int width)
    {
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x + width / 2,
            Y = y,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xFFE36A,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
    }

    /// <summary>
    /// The background and fill use the same image. The fill is tinted and clipped to the progress
    /// share of the width, with progress clamped to 0 to 1 first.
    /// </summary>
    private static void AddProgressBar(Sprite parent, int x, int y, int width, int height, float progress,
        uint fillColor)
    {
        var background = new ThreeSliceBarImage("Hud/BarBackground", width, height)
        {
            X = x,
            Y = y
        };
        parent.AddChild(background);
        var fill = new ThreeSliceBarImage("Hud/BarBackground", width, height)
        {
            X = x,
            Y = y
        };
        fill.SetTint(fillColor, 1f, 3.35f, 0x16001F);
        fill.ResizeClipped(Math.Max(0, (int)MathF.Round(width * Math.Clamp(progress, 0f, 1f))), width, height);
        parent.AddChild(fill);
    }

    private static int CountUnlockedMilestones(IEnumerable<ArenaExaltationInfo> arenas)
    {
        // Counts every reached threshold in each arena, not only the first five.
        return arenas.Sum(arena => arena.Thresholds.Count(threshold => arena.HighestWave >= threshold));
    }

    private static int GetArenaListContentHeight(int arenaCount)
    {
        // Example: 3 arenas give 2 * 102 + 96 = 300. The last row adds its height, not a full
        // stride.
        return arenaCount <= 0 ? 0 : (arenaCount - 1) * RowStride + RowHeight;
    }

    /// <summary>
    /// Sums Percent per stat, ignoring case, then yields the eight stats in a fixed order, with 0
    /// for any stat no arena grants. Stats outside those eight are not shown.
    /// </summary>
    private static IEnumerable<(string Stat, int Value, uint Color)> GetStatRows(IEnumerable<ArenaExaltationInfo> arenas)
    {
        var values = arenas
            .GroupBy(arena => arena.Stat, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(arena => arena.Percent), StringComparer.OrdinalIgnoreCase);

        foreach (var stat in new[] { "HP", "MP", "ATK", "DEF", "SPD", "DEX", "VIT", "WIS" })
            yield return (stat, values.TryGetValue(stat, out var value) ? value : 0, StatColor(stat));
    }

    /// <summary>
    /// Returns the first threshold, in array order, that HighestWave has not reached, or 0 when all
    /// are reached.
    /// </summary>
    private static int NextMilestone(ArenaExaltationInfo arena)
    {
        foreach (var threshold in arena.Thresholds)
        {
            if (arena.HighestWave < threshold)
                return threshold;
        }

        return 0;
    }

    private static int PercentForThreshold(int threshold)
    {
        // The shown percent equals the threshold, with negatives floored at 0; wave 10 shows +10%.
        return Math.Max(0, threshold);
    }

    private static uint StatColor(string stat)
    {
        // Matches without regard to case. A null stat and any unlisted stat take the default, the
        // same value as WIS.
        return stat?.ToUpperInvariant() switch
        {
            "HP" => 0xFF5A5A,
            "MP" => 0x5AA7FF,
            "DEF" => 0xAFC8FF,
            "ATK" => 0xFF9A34,
            "SPD" => 0x55E7FF,
            "DEX" => 0x9CEB5C,
            "VIT" => 0xFF6FB3,
            "WIS" => 0xC985FF,
            _ => 0xC985FF
        };
    }

    private static string ArenaDescription(string id)
    {
        // Ids must match exactly, case included; any other Id gets the generic text.
        return id switch
        {
            "Beach" => "Sun, sand, and crashing waves. Prove your endurance on the shore and be rewarded.",
            "Plains" => "Open-field enemies test your defense and control across longer arena waves.",
            "Forest" => "Forest waves reward sustained clears through goblins, wasps, ents, and drakes.",
            "DarkForest" => "Dark forest enemies reward wisdom through undead, ghosts, liches, and haunted trees.",
            "Cemetery" => "Cemetery waves reward mana through skeletons, vampires, pumpkins, and grave bosses.",
            "Mountains" => "Mountain trials reward speed, positioning, and clean wave transitions.",
            "DragonHighlands" => "Dragon highlands reward attack through drakes, dragon heads, and chromatic dragon gods.",
            "Sakura" => "Sakura waves reward dexterity through night elves, kami spirits, adepts, and shrine guardians.",
            "Ruins" => "Ruins waves reward defense through ancient warriors, monoliths, genies, golems, and spirits.",
            "Godlands" => "Godlands arenas demand precision and reward attack for every milestone.",
            _ => "Clear arena milestones to unlock permanent character bonuses."
        };
    }

    private static void Clear(Sprite sprite)
    {
        // Always removes the first child until none are left.
        while (sprite.NumChildren > 0)
            sprite.RemoveChildAt(0);
    }
}
