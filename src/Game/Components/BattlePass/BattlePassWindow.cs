/*
 * Draws a battle pass window with a season summary, a level progress bar, three daily mission
 * cards and a two-row reward track of 100 levels that scrolls sideways. Refresh clears the
 * _content sprite and rebuilds everything in it from BattlePassState. OnFrameEnter calls Refresh
 * each time BattlePassState.Version differs from the last value it drew. Buttons and clickable
 * cells call BattlePassState methods such as Claim, ClaimAll or ClaimDailyMission, and the window
 * then redraws after the next Version change. The track's scroll offset is kept in fields, so a
 * rebuild does not reset where the player was looking.
 */
using System;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Ui.Components.Elements;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Utils;
using System.Collections.Generic;

namespace RenlaLio.Game.Components.BattlePass;

/// <summary>
/// All positions assume a fixed 1280x720 panel; layout constants below are in panel pixels, and the
/// track rows use coordinates local to the clipped viewport.
/// </summary>
public sealed class BattlePassWindow : Sprite
{
    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    private const int TotalLevels = 100;
    private const int SlotSize = 56;
    private const int RewardItemIconSize = 40;
    private const int RewardItemOffsetX = 1;
    private const int RewardItemOffsetY = 2;
    private const int RewardPrefixOffsetX = 4;
    private const int RewardRarityAuraSize = 40;
    private const int SlotGap = 10;
    /// <summary>
    /// The free row starts at panel y 260 and the premium row at 260 + 112 = 372. Inside the
    /// viewport at y 208, these become 52 and 164.
    /// </summary>
    private const int TrackStartY = 260;
    private const int TrackGap = 112;
    private const int TrackViewportX = 190;
    private const int TrackViewportY = 208;
    private const int TrackViewportWidth = 1048;
    private const int TrackViewportHeight = 232;
    /// <summary>
    /// One column is 66 px, a slot plus its gap. It is used both to place each level and as the
    /// distance of one scroll notch.
    /// </summary>
    private const int TrackScrollStep = SlotSize + SlotGap;
    private const int ProgressBarWidth = 430;
    private const int ProgressBarHeight = 16;
    private const int MissionCardWidth = 330;
    private const int MissionCardHeight = 82;
    private static readonly ColorTransform BattlePassFrameTint = new ColorTransform(0.92f, 0.68f, 0.12f, 1f);
    private static readonly ColorTransform SlotAssetTint = CompactInventoryPanel.PanelAssetTint;
    private static readonly ColorTransform SlotDimTint = CompactInventoryPanel.PanelAssetDimTint;
    private static readonly ColorTransform ClaimedSlotTint = new ColorTransform(0.42f, 0.68f, 0.42f, 1f);
    private static readonly ColorTransform ClaimableSlotTint = new ColorTransform(1.20f, 1.02f, 0.36f, 1f);
    /// <summary>
    /// Built once when the type is initialized and shared by every rarity aura drawn in any window.
    /// </summary>
    private static readonly (int X, int Y, float Alpha)[] RarityAuraOffsets = BuildRarityAuraOffsets();
    private readonly Action _close;
    private readonly BattlePassButton _premiumButton;
    private readonly BattlePassButton _claimAllButton;
    private readonly Sprite _content = new Sprite();
    private Sprite? _trackContent;
    /// <summary>
    /// Holds the last BattlePassState.Version drawn; OnFrameEnter compares against it each frame.
    /// </summary>
    private int _seenVersion = -1;
    /// <summary>
    /// Pixel offset of the track. It is kept between 0 and GetMaxTrackScroll and survives every
    /// Refresh.
    /// </summary>
    private int _trackScrollX;
    /// <summary>
    /// False until the first Refresh centres the track on the current level; after that, the
    /// player's own scroll position is kept.
    /// </summary>
    private bool _scrollInitialized;

    public BattlePassWindow(Action close)
    {
        _close = close;
        MouseEnabled = true;
        // The chrome is added before _content so the rebuilt content draws above the frame.
        GameWindowStyle.AddWindowChrome(this, "Battle Pass", _close, BattlePassFrameTint);
        AddChild(_content);

        // Both buttons are direct children of the window, not of _content, so Clear(_content) in
        // Refresh never removes them. A 150 px button at X 640 - 75 = 565 sits centred on the
        // panel.
        _claimAllButton = new BattlePassButton("Claim All", 150, 38, BattlePassState.ClaimAll, 16)
        {
            X = PanelWidth / 2 - 75,
            Y = PanelHeight - 70
        };
        AddChild(_claimAllButton);

        // The label is a function, so RefreshText in Refresh can switch it between the two texts
        // when premium status changes.
        _premiumButton = new BattlePassButton(
            () => BattlePassState.Premium ? "Premium Active" : "Unlock Premium",
            170,
            34,
            BattlePassState.BuyPremium,
            15)
        {
            X = PanelWidth - 200,
            Y = PanelHeight - 66
        };
        AddChild(_premiumButton);
        // Wheel input anywhere over the window scrolls the reward track sideways.
        AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter);
        // Builds the first view straight away rather than waiting for the first EnterFrame.
        Refresh();
        SystemHubNavigation.Add(this, SystemHubTab.BattlePass, _close);
    }

    public void Layout(int contentWidth, int screenHeight)
    {
        GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);
    }

    private void OnFrameEnter()
    {
        // Polling compare: a rebuild happens only when the state's version has moved since the
        // last draw.
        if (_seenVersion != BattlePassState.Version)
            Refresh();
    }

    private void Refresh()
    {
        _seenVersion = BattlePassState.Version;
        Clear(_content);
        AddSeasonSummary();
        AddProgressLabels((PanelWidth - ProgressBarWidth) / 2, 150, ProgressBarWidth);
        // The bar fraction is CurrentLevelXp / XpPerLevel, clamped to 0..1, for example 250 / 1000
        // gives 0.25. At level 100 or above it is forced to full.
        AddProgressBar((PanelWidth - ProgressBarWidth) / 2, 174, ProgressBarWidth, ProgressBarHeight,
            BattlePassState.Level >= TotalLevels ? 1f : Math.Clamp((float)BattlePassState.CurrentLevelXp / BattlePassState.XpPerLevel, 0f, 1f));
        AddDailyMissions();
        _premiumButton.RefreshText();
        _premiumButton.SetEnabled(!BattlePassState.Premium);
        _claimAllButton.SetEnabled(HasAnyClaimableReward());

        AddTrackHeader("Free Pass", TrackStartY, 0x7FD8FF);
        AddTrackHeader("Premium Pass", TrackStartY + TrackGap, BattlePassState.Premium ? 0xE7C85Au : 0x777777u);
        // This must run before _trackContent is created, because the new sprite's X is taken from
        // _trackScrollX.
        EnsureScrollPosition();

        // The clipping container shows only the 1048 px window of the track. Cells outside it are
        // still built but hidden.
        Container trackViewport = new Container(new ContainerConfig
        {
            X = TrackViewportX,
            Y = TrackViewportY,
            Width = TrackViewportWidth,
            Height = TrackViewportHeight,
            EnableClip = true
        });
        trackViewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        // The track is shifted left by the scroll offset. SetTrackScroll later moves this same
        // sprite without rebuilding it.
        _trackContent = new Sprite { X = -_trackScrollX };
        trackViewport.AddChild(_trackContent);
        _content.AddChild(trackViewport);

        // Level n sits at x = (n - 1) * 66, so level 1 is at 0 and level 100 at 6534. Markers go
        // at y 22, above the free row.
        for (int level = 1; level <= TotalLevels; level++)
        {
            int x = (level - 1) * TrackScrollStep;
            AddLevelMarker(level, x, 22);
            AddRewardCell(level, false, x, TrackStartY - TrackViewportY, BattlePassState.GetFreeReward(level));
            AddRewardCell(level, true, x, TrackStartY + TrackGap - TrackViewportY, BattlePassState.GetPremiumReward(level));
        }
    }

    private void AddSeasonSummary()
    {
        // Both texts are anchored top-centre at x 640, so they stay centred whatever their length.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "--  Season of Tests  --",
            X = PanelWidth / 2,
            Y = 86,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = 0xE7C85A,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "Time Left: " + FormatSeasonTimeLeft(),
            X = PanelWidth / 2,
            Y = 112,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
    }

    private void AddProgressLabels(int barX, int y, int width)
    {
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Level {BattlePassState.Level} / {TotalLevels}",
            X = barX,
            Y = y,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1
        }));
        // The left label starts at the bar's left edge. This one is anchored top-right at barX +
        // width so it ends at the bar's right edge. At max level it shows XpPerLevel / XpPerLevel
        // to match the full bar.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = BattlePassState.Level >= TotalLevels
                ? $"{BattlePassState.XpPerLevel} / {BattlePassState.XpPerLevel} Base Fame"
                : $"{BattlePassState.CurrentLevelXp} / {BattlePassState.XpPerLevel} Base Fame",
            X = barX + width,
            Y = y,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
    }

    private void AddDailyMissions()
    {
        // Three 330 px cards with two 28 px gaps take 1046 px. Starting at 640 - 523 = 117 puts
        // the cards at x 117, 475 and 833.
        int missionLeft = PanelWidth / 2 - (MissionCardWidth * 3 + 28 * 2) / 2;
        int missionY = 466;
        // Mission numbers are 1-based, while DailyMissionXp is read at indexes 0 to 2.
        AddMissionCard(1, "Daily Mission I", "Win one fight in any realm.", BattlePassState.DailyMissionXp[0], missionLeft, missionY);
        AddMissionCard(2, "Daily Mission II", "Complete an arena: wave 100.", BattlePassState.DailyMissionXp[1], missionLeft + MissionCardWidth + 28, missionY);
        AddMissionCard(3, "Daily Mission III", "Defeat a boss or event enemy.", BattlePassState.DailyMissionXp[2], missionLeft + (MissionCardWidth + 28) * 2, missionY);
    }

    private void AddMissionCard(int mission, string title, string description, int xp, int x, int y)
    {
        // When claimed, the card frame is tinted green and the button reads "Claimed".
        bool claimed = BattlePassState.IsDailyMissionClaimed(mission);
        Sprite missionSprite = new Sprite { X = x, Y = y };
        _content.AddChild(missionSprite);
        AddPanelFrame(missionSprite, MissionCardWidth, MissionCardHeight, claimed ? ClaimedSlotTint : SlotAssetTint);

        missionSprite.AddChild(new SimpleText(new TextConfig
        {
            Text = title,
            X = 16,
            Y = 12,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xFFE36A,
            OutlineThickness = 1
        }));
        missionSprite.AddChild(new SimpleText(new TextConfig
        {
            Text = description,
            X = 16,
            Y = 35,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            MaxWidth = 190,
            OutlineThickness = 1
        }));
        missionSprite.AddChild(new SimpleText(new TextConfig
        {
            Text = $"+{xp} XP",
            X = 16,
            Y = 58,
            FontSize = 15,
            FontType = FontType.Bold,
            Color = 0xE7C85A,
            OutlineThickness = 1
        }));
        // The lambda captures the mission number, so each card's button claims only its own
        // mission.
        BattlePassButton button = new BattlePassButton(claimed ? "Claimed" : "Claim", 94, 30, () => BattlePassState.ClaimDailyMission(mission), 13)
        {
            X = 220,
            Y = 26
        };
        // The button works only while the mission is completed and not yet claimed.
        button.SetEnabled(!claimed && BattlePassState.IsDailyMissionCompleted(mission));
        missionSprite.AddChild(button);
    }

    private void AddTrackHeader(string text, int y, uint color)
    {
        // The header is anchored top-right at x 164, so it ends just left of the viewport at x
        // 190. It is vertically aligned with the middle of its 56 px row.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = 164,
            Y = y + SlotSize / 2,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = color,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
    }

    private void AddLevelMarker(int level, int x, int y)
    {
        // Level numbers at or below the player's level are white; the rest are grey.
        bool reached = BattlePassState.Level >= level;
        _trackContent!.AddChild(new SimpleText(new TextConfig
        {
            Text = level.ToString(),
            X = x + SlotSize / 2,
            Y = y,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = reached ? (uint)0xFFFFFF : 0x777777,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
    }

    private void AddRewardCell(int level, bool premium, int x, int y, string reward)
    {
        bool hasReward = !string.IsNullOrWhiteSpace(reward);
        bool reached = BattlePassState.Level >= level;
        bool claimed = premium ? BattlePassState.IsPremiumClaimed(level) : BattlePassState.IsFreeClaimed(level);
        // A cell can be claimed when it has a reward, its level is reached and it is unclaimed.
        // Premium cells also need premium. For example, a premium cell at level 5 for a level-7
        // player without premium is not ready and gets the "P" lock mark.
        bool ready = hasReward && reached && !claimed && (!premium || BattlePassState.Premium);
        bool lockedPremium = premium && !BattlePassState.Premium;

        Sprite cell = new Sprite { X = x, Y = y, MouseEnabled = true };
        AddRewardSlot(cell, reward, GetRewardSlotTint(hasReward, lockedPremium, claimed, ready));
        if (hasReward)
            AddRewardItemVisual(cell, reward);
        else
            cell.AddChild(new SimpleText(new TextConfig
            {
                Text = "-",
                X = SlotSize / 2,
                Y = SlotSize / 2,
                FontSize = 20,
                FontType = FontType.Bold,
                Color = 0x777777,
                Anchor = UiAnchor.MiddleCenter,
                OutlineThickness = 1
            }));
        // This label is added to every cell; it is empty unless the premium row is locked.
        cell.AddChild(new SimpleText(new TextConfig
        {
            Text = lockedPremium ? "P" : "",
            X = 5,
            Y = 4,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xE7C85A,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 2,
            OutlineColor = 0
        }));

        if (ready)
        {
            // The nearly transparent rect covers the whole slot and catches clicks. It is added
            // only to ready cells, so other cells ignore clicks.
            ColorRect hit = new ColorRect(new ColorRectConfig
            {
                Width = SlotSize,
                Height = SlotSize,
                Color = 0xFFFFFF,
                Alpha = 0.01f,
                MouseEnabled = true
            });
            // The handler captures this cell's row and level. The claim itself is left to
            // BattlePassState.
            hit.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => BattlePassState.Claim(premium, level));
            cell.AddChild(hit);
        }

        _trackContent!.AddChild(cell);
    }

    private static ColorTransform GetRewardSlotTint(bool hasReward, bool lockedPremium, bool claimed, bool ready)
    {
        // Order of precedence: empty or locked premium is dimmed first, then claimed shows green,
        // then ready shows gold, and otherwise the normal slot tint is used.
        return !hasReward || lockedPremium
            ? SlotDimTint
            : claimed
                ? ClaimedSlotTint
                : ready
                    ? ClaimableSlotTint
                    : SlotAssetTint;
    }

    private static NineSliceImage AddRewardSlot(Sprite target, string reward, ColorTransform tint)
    {
        // Four black copies, each shifted one pixel left, right, up or down, form a dark outline
        // behind the slot.
        foreach ((int X, int Y) in GetSlotBevelOffsets())
        {
            NineSliceImage shadow = new NineSliceImage("Inventory/Slot", SlotSize, SlotSize, 64, 20, true, 1, 1, true, 1, 1f) { X = X, Y = Y };
            shadow.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
            target.AddChild(shadow);
        }

        NineSliceImage slot = new NineSliceImage("Inventory/Slot", SlotSize, SlotSize, 64, 20, true, 1, 1, true, 1, 1f) { MouseEnabled = true };
        // A blank reward always gets the dim tint, whatever tint was passed in.
        slot.SetTint(string.IsNullOrWhiteSpace(reward) ? SlotDimTint : tint);
        target.AddChild(slot);
        return slot;
    }

    /// <summary>
    /// Same one-pixel black outline as the reward slot, but drawn at any card size with the other
    /// slicing options.
    /// </summary>
    private static NineSliceImage AddPanelFrame(Sprite target, int width, int height, ColorTransform tint)
    {
        foreach ((int X, int Y) in GetSlotBevelOffsets())
        {
            NineSliceImage shadow = new NineSliceImage("Inventory/Slot", width, height, 64, 20, false, 0, 0, false, 1, 1f) { X = X, Y = Y };
            shadow.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
            target.AddChild(shadow);
        }

        NineSliceImage frame = new NineSliceImage("Inventory/Slot", width, height, 64, 20, false, 0, 0, false, 1, 1f);
        frame.SetTint(tint);
        target.AddChild(frame);
        return frame;
    }

    private static void AddRewardItemVisual(Sprite parent, string itemName)
    {
        // A missing name or one not found in ObjectLibrary gets a grey 32 px placeholder at 12,12,
        // which is centred in the 56 px slot (12 + 32 + 12).
        if (string.IsNullOrWhiteSpace(itemName) || !ObjectLibrary.IdToObjectType.TryGetValue(itemName, out ushort type))
        {
            parent.AddChild(new CutEdgeRect(new CutEdgeConfig
            {
                X = 12,
                Y = 12,
                Width = 32,
                Height = 32,
                CutX = 3,
                CutY = 3,
                Color = 0x363636
            }));
            return;
        }

        // The lookup may leave item null. The null-conditional checks below then skip the aura and
        // all tags.
        ObjectLibrary.TypeToItem.TryGetValue(type, out var item);
        int iconSize = Math.Min(RewardRarityAuraSize, SlotSize);
        // With a 40 px icon in a 56 px slot, iconX = 8 + 1 + the per-item offset and iconY = 8 + 2
        // = 10.
        int iconX = (SlotSize - iconSize) / 2 + RewardItemOffsetX + ItemIconMetrics.GetInventoryIconOffsetX(type, iconSize);
        int iconY = (SlotSize - iconSize) / 2 + RewardItemOffsetY;
        int rightEdgeX = iconX + iconSize;
        int bottomEdgeY = iconY + iconSize;
        var texture = GetItemTexture(type);
        // For items with custom rarity, copies of the item's own texture are drawn behind the
        // icon. Their colour transform zeroes the colour multipliers and adds the rarity RGB, so
        // each copy becomes a flat-colour silhouette.
        if (item?.HasCustomRarity == true)
        {
            var (red, green, blue) = SplitColor(item.RarityColor);
            int auraSize = Math.Min(RewardRarityAuraSize, SlotSize);
            ObjectRect baseAura = new ObjectRect(new ObjectRectConfig
            {
                Texture = texture,
                X = iconX,
                Y = iconY,
                Width = auraSize,
                Height = auraSize,
                OutlineEnabled = false,
                GlowEnabled = false
            })
            {
                Alpha = 0.28f,
                ColorTransformation = new ColorTransform(0f, 0f, 0f, 1f, red, green, blue, 0)
            };
            baseAura.SetColorSecondary(0, 0f);
            parent.AddChild(baseAura);

            // Each ring offset adds another faint silhouette shifted around the icon. Outer rings
            // come first in the array, so inner, brighter rings draw over them.
            foreach ((int auraX, int auraY, float alpha) in RarityAuraOffsets)
            {
                ObjectRect aura = new ObjectRect(new ObjectRectConfig
                {
                    Texture = texture,
                    X = iconX + auraX,
                    Y = iconY + auraY,
                    Width = auraSize,
                    Height = auraSize,
                    OutlineEnabled = false,
                    GlowEnabled = false
                })
                {
                    Alpha = alpha,
                    ColorTransformation = new ColorTransform(0f, 0f, 0f, 1f, red, green, blue, 0)
                };
                aura.SetColorSecondary(0, 0f);
                parent.AddChild(aura);
            }
        }

        // The real icon is added after every aura copy so it draws on top.
        ObjectRect icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = texture,
            X = iconX,
            Y = iconY,
            Width = iconSize,
            Height = iconSize,
            OutlineEnabled = true,
            OutlineThickness = 1,
            GlowEnabled = false
        });
        if (item?.HasCustomRarity == true)
            icon.SetColorSecondary(0, 1f);
        parent.AddChild(icon);

        // A loot boost tag takes precedence. Rarity prefix or tier tags are only for
        // non-consumables whose SlotType is not 10.
        if (item?.LootBoost > 0)
            AddSlotTag(parent, "LB", 0x54FF52, rightEdgeX - RewardItemOffsetX + RewardPrefixOffsetX, bottomEdgeY + RewardItemOffsetX, 14, UiAnchor.BottomRight);
        else if (item != null && !item.Consumable && item.SlotType != 10)
        {
            if (item.HasCustomRarity && ItemRarityVisual.TryGet(item.Rarity, out ItemRarityVisual visual))
            {
                GradientText prefix = new GradientText(
                    visual.Prefix,
                    visual.GradientStart,
                    visual.GradientMiddle,
                    visual.GradientEnd,
                    14f,
                    FontType.Bold,
                    2f);
                // The prefix is shifted by its own width and height so its bottom-right corner
                // lands where the tags' bottom-right anchor would be: icon right edge + 3 and
                // bottom edge + 1.
                prefix.X = rightEdgeX - prefix.Width - RewardItemOffsetX + RewardPrefixOffsetX;
                prefix.Y = bottomEdgeY - prefix.Height + RewardItemOffsetX;
                parent.AddChild(prefix);
            }
            else
            {
                // A negative tier gives an empty string, so no tier tag is drawn.
                string tierText = item.Tier >= 0 ? $"T{item.Tier}" : "";
                if (!string.IsNullOrWhiteSpace(tierText))
                    AddSlotTag(parent, tierText, 0xFFFFFF, rightEdgeX - RewardItemOffsetX + RewardPrefixOffsetX, bottomEdgeY + RewardItemOffsetX, 14, UiAnchor.BottomRight);
            }
        }
    }

    private static void AddSlotTag(Sprite parent, string text, uint color, int x, int y, int fontSize, UiAnchor anchor)
    {
        // The two-pixel black outline keeps small tags readable over the item art.
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = color,
            Anchor = anchor,
            OutlineThickness = 2,
            OutlineColor = 0
        }));
    }

    private void AddProgressBar(int x, int y, int width, int height, float progress)
    {
        // Draws an outline of four shifted copies first, then the empty bar, then a tinted copy
        // clipped to the filled width.
        foreach ((int offsetX, int offsetY) in GetSlotBevelOffsets())
        {
            ThreeSliceBarImage shadow = new ThreeSliceBarImage("Hud/BarBackground", width, height) { X = x + offsetX, Y = y + offsetY };
            shadow.SetTint(0, 1, 1, 0);
            _content.AddChild(shadow);
        }

        ThreeSliceBarImage empty = new ThreeSliceBarImage("Hud/BarBackground", width, height) { X = x, Y = y };
        _content.AddChild(empty);
        ThreeSliceBarImage filled = new ThreeSliceBarImage("Hud/BarBackground", width, height) { X = x, Y = y };
        filled.SetTint(0xD56B00, 1, 3.35f, 0x301200);
        // The filled width is the rounded width * progress. For example, 430 * 0.25 = 107.5, which
        // MathF.Round's round-half-to-even turns into 108 px.
        filled.ResizeClipped((int)Math.Max(0, MathF.Round(width * Math.Clamp(progress, 0f, 1f))), width, height);
        _content.AddChild(filled);
    }

    /// <summary>
    /// These are the four one-pixel neighbour offsets shared by every outline drawn in this window.
    /// </summary>
    private static IEnumerable<(int X, int Y)> GetSlotBevelOffsets()
    {
        yield return (-1, 0);
        yield return (1, 0);
        yield return (0, -1);
        yield return (0, 1);
    }

    private static bool HasAnyClaimableReward()
    {
        // Only levels 1 through the current level are checked. A level of 0 or below skips the
        // loop and returns false.
        for (int level = 1; level <= BattlePassState.Level; level++)
        {
            if (BattlePassState.HasFreeReward(level) && !BattlePassState.IsFreeClaimed(level))
                return true;
            // Premium rewards count only while premium is active.
            if (BattlePassState.Premium && !string.IsNullOrWhiteSpace(BattlePassState.GetPremiumReward(level)) &&
                !BattlePassState.IsPremiumClaimed(level))
                return true;
        }
        return false;
    }

    private void OnScroll(MouseEvent args)
    {
        // Each wheel event moves exactly one column, whatever the size of Delta. A positive delta
        // moves toward lower levels.
        int scrollX = _trackScrollX - Math.Sign(args.Delta) * TrackScrollStep;
        SetTrackScroll(scrollX);
    }

    private void SetTrackScroll(int scrollX)
    {
        // The offset is clamped and the existing track sprite is moved, so scrolling never
        // triggers a rebuild.
        _trackScrollX = Math.Clamp(scrollX, 0, GetMaxTrackScroll());
        if (_trackContent != null)
            _trackContent.X = -_trackScrollX;
    }

    private void EnsureScrollPosition()
    {
        if (_scrollInitialized)
        {
            // Later refreshes only re-clamp the saved offset.
            _trackScrollX = Math.Clamp(_trackScrollX, 0, GetMaxTrackScroll());
            return;
        }

        // Levels below 1 are treated as 1. The level's slot centre is then placed in the middle of
        // the viewport: level 20 gives 19 * 66 + 28 = 1282, minus 524, for an offset of 758. Level
        // 1 clamps to 0.
        int level = Math.Clamp(Math.Max(1, BattlePassState.Level), 1, TotalLevels);
        int activeX = (level - 1) * TrackScrollStep + SlotSize / 2;
        _trackScrollX = Math.Clamp(activeX - TrackViewportWidth / 2, 0, GetMaxTrackScroll());
        _scrollInitialized = true;
    }

    private static int GetMaxTrackScroll()
    {
        // The track is 100 * 56 + 99 * 10 = 6590 px wide, which gives a maximum offset of 6590 -
        // 1048 = 5542.
        int contentWidth = SlotSize * TotalLevels + SlotGap * (TotalLevels - 1);
        return Math.Max(0, contentWidth - TrackViewportWidth);
    }

    private static Alloy.UiLib.Data.TextureInfo GetItemTexture(ushort type)
    {
        // The item's own icon texture is used when it has non-zero size; otherwise the texture
        // comes from the game atlas by type.
        if (!ObjectLibrary.TypeToItem.TryGetValue(type, out var item) ||
            item.IconTexture.W == 0 || item.IconTexture.H == 0)
        {
            return TextureHelper.FromGameAtlas(type);
        }

        return TextureHelper.Create(item.IconTexture, Alloy.UiLib.Enums.TextureType.Tile, true);
    }

    private static (byte R, byte G, byte B) SplitColor(uint color)
    {
        // Splits a 0xRRGGBB value into bytes; for example, 0x123456 gives (0x12, 0x34, 0x56). Any
        // bits above 24 are dropped.
        return ((byte)(color >> 16 & 0xff), (byte)(color >> 8 & 0xff), (byte)(color & 0xff));
    }

    private static string FormatSeasonTimeLeft()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The season is taken to end at midnight UTC on the first day of the next month. For
        // example, noon on day 30 of a 31-day month leaves 1d 12h 0m.
        DateTimeOffset nextSeason = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
        TimeSpan remaining = nextSeason - now;
        if (remaining <= TimeSpan.Zero)
            return "0d 0h 0m";
        // This value is computed only during Refresh, so the shown time changes only when the
        // window rebuilds.
        return $"{remaining.Days}d {remaining.Hours}h {remaining.Minutes}m";
    }

    private static (int X, int Y, float Alpha)[] BuildRarityAuraOffsets()
    {
        List<(int X, int Y, float Alpha)> offsets = [];
        // Builds rings from radius 4 inward to 1. Alpha rises from 0.08 on the outside to 0.22 on
        // the inside, giving a glow that fades outward.
        for (int radius = 4; radius >= 1; radius--)
        {
            float alpha = radius switch
            {
                4 => 0.08f,
                3 => 0.11f,
                2 => 0.16f,
                _ => 0.22f
            };
            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    if (x == 0 && y == 0)
                        continue;
                    double distance = Math.Sqrt(x * x + y * y);
                    // Each point falls into exactly one ring, the one where radius - 1 < distance
                    // <= radius. For example, (1, 1) has distance 1.414, so it joins ring 2 and
                    // not ring 1.
                    if (distance <= radius && distance > radius - 1)
                        offsets.Add((x, y, alpha));
                }
            }
        }
        // The list is copied into a fixed array for the static field.
        return [.. offsets];
    }

    private static void Clear(Sprite sprite)
    {
        // Children are removed from index 0 until none are left, which empties the sprite before a
        // rebuild.
        while (sprite.NumChildren > 0)
            sprite.RemoveChildAt(0);
    }
}
