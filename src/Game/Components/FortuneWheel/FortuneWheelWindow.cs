/*
 * Daily fortune wheel window. It draws the reward catalog as a wheel with sectors sized by weight,
 * plus a two-column list showing each reward's chance. It also holds the spin and status buttons,
 * a reset countdown and the latest receipt. The EnterFrame handler drives it: it ticks
 * FortuneWheelState, rebuilds through Refresh when the session Version changes, and turns sectors
 * and icons by the presentation rotation. It updates button states every frame and the countdown
 * once per second. A catalog that fails IsActiveCatalog clears the wheel and the list.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Crates;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using Alloy.UiLib.Rendering;
using Common.Game;
using OpenTK.Mathematics;
using System.Globalization;

namespace RenlaLio.Game.Components.FortuneWheel;

public sealed class FortuneWheelWindow : Sprite
{
    /// <summary>
    /// Wheel centre in window coordinates. Every mesh, icon and the pointer is placed relative to
    /// it.
    /// </summary>
    private const int CenterX = 335, CenterY = 370;

    private readonly SimpleText _status, _reset, _result;
    private readonly GameWindowButton _spin, _secondary;
    private readonly Sprite _wheel = new(), _catalog = new();
    /// <summary>
    /// Sized for eight rewards. Frame walks all eight entries, and Refresh picks one of eight
    /// colours per reward index.
    /// </summary>
    private readonly Sprite[] _icons = new Sprite[8], _sectors = new Sprite[8];

    private FortuneWheelReward[]? _rewards;
    /// <summary>
    /// Starting at -1 makes the first Frame run Refresh and set the result text.
    /// </summary>
    private int _version = -1, _resultVersion = -1;
    /// <summary>
    /// The whole second (now / 1000) for which the countdown was last drawn.
    /// </summary>
    private long _second = -1;
    /// <summary>
    /// Earliest time another automatic status request may go out, set 5000 ahead after each one.
    /// </summary>
    private double _nextRefresh;
    /// <summary>
    /// Tracks when rolling starts or stops, so the result text is rewritten at that moment.
    /// </summary>
    private bool _wasRolling;

    public FortuneWheelWindow(Action close)
    {
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, new ColorTransform(.76f, .63f, .35f));
        Text(this, "FORTUNE WHEEL", 64, 90, 30, 0xe8cb7a);
        Text(this, "One free spin every UTC day", 64, 129, 17, 0xc9c4b7);
        AddChild(_wheel);
        AddChild(_catalog);
        Text(this, "TODAY'S REWARDS", 650, 94, 24, 0xe8cb7a);
        _status = Text(this, "Checking the server...", 650, 132, 16, 0xded9cd);
        _reset = Text(this, "", CenterX, 596, 16, 0xd6ceb9, maxWidth: 550, anchor: UiAnchor.TopCenter);
        _result = Text(this, "Rewards are delivered to your Gift Chest.", 650, 592, 17, 0xd6ceb9);
        // Button labels are lambdas that Frame re-reads through RefreshText every frame.
        _spin = AddChild(new GameWindowButton(() => FortuneWheelState.Session.Busy ? "WAITING FOR SERVER" :
            FortuneWheelState.Session.HasPending ? "RETRY SAME FREE SPIN" : "FREE DAILY SPIN", 292, 48, FortuneWheelState.Spin,
            17, 0x7c622b, 0xa0803a, 0x56441e, "")
        { X = 64, Y = 638 });
        _secondary = AddChild(new GameWindowButton(() => FortuneWheelState.Presentation.IsRolling ? "SHOW RESULT" : "CHECK STATUS", 216, 48,
            () => {
                if (FortuneWheelState.Presentation.IsRolling)
                    FortuneWheelState.Presentation.Finish();
                else
                    FortuneWheelState.RequestStatus();
            }, 15, 0x343943, 0x49515f, 0x242a32, "")
        { X = 376, Y = 638 });
        AddEventListener<Event>(Event.EnterFrame, Frame);
        SystemHubNavigation.Add(this, SystemHubTab.FortuneWheel, close);
        // Runs once right away, so the window has content before its first EnterFrame.
        Frame();
    }

    public void Layout(int width, int height)
        => GameWindowStyle.LayoutCentered(this, width, height);

    private void Frame()
    {
        // Frame treats this value as milliseconds.
        double now = Main.GetTime();
        FortuneWheelState.Tick(now);
        FortuneWheelSession session = FortuneWheelState.Session;
        if (_version != session.Version)
        {
            _version = session.Version;
            Refresh();
        }
        if (_rewards != null)
        {
            double rotation = FortuneWheelState.Presentation.Rotation;
            for (int i = 0; i < _icons.Length; i++)
            {
                // Sectors turn through Rotation. Icons are moved along the circle instead, so they
                // stay upright.
                _sectors[i].Rotation = (float)rotation;
                // An icon sits at its sector's centre angle plus the rotation, on radius 164,
                // offset by 21 to centre the 42-pixel icon. At angle 0 with no rotation, that
                // gives X = 335 - 21 = 314 and Y = 370 - 164 - 21 = 185.
                double angle = FortuneWheelPresentation.CenterAngle(_rewards, i) + rotation - Math.PI / 2;
                _icons[i].X = CenterX + (int)Math.Round(Math.Cos(angle) * 164) - 21;
                _icons[i].Y = CenterY + (int)Math.Round(Math.Sin(angle) * 164) - 21;
            }
        }
        bool rolling = FortuneWheelState.Presentation.IsRolling;
        // Spin needs no roll in progress, an idle session, a free or pending spin, and an active
        // catalog.
        _spin.SetEnabled(!rolling && !session.Busy && (session.CanSpin || session.HasPending) && FortuneWheelState.IsActiveCatalog(session.Message?.Rewards));
        // While rolling, this button skips to the result. Otherwise it requests status whenever
        // the session is not busy.
        _secondary.SetEnabled(rolling || !session.Busy);
        _spin.RefreshText();
        _secondary.RefreshText();
        long second = (long)(now / 1000);
        if (_second != second)
        {
            _second = second;
            TimeSpan remaining = TimeSpan.FromMilliseconds(session.RemainingMs(now));
            _reset.SetText(session.Message == null ? "Daily availability is verified by the server." :
                session.CanSpin ? "Today's free spin is ready." :
                $"Next UTC reset: {(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}");
            // Once the countdown reaches zero, asks the server again at most every 5 seconds until
            // the state changes.
            if (session.Fresh && session.RemainingMs(now) == 0 && !session.Busy && !session.HasPending && now >= _nextRefresh)
            {
                _nextRefresh = now + 5000;
                FortuneWheelState.RequestStatus();
            }
        }
        // Rewritten on a new receipt or a change in rolling, so the reward stays hidden until the
        // wheel stops.
        if (_resultVersion != session.ReceiptVersion || _wasRolling != rolling)
        {
            _resultVersion = session.ReceiptVersion;
            _wasRolling = rolling;
            FortuneWheelResult? receipt = session.Receipt;
            _result.SetText(rolling ? "Your reward is confirmed. The wheel is slowing down..." :
                receipt == null
                    ? "Rewards are delivered to your Gift Chest."
                    : "REWARD STORED · " + receipt.UtcDay + "\n" +
                      Name(receipt.ItemType, session.Message?.Rewards[receipt.RewardIndex].ItemId) + "  x" +
                      receipt.Quantity.ToString(CultureInfo.InvariantCulture) + "  ·  Gift Chest");
        }
    }

    private void Refresh()
    {
        FortuneWheelSession session = FortuneWheelState.Session;
        // Status priority: error, then busy, free spin, pending retry, used today, and finally
        // none.
        _status.SetText(!string.IsNullOrWhiteSpace(session.Error) ? session.Error :
            session.Busy ? "Checking the server..." :
            session.CanSpin ? "FREE SPIN AVAILABLE" :
            session.HasPending ? "A reserved spin is waiting. Retry safely." :
            session.Receipt != null ? "Today's free spin has been used." : "No free spin is currently available.");
        FortuneWheelReward[]? rewards = session.Message?.Rewards;
        if (!FortuneWheelState.IsActiveCatalog(rewards))
        {
            Clear(_wheel);
            Clear(_catalog);
            _rewards = null;
            // A catalog that arrived but is not active overrides the status text.
            if (rewards != null) _status.SetText("This reward catalog is unavailable. Refresh server status.");
            return;
        }
        // Compares array references, so the same catalog is not rebuilt.
        if (_rewards == rewards)
            return;
        _rewards = rewards;
        Clear(_wheel);
        Clear(_catalog);
        // A dark background disc of radius 224, then a gold ring from radius 217 to 222.
        _wheel.AddChild(new FortuneWheelMesh(224, 0, 0, Math.PI * 2, 0x171a20) { X = CenterX, Y = CenterY });
        _wheel.AddChild(new FortuneWheelMesh(222, 217, 0, Math.PI * 2, 0xb89a52) { X = CenterX, Y = CenterY });
        // Each sector's arc and chance is its weight over the total. Weights 1, 1 and 2 give arcs
        // of PI/2, PI/2 and PI, and chances of 25%, 25% and 50%.
        double total = rewards.Sum(r => r.Weight), start = 0;
        uint[] colors = [0x41485C, 0x465848, 0x5A444A, 0x435868, 0x68593E, 0x504562, 0x3D5854, 0x635047];
        for (int i = 0; i < rewards.Length; i++)
        {
            FortuneWheelReward reward = rewards[i];
            double arc = Math.PI * 2 * reward.Weight / total;
            // Leaves a 0.008-radian gap on each side, with a minimum arc of 0.005 so very small
            // weights still show.
            _sectors[i] = _wheel.AddChild(new FortuneWheelMesh(216, 0, start + .008, Math.Max(.005, arc - .016), colors[i]) { X = CenterX, Y = CenterY });
            start += arc;
            _icons[i] = new CrateRewardSlot(reward.ItemType, 42);
            // Two columns by index: i % 2 picks the column and i / 2 the row, so i = 3 lands at
            // (928, 284).
            Sprite item = new() { X = 650 + i % 2 * 278, Y = 187 + i / 2 * 97 };
            GameWindowStyle.AddPanelFrame(item, 0, 0, 264, 88, new ColorTransform(.42f, .43f, .48f));
            item.AddChild(new CrateRewardSlot(reward.ItemType, 56) { X = 10, Y = 14 });
            Text(item, Name(reward.ItemType, reward.ItemId), 76, 13, size: 15, color: 0xf0eada, maxWidth: 178);
            Text(item, "x" + reward.Quantity.ToString(CultureInfo.InvariantCulture), 76, 40, size: 14, color: 0xded9cc);
            Text(item, (reward.Weight / total * 100).ToString("0.##", CultureInfo.InvariantCulture) + "% chance", 76, 61, size: 13, color: 0xc5b47d);
            _catalog.AddChild(item);
        }
        // Icons are added after every sector, so they draw on top.
        foreach (Sprite icon in _icons)
            _wheel.AddChild(icon);
        // The hub, fame icon and pointer go last so they sit above everything. The pointer's tip
        // points down into the wheel just above its rim.
        _wheel.AddChild(new FortuneWheelMesh(49, 0, 0, Math.PI * 2, 0xb89a52) { X = CenterX, Y = CenterY });
        _wheel.AddChild(new FortuneWheelMesh(44, 0, 0, Math.PI * 2, 0x20252d) { X = CenterX, Y = CenterY });
        _wheel.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas("Currency/Fame"), X = CenterX - 20, Y = CenterY - 20,
            Width = 40, Height = 40, GlowEnabled = false, OutlineEnabled = true, OutlineThickness = 1
        }));
        _wheel.AddChild(new FortuneWheelPointer { X = CenterX - 16, Y = CenterY - 235 });
    }

    /// <summary>
    /// Prefers the item library's display name, then the fallback, then "Unknown reward".
    /// </summary>
    private static string Name(ushort type, string? fallback)
        => ObjectLibrary.TypeToItem.TryGetValue(type, out ItemDesc? item) ? item.DisplayName : fallback ?? "Unknown reward";

    private static void Clear(Sprite sprite)
    {
        // Removes index 0 repeatedly until no children remain.
        while (sprite.NumChildren > 0)
            sprite.RemoveChildAt(0);
    }

    private static SimpleText Text(Sprite target, string text, int x, int y, int size, uint color, int maxWidth = 550,
        UiAnchor anchor = UiAnchor.TopLeft)
        => target.AddChild(new SimpleText(new TextConfig
        {
            Text = text, X = x, Y = y, FontSize = size, FontType = FontType.Bold,
            Color = color, MaxWidth = maxWidth, Anchor = anchor, OutlineThickness = 1
        }));
}
