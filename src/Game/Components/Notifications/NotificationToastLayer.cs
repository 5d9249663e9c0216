/*
 * Shows each new notification for five seconds as a toast in the HUD's notification slot beside
 * the effects row, which moves aside while it shows; a click on the toast opens the notification
 * centre. A trade or guild invitation shown in that slot ends the toast.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Components.Hud;

namespace RenlaLio.Game.Components.Notifications;

public sealed class NotificationToastLayer : Sprite
{
    private const int ToastWidth = 236;
    private const int ToastHeight = 74;
    private const double ShowMs = 5000;

    private readonly Sprite _toast = new() { MouseEnabled = true };
    private readonly SimpleText _title;
    private readonly SimpleText _message;
    private double _shownAt = double.MinValue;
    private int _width = 1280, _height = 720;

    public NotificationToastLayer()
    {
        AddChild(_toast);
        _toast.AddChild(new ColorRect(new ColorRectConfig { Width = ToastWidth, Height = ToastHeight, Color = 0x17171B, Alpha = 0.94f }));
        _toast.AddChild(new ColorRect(new ColorRectConfig { Width = 3, Height = ToastHeight, Color = 0xE7C85A }));
        _toast.AddChild(NotificationVisuals.Letter(12, 10, 24));
        _title = _toast.AddChild(new SimpleText(new TextConfig
        {
            Text = "", X = 44, Y = 10, FontSize = 16, FontType = FontType.Bold, Color = 0xE7C85A, OutlineThickness = 1, MaxWidth = ToastWidth - 54
        }));
        _message = _toast.AddChild(new SimpleText(new TextConfig
        {
            Text = "", X = 12, Y = 40, FontSize = 13, FontType = FontType.Bold, Color = 0xE0E0E0, OutlineThickness = 1, MaxWidth = ToastWidth - 20
        }));
        _toast.Visible = false;
        _toast.AddEventListener(MouseEvent.LeftClick, () =>
        {
            Hide();
            Map.GameSprite?.ToggleNotificationCenter(null, true);
        });

        AddEventListener(Event.AddedToStage, () => NotificationCenterState.Added.Add(Show));
        AddEventListener(Event.RemovedFromStage, () => NotificationCenterState.Added.Remove(Show));
        AddEventListener(Event.EnterFrame, OnFrame);
    }

    public void Resize(int width, int height)
    {
        _width = width;
        _height = height;
        Place();
    }

    private void Show(NotificationEntry entry)
    {
        _title.SetText(entry.Title);
        _message.SetText(entry.Message);
        _shownAt = Main.GetTime();
        _toast.Visible = true;
        Place();
        Map.GameSprite?.Hud.SetNotificationToastVisible(true);
    }

    private void Hide()
    {
        if (!_toast.Visible) return;
        _toast.Visible = false;
        Map.GameSprite?.Hud.SetNotificationToastVisible(false);
    }

    private void OnFrame()
    {
        // An invitation shown in the slot takes it over, so its Accept and Decline lie free.
        if (_toast.Visible && (Main.GetTime() - _shownAt > ShowMs || Map.GameSprite?.Hud is { } hud && (hud.TradeInvitation.Visible || hud.GuildInvitation.Visible))) Hide();
    }

    /// <summary>
    /// The anchor is in HUD units, so it is found for the unscaled size and scaled back.
    /// </summary>
    private void Place()
    {
        var scale = Stage.ScreenScale;
        if (scale.X <= 0 || scale.Y <= 0) return;
        var anchor = HudView.GetNotificationAnchor((int)(_width / scale.X), (int)(_height / scale.Y), ToastHeight);
        _toast.Scale = scale;
        _toast.X = (int)(anchor.X * scale.X);
        _toast.Y = (int)(anchor.Y * scale.Y);
    }
}
