/*
 * The box of a key binding: it shows the bound key; a click makes it wait for the next key, which
 * becomes the binding (Escape gives up), and the change callback runs.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Platform;
using RenlaLio.State.SettingTypes;

namespace RenlaLio.Game.Components.Options.Ui;

/// <summary>
/// Shows a binding's scancode name, or "-" when the setting is null or its key is Unknown. A left
/// click subscribes OnKeyDown on the current stage and tints the box, and the next key press
/// unsubscribes and restores the tint. That key is stored through Value.Set and reported through
/// the callback, unless it is Escape or has an Unknown scancode. Leaving the stage also ends the
/// wait.
/// </summary>
public sealed class KeyCodeBox : Sprite
{
    private const int BoxWidth = 116;
    private const int BoxHeight = 36;

    private readonly Action _onChange;
    private readonly ColorRect _background;
    private readonly SimpleText _text;
    /// <summary>
    /// The stage that holds the KeyDown listener while waiting, and null otherwise; storing it lets
    /// EndWaiting unsubscribe from that same stage.
    /// </summary>
    private Stage _stage;

    public InputSetting Value { get; private set; }

    public bool Waiting => _stage != null;

    public KeyCodeBox(InputSetting setting, Action onChange)
    {
        Value = setting;
        _onChange = onChange;
        MouseEnabled = true;
        _background = AddChild(new ColorRect(new ColorRectConfig { Width = BoxWidth, Height = BoxHeight, Color = 0x27272A, MouseEnabled = true }));
        _text = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            X = BoxWidth / 2,
            Y = BoxHeight / 2,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = 0xF1ECE4,
            OutlineThickness = 1,
            Anchor = UiAnchor.Center
        }));
        AddEventListener(MouseEvent.LeftClick, (Event args) =>
        {
            // Keeps other listeners from handling the click that starts the wait.
            args.StopImmediatePropagation();
            BeginWaiting();
        });
        // Without this, a box removed mid-wait would leave its listener on the stage and keep
        // taking key presses.
        AddEventListener(Event.RemovedFromStage, EndWaiting);
        SetValue(setting);
    }

    public void SetValue(InputSetting setting)
    {
        Value = setting;
        _text.SetText(setting == null || setting.Key == Scancode.Unknown ? "-" : setting.Key.ToString());
    }

    private void BeginWaiting()
    {
        // A second click while waiting returns here, so the listener is never added twice.
        if (Stage == null || Waiting) return;
        _stage = Stage;
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _background.SetColor(0x5A3A36, 1f);
        _text.SetText("Press a key");
    }

    private void EndWaiting()
    {
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage = null;
        _background.SetColor(0x27272A, 1f);
    }

    private void OnKeyDown(KeyboardEvent e)
    {
        e.StopImmediatePropagation();
        EndWaiting();
        if (e.Key != Key.Escape && e.Code != Scancode.Unknown)
        {
            Value.Set(e.Code);
            _onChange();
        }
        // Replaces "Press a key" with the binding, whether or not it changed.
        SetValue(Value);
    }
}
