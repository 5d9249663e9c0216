/*
 * Draws the daily login calendar from DailyCalendarState. The middle holds a centered seven-column
 * grid of day cards, the left panel shows streaks, monthly progress and the monthly bonus, and the
 * right panel shows four weekly milestones. Everything drawn sits under one content sprite, which
 * Refresh empties and rebuilds whenever the state's Version differs from the last one seen. That
 * check runs every frame. Clicks never change state here: the claim button, today's card and
 * claimable milestone rows only send commands, and the window redraws after the next parsed reply.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Components.Common;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;
using Common.Game;

namespace RenlaLio.Game.Components.Daily;

public sealed class DailyCalendarWindow : Sprite
{
    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    private const int SlotSize = 56;
    private const int SlotGap = 10;
    /// <summary>
    /// Also the week length: grid rows and milestone weeks both span seven day indices.
    /// </summary>
    private const int Columns = 7;
    private const int GridTop = 104;
    private const int SidePanelWidth = 300;
    private const int SidePanelHeight = 520;
    private const int LeftPanelX = 34;
    private const int SidePanelY = 106;
    private const int RightPanelX = 946;
    /// <summary>
    /// Milestone bit 4 is the monthly bonus, and bits 0 to 3 are weeks 1 to 4.
    /// </summary>
    private const int MonthlyMilestoneIndex = 4;
    private static readonly ColorTransform CalendarFrameTint = new(0.82f, 0.64f, 0.38f, 1f);
    private readonly Action _close;
    private readonly DailyButton _claimButton;
    /// <summary>
    /// Holds everything Refresh rebuilds. The chrome and the claim button sit outside it, so they
    /// survive each rebuild.
    /// </summary>
    private readonly Sprite _content = new();
    /// <summary>
    /// Starts at -1 so it can never equal the state's Version, which starts at 0 and only grows;
    /// the first check therefore always triggers a draw.
    /// </summary>
    private int _seenVersion = -1;

    public DailyCalendarWindow(Action close)
    {
        _close = close;
        MouseEnabled = true;
        GameWindowStyle.AddWindowChrome(this, "Daily Login Calendar", _close, CalendarFrameTint);
        AddChild(_content);
        // The 180-wide button is centered: 1280 / 2 - 90 = 550.
        _claimButton = new DailyButton("Claim Today", 180, 42, DailyCalendarState.ClaimToday, 18)
        {
            X = PanelWidth / 2 - 90,
            Y = 644
        };
        AddChild(_claimButton);
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        // Drawing in the constructor shows the current state before the first frame and records
        // its Version.
        Refresh();
        SystemHubNavigation.Add(this, SystemHubTab.Calendar, _close);
    }

    public void Layout(int contentWidth, int screenHeight) => GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);

    /// <summary>
    /// Polling the counter means the window needs no callback from the state class.
    /// </summary>
    private void OnFrameEnter()
    {
        if (_seenVersion != DailyCalendarState.Version)
            Refresh();
    }

    private void Refresh()
    {
        // The version is recorded before rebuilding, so the same version never triggers a second
        // rebuild.
        _seenVersion = DailyCalendarState.Version;
        Clear(_content);
        _content.X = 0;
        _content.Y = 0;
        var rewards = DailyCalendarState.Rewards;
        // The reward count stands for the number of days in the month across all panels, so an
        // empty reward list draws empty panels and no cards.
        var days = rewards.Length;
        AddLoginStreakPanel(days);
        AddWeeklyMilestonesPanel(days);
        for (int i = 0; i < rewards.Length; i++)
        {
            AddDayCard(i, rewards[i]);
        }
        // Claiming is enabled only when at least one day exists and today's bit is unset.
        var canClaimToday = rewards.Length > 0 && !DailyCalendarState.IsClaimed(DailyCalendarState.TodayIndex);
        _claimButton.SetEnabled(canClaimToday);
    }

    private void AddLoginStreakPanel(int daysInMonth)
    {
        var panel = AddPanel(LeftPanelX, SidePanelY, SidePanelWidth, SidePanelHeight);
        var currentStreak = GetCurrentStreak(daysInMonth);
        var bestStreak = GetBestStreak(daysInMonth);
        var claimedDays = GetClaimedDayCount(daysInMonth);
        // Zero days gives 0 instead of dividing by zero. For example, 10 of 28 claimed gives
        // 0.357, shown below as 36%.
        var monthlyProgress = daysInMonth <= 0 ? 0f : (float)claimedDays / daysInMonth;

        AddCenteredText(panel, "Login Streak", SidePanelWidth / 2, 24, 25, 0xE7C85A);
        AddCenteredText(panel, currentStreak.ToString(), SidePanelWidth / 2, 92, 46, 0xFFFFFF);
        AddCenteredText(panel, currentStreak == 1 ? "Day" : "Days", SidePanelWidth / 2, 142, 23, 0xE7C85A);
        AddPanelDivider(panel, 182);
        AddCenteredText(panel, "Current Streak:", SidePanelWidth / 2, 205, 18, 0xFFFFFF);
        AddCenteredText(panel, $"{currentStreak} Days", SidePanelWidth / 2, 230, 21, 0xE7C85A);
        AddCenteredText(panel, "Best Streak:", SidePanelWidth / 2, 264, 18, 0xFFFFFF);
        AddCenteredText(panel, $"{bestStreak} Days", SidePanelWidth / 2, 289, 21, 0xE7C85A);
        AddPanelDivider(panel, 330);
        AddCenteredText(panel, "Monthly Progress", SidePanelWidth / 2, 352, 18, 0xE7C85A);
        AddProgressBar(panel, (SidePanelWidth - 240) / 2, 386, 240, 18, monthlyProgress);
        // Max(1, ...) makes an empty month read "0 / 1" rather than "0 / 0".
        AddCenteredText(panel, $"{claimedDays} / {Math.Max(1, daysInMonth)}", SidePanelWidth / 2, 387, 16, 0xFFFFFF);
        AddCenteredText(panel, $"{(int)MathF.Round(monthlyProgress * 100)}% Complete", SidePanelWidth / 2, 412, 17, 0xFFFFFF);
        AddMonthlyBonus(panel, daysInMonth);
    }

    private void AddMonthlyBonus(Sprite panel, int daysInMonth)
    {
        // The monthly bonus becomes claimable only when every day index in the month is claimed.
        var available = daysInMonth > 0 && GetClaimedDayCount(daysInMonth) >= daysInMonth;
        var claimed = DailyCalendarState.IsMilestoneClaimed(MonthlyMilestoneIndex);
        // Prefers the reward name the server sent, then the catalog entry, then an empty string,
        // which AddItemIcon draws as "?".
        var reward = GetMilestoneReward(MonthlyMilestoneIndex,
            MonthlyMilestoneIndex < BaseItemRewardCatalog.DailyMilestoneRewardNames.Count
                ? BaseItemRewardCatalog.DailyMilestoneRewardNames[MonthlyMilestoneIndex]
                : "");
        var status = claimed ? "CLAIMED" : available ? "CLAIM" : "LOCKED";
        var statusColor = claimed ? 0x78FF8Bu : available ? 0xFFE36Au : 0xAFAFAFu;
        var row = new Sprite { X = 24, Y = 445, MouseEnabled = true };
        row.AddChild(new NineSliceImage("Inventory/Slot", SidePanelWidth - 48, SlotSize, 64, 20));
        AddItemIcon(row, reward, 10, 9, 38);
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = "Monthly Bonus",
            X = 58,
            Y = 9,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xE7C85A,
            OutlineThickness = 1
        }));
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = status,
            X = 58,
            Y = 32,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = statusColor,
            OutlineThickness = 1
        }));
        // Only an available, unclaimed row gets a click handler. Its label stays the same until a
        // reply bumps Version.
        if (available && !claimed)
            row.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => DailyCalendarState.ClaimMilestone(MonthlyMilestoneIndex));
        panel.AddChild(row);
    }

    private void AddWeeklyMilestonesPanel(int daysInMonth)
    {
        var panel = AddPanel(RightPanelX, SidePanelY, SidePanelWidth, SidePanelHeight);
        AddCenteredText(panel, "Weekly Milestones", SidePanelWidth / 2, 24, 24, 0xE7C85A);
        // Four week rows are always drawn. With 26 days, week 4 gets requiredDay min(28, 26) = 26.
        for (int week = 0; week < 4; week++)
        {
            var requiredDay = Math.Min((week + 1) * 7, daysInMonth);
            AddMilestoneRow(panel, week, $"Week {week + 1}", requiredDay, 72 + week * 86, daysInMonth);
        }
        AddPanelDivider(panel, 430);
        AddCenteredText(panel, "Complete every day in a week", SidePanelWidth / 2, 454, 15, 0xCFCFCF);
        AddCenteredText(panel, "to earn an extra reward.", SidePanelWidth / 2, 477, 15, 0xCFCFCF);
    }

    private void AddMilestoneRow(Sprite panel, int milestoneIndex, string label, int requiredDay, int y, int daysInMonth)
    {
        // IsWeekComplete needs a full seven days, so in a 26-day month week 4 (indices 21 to 25)
        // stays LOCKED even when all of them are claimed.
        var available = IsWeekComplete(milestoneIndex, daysInMonth);
        var claimed = DailyCalendarState.IsMilestoneClaimed(milestoneIndex);
        var reward = GetMilestoneReward(milestoneIndex,
            milestoneIndex < BaseItemRewardCatalog.DailyMilestoneRewardNames.Count
                ? BaseItemRewardCatalog.DailyMilestoneRewardNames[milestoneIndex]
                : "");
        var status = claimed ? "CLAIMED" : available ? "CLAIM" : "LOCKED";
        var statusColor = claimed ? 0x78FF8Bu : available ? 0xFFE36Au : 0xAFAFAFu;
        var row = new Sprite { X = 18, Y = y, MouseEnabled = true };
        row.AddChild(new NineSliceImage("Inventory/Slot", 264, 72, 64, 20));
        AddItemIcon(row, reward, 12, 12, 42);
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = label,
            X = 68,
            Y = 9,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = 0xE7C85A,
            OutlineThickness = 1
        }));
        // Max(1, ...) keeps the first day at 1 for short months; requiredDay 5 gives "Days 1-5".
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Days {Math.Max(1, requiredDay - 6)}-{requiredDay}",
            X = 68,
            Y = 34,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 1
        }));
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = status,
            X = 252,
            Y = 24,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = statusColor,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
        if (available && !claimed)
            row.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => DailyCalendarState.ClaimMilestone(milestoneIndex));
        panel.AddChild(row);
    }

    private void AddDayCard(int day, string reward)
    {
        // Grid width is 7 * 56 + 6 * 10 = 452, so the left edge is (1280 - 452) / 2 = 414. Day 9
        // falls in column 2, row 1, giving x = 414 + 2 * 66 = 546 and y = 104 + 66 = 170.
        var gridWidth = Columns * SlotSize + (Columns - 1) * SlotGap;
        var gridLeft = (PanelWidth - gridWidth) / 2;
        var x = gridLeft + day % Columns * (SlotSize + SlotGap);
        var y = GridTop + day / Columns * (SlotSize + SlotGap);
        var today = day == DailyCalendarState.TodayIndex;
        var claimed = DailyCalendarState.IsClaimed(day);
        // A day that is before today, not claimed, and neither today nor in the future counts as
        // missed and falls through to the red case in the helpers.
        var future = day > DailyCalendarState.TodayIndex;
        var tint = GetDayTint(claimed, today, future);
        var textColor = GetDayTextColor(claimed, today, future);
        var card = new Sprite { X = x, Y = y, MouseEnabled = true };
        var bg = new NineSliceImage("Inventory/Slot", SlotSize, SlotSize, 64, 20, true, 1, 1, true) { MouseEnabled = true };
        bg.SetTint(tint);
        card.AddChild(bg);
        AddItemIcon(card, reward, 12, 12, 32);
        card.AddChild(new SimpleText(new TextConfig
        {
            Text = (day + 1).ToString(),
            X = 6,
            Y = 4,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = textColor,
            OutlineThickness = 1
        }));
        card.AddChild(new SimpleText(new TextConfig
        {
            Text = claimed ? "OK" : today ? "!" : "",
            X = 49,
            Y = 40,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = textColor,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
        // Only today's unclaimed card can be clicked to claim, which matches the claim button's
        // rule.
        if (today && !claimed)
            card.AddEventListener<MouseEvent>(MouseEvent.LeftClick, DailyCalendarState.ClaimToday);
        _content.AddChild(card);
    }

    /// <summary>
    /// The order of checks sets precedence: a claimed day shows green even when it is today.
    /// </summary>
    private static ColorTransform GetDayTint(bool claimed, bool today, bool future)
    {
        if (claimed)
            return new ColorTransform(0.35f, 0.78f, 0.42f, 1.0f);
        if (today)
            return new ColorTransform(0.95f, 0.78f, 0.25f, 1.0f);
        if (future)
            return new ColorTransform(0.44f, 0.44f, 0.44f, 1.0f);
        return new ColorTransform(0.86f, 0.28f, 0.25f, 1.0f);
    }

    private static uint GetDayTextColor(bool claimed, bool today, bool future)
    {
        if (claimed)
            return 0x78FF8B;
        if (today)
            return 0xFFE36A;
        if (future)
            return 0xC8C8C8;
        return 0xFF7770;
    }

    private Sprite AddPanel(int x, int y, int width, int height)
    {
        var panel = new Sprite { X = x, Y = y, MouseEnabled = true };
        panel.AddChild(new ColorRect(new ColorRectConfig { Width = width, Height = height, Color = 0x242424, Alpha = 0.92f, MouseEnabled = true }));
        var frame = new NineSliceImage("Window/Frame", width, height, 48, 16, 16, 16, 16, 16, 16, false, 0, 0, false, 1, 1.35f);
        frame.SetTint(CalendarFrameTint);
        panel.AddChild(frame);
        _content.AddChild(panel);
        return panel;
    }

    private static void AddPanelDivider(Sprite panel, int y)
    {
        panel.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 20,
            Y = y,
            Width = SidePanelWidth - 40,
            Height = 2,
            Color = 0x6F5A32,
            Alpha = 0.85f
        }));
    }

    private static void AddCenteredText(Sprite parent, string text, int x, int y, int fontSize, uint color)
    {
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = color,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1,
            MaxWidth = SidePanelWidth - 28
        }));
    }

    private static void AddProgressBar(Sprite parent, int x, int y, int width, int height, float progress)
    {
        // Four black-tinted copies, each shifted one pixel left, right, up or down, form an
        // outline behind the bar.
        var inset = new (int X, int Y)[]
        {
            (-1, 0),
            (1, 0),
            (0, -1),
            (0, 1)
        };
        foreach (var (dx, dy) in inset)
        {
            var shade = new ThreeSliceBarImage("Hud/BarBackground", width, height) { X = x + dx, Y = y + dy };
            shade.SetTint(0x000000, 1.0f, 1f, 0x000000);
            parent.AddChild(shade);
        }
        var background = new ThreeSliceBarImage("Hud/BarBackground", width, height) { X = x, Y = y };
        parent.AddChild(background);
        var fill = new ThreeSliceBarImage("Hud/BarBackground", width, height) { X = x, Y = y };
        fill.SetTint(0x55C83D, 1.0f, 2.8f, 0x143000);
        // The fill width is the rounded fraction of the full width: 240 * 0.357 = 85.7, which
        // rounds to 86 pixels. Progress is clamped to 0..1 first.
        fill.ResizeClipped(Math.Max(0, (int)MathF.Round(width * Math.Clamp(progress, 0f, 1f))), width, height);
        parent.AddChild(fill);
    }

    private static int GetClaimedDayCount(int daysInMonth)
    {
        var claimed = 0;
        for (int i = 0; i < daysInMonth; i++)
            if (DailyCalendarState.IsClaimed(i))
                claimed++;
        return claimed;
    }

    /// <summary>
    /// Counts back from today and skips an unclaimed today, so a streak is not broken before the
    /// day ends. With days 0 to 4 claimed and today being 5, the result is 5. TodayIndex is clamped
    /// into the month first.
    /// </summary>
    private static int GetCurrentStreak(int daysInMonth)
    {
        if (daysInMonth <= 0)
            return 0;
        var index = Math.Clamp(DailyCalendarState.TodayIndex, 0, daysInMonth - 1);
        if (!DailyCalendarState.IsClaimed(index))
            index--;
        var streak = 0;
        for (; index >= 0; index--)
        {
            if (!DailyCalendarState.IsClaimed(index))
                break;
            streak++;
        }
        return streak;
    }

    /// <summary>
    /// Finds the longest run of consecutive claimed days. Claimed bits 0, 1, 3, 4, 5 give 3.
    /// </summary>
    private static int GetBestStreak(int daysInMonth)
    {
        var best = 0;
        var streak = 0;
        for (int i = 0; i < daysInMonth; i++)
        {
            if (DailyCalendarState.IsClaimed(i))
            {
                streak++;
                best = Math.Max(best, streak);
            }
            else
                streak = 0;
        }
        return best;
    }

    /// <summary>
    /// Week n covers indices 7n to 7n + 6. A week cut short by the end of the month never counts as
    /// complete.
    /// </summary>
    private static bool IsWeekComplete(int milestoneIndex, int daysInMonth)
    {
        var start = milestoneIndex * Columns;
        var end = Math.Min(start + Columns, daysInMonth);
        if (end - start < Columns)
            return false;
        for (int i = start; i < end; i++)
            if (!DailyCalendarState.IsClaimed(i))
                return false;
        return true;
    }

    /// <summary>
    /// Any index outside the server list, including when the list was emptied after a rejected
    /// catalog, uses the fallback.
    /// </summary>
    private static string GetMilestoneReward(int index, string fallback)
    {
        if (index < 0 || index >= DailyCalendarState.MilestoneRewards.Length)
            return fallback;
        return DailyCalendarState.MilestoneRewards[index];
    }

    /// <summary>
    /// A known item name draws its atlas icon. Anything else, empty names included, draws a grey
    /// cut-corner box with a "?".
    /// </summary>
    private static void AddItemIcon(Sprite parent, string itemName, int x, int y, int size)
    {
        if (!string.IsNullOrWhiteSpace(itemName) &&
            ObjectLibrary.IdToObjectType.TryGetValue(itemName, out var objectType))
        {
            parent.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(objectType),
                X = x,
                Y = y,
                Width = size,
                Height = size,
                OutlineEnabled = true,
                GlowEnabled = false,
                OutlineThickness = 1
            }));
            return;
        }
        parent.AddChild(new CutEdgeRect(new CutEdgeConfig
        {
            X = x,
            Y = y,
            Width = size,
            Height = size,
            CutX = 4,
            CutY = 4,
            Color = 0x363636
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = "?",
            X = x + size / 2,
            Y = y + size / 2,
            FontSize = 22,
            FontType = FontType.Bold,
            Color = 0xAFAFAF,
            Anchor = UiAnchor.MiddleCenter
        }));
    }

    /// <summary>
    /// Removing the first child until none are left empties the sprite whatever its size.
    /// </summary>
    private static void Clear(Sprite sprite)
    {
        while (sprite.NumChildren > 0)
            sprite.RemoveChildAt(0);
    }
}

sealed class DailyButton : RenlaLio.Game.Components.Common.GameWindowButton
{
    public DailyButton(string text, int width, int height, Action action, int fontSize) : base(text, width, height, action, fontSize) { }
}
