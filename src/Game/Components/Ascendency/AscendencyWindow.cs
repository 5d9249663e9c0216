/*
 * Window for viewing and choosing an ascendency path. Building it resets and re-requests the
 * shared status. OnFrame watches AscendencyState.Version and rebuilds the whole body through
 * Render whenever Version changes. Without a chosen path it shows a carousel of the class's paths,
 * their milestones and a two-click confirm button. With a chosen path it shows that path and its
 * fame progress. Cards that change place between renders slide from their old spots, and a pending
 * selection is re-requested every 10 seconds until a reply bumps the version.
 */
using System.Numerics;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Game.Objects;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using Common.Game;
using ColorRect = Alloy.UiLib.BuiltIn.ColorRect;

namespace RenlaLio.Game.Components.Ascendency;

public sealed class AscendencyWindow : Sprite
{
    private const int PanelWidth = 1280, ContentLeft = 48;
    /// <summary>
    /// With these values, ContentWidth is 1280 - 96 = 1184.
    /// </summary>
    private const int ContentWidth = PanelWidth - ContentLeft * 2;
    private Sprite _body;
    private bool _confirm, _pending;
    private long _pendingAt, _transitionAt;
    private readonly List<CharacterPortraitRect> _portraits = [];
    private readonly Dictionary<string, Sprite> _cards = [];
    /// <summary>
    /// One entry per card that moved during the last render, holding its start and end positions
    /// for the slide animation.
    /// </summary>
    private readonly List<(Sprite Card, int FromX, int FromY, int ToX, int ToY)> _motions = [];
    private int _version = -1;
    /// <summary>
    /// An empty value means no path is picked yet. Render then falls back to the class's first
    /// path.
    /// </summary>
    private string _selected = "";

    public AscendencyWindow(Action close)
    {
        MouseEnabled = true;
        GameWindowStyle.AddWindowChrome(
            this,
            "Ascendency",
            close,
            new ColorTransform(0.82f, 0.64f, 0.38f, 1f));
        
        // The reset clears Status, so the first Render shows "Loading..." until the server reply
        // bumps Version.
        AscendencyState.Reset();
        AscendencyState.Request();
        AddEventListener(Event.EnterFrame, OnFrame);
        Render();
    }

    public void Layout(int width, int height)
    {
        GameWindowStyle.LayoutCentered(this, width, height);
    }

    private void OnFrame()
    {
        // Any version change ends the saving and confirm states, because the reply is what settles
        // a pending selection.
        if (_version != AscendencyState.Version)
        {
            _pending = false;
            _confirm = false;
            Render();
        }
        // While a selection is pending, the request is repeated whenever more than 10000 ms of
        // TickCount64 have passed without a reply.
        if (_pending && Environment.TickCount64 - _pendingAt > 10000)
        {
            _pendingAt = Environment.TickCount64;
            AscendencyState.Request();
        }
        // The slide runs over 240 ms with cubic ease-out. For example, at 120 ms amount is 0.5 and
        // eased is 1 - 0.125 = 0.875, so a card moving from X 300 to X 500 sits at 475.
        float amount = Math.Clamp((Environment.TickCount64 - _transitionAt) / 240f, 0, 1);
        float eased = 1 - MathF.Pow(1 - amount, 3);
        foreach (var motion in _motions)
        {
            motion.Card.X = (int)MathF.Round(motion.FromX + (motion.ToX - motion.FromX) * eased);
            motion.Card.Y = (int)MathF.Round(motion.FromY + (motion.ToY - motion.FromY) * eased);
        }
        // Portraits are reapplied every frame so they follow the local player's current look.
        foreach (var portrait in _portraits) ApplyOrdinaryAppearance(portrait);
    }

    /// <summary>
    /// Throws away and rebuilds the whole body. Card positions are recorded before _cards is
    /// cleared so the carousel can animate moves.
    /// </summary>
    private void Render()
    {
        _version = AscendencyState.Version;
        _portraits.Clear();
        _motions.Clear();
        var oldPositions = new Dictionary<string, (int X, int Y)>();
        foreach (var (id, card) in _cards) oldPositions[id] = (card.X, card.Y);
        _cards.Clear();
        if (_body != null) RemoveChild(_body);
        _body = new Sprite { MouseEnabled = true };
        AddChild(_body);
        var status = AscendencyState.Status;
        if (status == null)
        {
            Text("Loading...", PanelWidth / 2, 340, 22, 0xFFFFFF, anchor: UiAnchor.Top);
            return;
        }
        var paths = AscendencyCatalog.ForClass(status.ClassName);
        var chosen = AscendencyCatalog.Find(status.Progress?.PathId);
        // A stored path that belongs to another class is treated as no choice.
        if (chosen?.ClassName != status.ClassName) chosen = null;
        if (chosen != null) _selected = chosen.Id;
        else if (AscendencyCatalog.Find(_selected)?.ClassName != status.ClassName) _selected = paths.Length > 0 ? paths[0].Id : "";
        var selected = AscendencyCatalog.Find(_selected);
        if (selected == null)
        {
            Text("No Ascendency paths are available for this class.", ContentLeft, 112, 22);
            return;
        }
        uint fame = status.Progress?.EarnedFame ?? 0;
        // The stage stays 0 until a path is chosen, so no milestone shows as reached.
        int stage = chosen == null ? 0 : AscendencyCatalog.Stage(status.Progress);
        // Once a path is chosen, only its panel and progress are shown, with no carousel or
        // selection controls.
        if (chosen != null)
        {
            RenderChosen(chosen);
            RenderProgress(chosen, stage, fame, true);
            return;
        }
        RenderCarousel(paths, selected, oldPositions);
        RenderProgress(selected, stage, fame, false);
        RenderSelection(status, selected);
    }

    private void RenderCarousel(AscendencyPath[] paths, AscendencyPath selected, Dictionary<string, (int, int)> oldPositions)
    {
        // If the selected path is not found, FindIndex returns -1 and the index falls back to 0.
        int selectedIndex = Math.Max(0, Array.FindIndex(paths, path => path.Id == selected.Id));
        // Spacing shrinks as paths are added. 5 paths give 980 / 5 = 196, while 2 paths give 490,
        // which is capped at 326.
        int spacing = Math.Min(326, 980 / Math.Max(1, paths.Length));
        // Offsets run from 1 to the path count, so the selected card (offset equals the count) is
        // added last among the cards.
        for (int offset = 1; offset <= paths.Length; offset++)
        {
            int index = (selectedIndex + offset) % paths.Length;
            int relative = offset % paths.Length;
            // This wraps offsets into a signed position around the center. With 5 paths, offsets 1
            // to 5 become 1, 2, -2, -1, 0, and the centered card gets X 640 - 136 = 504.
            if (relative > paths.Length / 2) relative -= paths.Length;
            bool center = index == selectedIndex;
            var path = paths[index];
            int cardX = PanelWidth / 2 + relative * spacing - 136;
            int cardY = center ? 91 : 111;

            var card = new Sprite { X = cardX, Y = cardY, MouseEnabled = true };
            _body.AddChild(card);
            _cards[path.Id] = card;
            Rect(0, 0, 272, 196, center ? 0x242329u : 0x1C1D22u, target: card);
            Rect(0, 0, 272, 2, path.Color, center ? 1 : 0.35f, card);
            Rect(0, 194, 272, 2, path.Color, center ? 1 : 0.25f, card);
            Rect(1, 2, 1, 192, path.Color, 0.2f, card);
            Rect(270, 2, 1, 192, path.Color, 0.2f, card);
            Rect(64, 148, 144, 3, path.Color, center ? 0.7f : 0.25f, card);
            Portrait(card, path, 136, center ? 12 : 24, center ? 132 : 108);
            Text(path.Name, 136, 161, center ? 25 : 22, center ? Accent(path.Color) : 0xB9BBC4, 252, UiAnchor.Top, card);
            // A per-iteration copy of the index for the click handler.
            int capturedIndex = index;
            card.AddEventListener(MouseEvent.LeftClick, (Event args) =>
            {
                // Stops the click from going on to other listeners.
                args.StopImmediatePropagation();
                SelectPath(paths, capturedIndex);
            });
            // Only a card that existed before and changed position is put back at its old spot and
            // queued for the slide. New cards appear directly in place.
            if (oldPositions.TryGetValue(path.Id, out var old) && (old.Item1 != cardX || old.Item2 != cardY))
            {
                card.X = old.Item1;
                card.Y = old.Item2;
                _motions.Add((card, old.Item1, old.Item2, cardX, cardY));
            }
        }
        // The slide clock restarts on every render, and renders without moves simply leave
        // _motions empty.
        _transitionAt = Environment.TickCount64;
        // The arrows pass selectedIndex plus or minus one, and SelectPath wraps that into range.
        var left = new GameWindowButton("<", 44, 48, () => SelectPath(paths, selectedIndex - 1), 26,
            0x343039u, 0x554958u, 0x29252Du, "") { X = 62, Y = 174 };
        var right = new GameWindowButton(">", 44, 48, () => SelectPath(paths, selectedIndex + 1), 26,
            0x343039u, 0x554958u, 0x29252Du, "") { X = PanelWidth - 62 - 44, Y = 174 };
        // The arrows are disabled while saving or when there is only one path.
        left.SetEnabled(!_pending && paths.Length > 1);
        right.SetEnabled(!_pending && paths.Length > 1);
        _body.AddChild(left);
        _body.AddChild(right);
    }

    private void RenderChosen(AscendencyPath path)
    {
        Rect(ContentLeft, 122, 316, 542, 0x1C1D22u);
        Rect(ContentLeft, 122, 316, 3, path.Color, 0.8f);
        Portrait(_body, path, 206, 178, 224);
        Rect(108, 434, 196, 4, path.Color, 0.6f);
        Text(path.Name, 206, 471, 31, Accent(path.Color), 292, UiAnchor.Top);
        // The rank shown is clamped to the range 1 to 5.
        Text($"ASCENDENCY RANK {Math.Clamp(AscendencyCatalog.Stage(AscendencyState.Status?.Progress), 1, 5)} / 5",
            206, 525, 18, Accent(path.Color), 280, UiAnchor.Top);
        Text("Your chosen skin stays equipped as your Ascendency progresses.", 76, 566, 15,
            0xC6C6CC, 260);
    }

    private void RenderProgress(AscendencyPath path, int stage, uint fame, bool chosen)
    {
        // The chosen layout sits to the right of the 316-wide path panel, with width 1280 - 48 -
        // 394 = 838. The unchosen layout spans ContentWidth under the carousel.
        int x = chosen ? 394 : ContentLeft;
        int y = chosen ? 122 : 324;
        int width = chosen ? PanelWidth - 48 - x : ContentWidth;
        int rowHeight = chosen ? 79 : 48;
        int headerHeight = chosen ? 98 : 46;
        // For example, 5 milestones in the unchosen layout give a height of 46 + 48 * 5 + 10 =
        // 296.
        int height = headerHeight + rowHeight * path.Milestones.Length + (chosen ? 44 : 10);
        Rect(x, y, width, height, 0x1C1D22u);
        Rect(x, y, width, 2, path.Color, 0.7f);
        if (chosen)
        {
            Text("ASCENDENCY FAME", x + 22, y + 19, 16, 0xAAAAB5);
            // The last threshold is treated as the maximum fame.
            Text(fame.ToString("N0") + " / " + AscendencyCatalog.Thresholds[^1].ToString("N0"),
                x + width - 22, y + 18, 18, Accent(path.Color), 300, UiAnchor.TopRight);
            Rect(x + 22, y + 49, width - 44, 5, 0x101216u);
            // The fill is the fame fraction of the last threshold, capped at 1 so the bar never
            // overflows.
            Rect(x + 22, y + 49, (int)((width - 44) * Math.Min(1f, fame / (float)AscendencyCatalog.Thresholds[^1])), 5,
                path.Color);
            // When the stage reaches the milestone count, everything is unlocked. Otherwise it
            // shows the gap to the next threshold: fame 1200 against 2000 shows 800.
            Text(stage >= path.Milestones.Length ? "All milestones unlocked"
                : (AscendencyCatalog.Thresholds[stage] - fame).ToString("N0") + " Fame to the next milestone",
                x + 22, y + 66, 15, 0xC6C6CC, width - 44);
        }
        else
        {
            Text(path.Name, x + 22, y + 14, 20, Accent(path.Color));
            Text("PROGRESSION", x + width - 22, y + 17, 14, 0xAAAAB5, 190, UiAnchor.TopRight);
        }
        for (int i = 0; i < path.Milestones.Length; i++)
        {
            int rowY = y + headerHeight + i * rowHeight;
            // Rows below the stage are unlocked, and the row at the stage is next. Neither applies
            // in the preview layout.
            bool unlocked = chosen && stage > i;
            bool current = chosen && stage == i;
            uint color = unlocked || current ? Accent(path.Color) : 0x9295A2u;
            Rect(x + 22, rowY, width - 44, rowHeight - 5, current ? 0x303039u : i % 2 == 0 ? 0x24252Cu : 0x202128u);
            Rect(x + 22, rowY, 3, rowHeight - 5, color, unlocked || current ? 1 : 0.3f);
            Text((i + 1).ToString("00"), x + 39, rowY + 10, 20, color, 36);
            // A threshold of 0 marks a milestone granted on choosing the path.
            Text(AscendencyCatalog.Thresholds[i] == 0 ? "ON CHOICE" : AscendencyCatalog.Thresholds[i].ToString("N0") + " FAME", x + 86, rowY + 12, 14, color, 116);
            Text(path.Milestones[i], x + 217, rowY + 8, chosen ? 17 : 16, unlocked ? 0xEFEFF3u : 0xC4C5CEu,
                width - 253);
            if (chosen)
            {
                Text(unlocked ? "UNLOCKED" : current ? "NEXT" : "LOCKED", x + 86, rowY + 35, 11,
                    unlocked ? Accent(path.Color) : 0xA3A6B1u, 116);
            }
        }
        if (chosen) Text(path.Tradeoff, x + 22, y + height - 29, 16, 0xD89A89, width - 44);
    }

    private void RenderSelection(AscendencyStatus status, AscendencyPath selected)
    {
        bool eligible = AscendencyCatalog.Eligible(selected, status.Level, status.Maxed, status.FullyExalted);
        // Message priority is: saving, then confirming, then a server result, then the tradeoff or
        // the eligibility requirement.
        string message = _pending ? "Saving selection..."
            : _confirm ? $"Confirm {selected.Name}?"
            : !string.IsNullOrWhiteSpace(status.Result) ? status.Result
            : eligible ? selected.Tradeoff : "Requires level 20 and 16/16 potion tracks.";
        Text(message, PanelWidth / 2, 625, 16, _confirm ? 0xE9CB86u : 0xC8A99F, ContentWidth, UiAnchor.Top);
        var confirmButton = new GameWindowButton(_pending ? "Saving..." : !eligible ? "Locked"
            : _confirm ? "Confirm selection" : "Choose " + selected.Name, 300, 42, () =>
            {
                // Clicks are ignored while saving, when the path is ineligible, or once the server
                // reports a chosen path.
                if (_pending || !eligible || AscendencyCatalog.Find(AscendencyState.Status?.Progress?.PathId) != null) return;
                // The first click only arms the confirmation. The second click sends the
                // selection.
                if (!_confirm)
                {
                    _confirm = true;
                    Render();
                    return;
                }
                _pending = true;
                _pendingAt = Environment.TickCount64;
                // The selection stays pending until a reply changes Version, which OnFrame uses to
                // clear it.
                AscendencyState.Select(_selected);
                Render();
            }, 19, 0x426A36u, 0x587B48u, 0x2D4326u, "")
        { X = (PanelWidth - 300) / 2, Y = 654 };
        confirmButton.SetEnabled(eligible && !_pending);
        _body.AddChild(confirmButton);
        // Cancel appears only while a confirmation is armed, and it just disarms it.
        if (_confirm && !_pending)
        {
            _body.AddChild(new GameWindowButton("Cancel", 140, 42, () =>
            {
                _confirm = false;
                Render();
            }, 18, 0x44444Au, 0x55555Bu, 0x333339u, "")
            { X = 804, Y = 654 });
        }
    }

    private void SelectPath(AscendencyPath[] paths, int index)
    {
        // Browsing is blocked when there are no paths, while saving, or after a path is chosen.
        if (paths.Length == 0 || _pending || AscendencyCatalog.Find(AscendencyState.Status?.Progress?.PathId) != null) return;
        // This wraps negative indexes as well: with 4 paths, -1 becomes (-1 + 4) % 4 = 3.
        index = (index % paths.Length + paths.Length) % paths.Length;
        if (_selected == paths[index].Id) return;
        _selected = paths[index].Id;
        // Changing the path drops any armed confirmation.
        _confirm = false;
        Render();
    }

    /// <summary>
    /// Moves each RGB channel 35% of the way toward 255 with integer math. For example, 100 becomes
    /// 100 + 155 * 35 / 100 = 154. Any bits above the low 24 are dropped.
    /// </summary>
    private static uint Accent(uint color)
    {
        static uint Lift(uint channel)
        {
            return channel + (255 - channel) * 35 / 100;
        }
        return (Lift((color >> 16) & 255) << 16) | (Lift((color >> 8) & 255) << 8) | Lift(color & 255);
    }

    private void Portrait(Sprite target, AscendencyPath path, int centerX, int y, int size)
    {
        // The frame is 72% of size and bottom-aligned near 90% of it. For size 132 at y 12, the
        // frame is 95 and Y is 12 + 118 - 95 + 4 = 39.
        int frameSize = (int)(size * 0.72f);
        var portrait = target.AddChild(new CharacterPortraitRect(frameSize, frameSize)
        {
            X = centerX - frameSize / 2,
            Y = y + (int)(size * 0.9f) - frameSize + 4
        });
        ApplyOrdinaryAppearance(portrait);
        _portraits.Add(portrait);
    }

    private static void ApplyOrdinaryAppearance(CharacterPortraitRect portrait)
    {
        var player = Map.LocalPlayer;
        // Without a player or type, the character type falls back to global data. If it is still
        // 0, the status class name is looked up.
        var type = player?.Type ?? Data.GlobalData.CharacterType;
        if (type == 0)
            Assets.Libraries.ObjectLibrary.IdToObjectType.TryGetValue(
                RenlaLio.Game.Components.Ascendency.AscendencyState.Status?.ClassName ?? "", out type);
        ushort skin = player?.Skin ?? 0;
        // Ascendency skins are swapped for the base skin, so portraits show the ordinary look.
        if (AscendencyCatalog.IsAscendencySkin(skin)) skin = 0;
        portrait.SetAppearance(type, skin, player?.Texture1Id ?? 0, player?.Texture2Id ?? 0);
    }

    /// <summary>
    /// Shapes go to the body unless a card is given.
    /// </summary>
    private void Rect(int x, int y, int width, int height, uint color, float alpha = 1,
        Sprite target = null)
    {
        (target ?? _body).AddChild(new ColorRect(new()
        {
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Color = color,
            Alpha = alpha
        }));
    }

    /// <summary>
    /// A maxWidth of -1 is the default when no wrap width is passed.
    /// </summary>
    private void Text(string value, int x, int y, int size, uint color = 0xFFFFFF, int maxWidth = -1,
        UiAnchor anchor = UiAnchor.TopLeft, Sprite target = null)
    {
        (target ?? _body).AddChild(new SimpleText(new TextConfig
        {
            Text = value,
            X = x,
            Y = y,
            FontSize = size,
            Color = color,
            FontType = FontType.FallbackBold,
            MaxWidth = maxWidth,
            Anchor = anchor
        }));
    }
}
