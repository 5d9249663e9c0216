/*
 * The chat box in the lower left: the last lines received, newest at the bottom, and an input
 * line that Enter opens. Enter again sends the typed text to the server as PlayerText (a line
 * starting with / is a command) and closes the input; Escape closes it unsent. While it is open
 * the movement keys are off. OnChatOpen opens it with text already typed (the whisper pre-fill),
 * and AddChatLine adds a line. The box's Y is its bottom edge.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Platform;
using RenlaLio.Display;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.Hud.Chat;

public sealed class ChatBox : Sprite
{
    public static readonly Signal<ChatBoxLineData> AddChatLine = new();
    public static readonly Signal<string> OnChatOpen = new();

    private const int MaxLines = 10;
    private const int BoxWidth = 420;
    private const int InputHeight = 28;
    private const int Padding = 12;

    private readonly List<ChatBoxLineData> _lines = [];
    private readonly Sprite _lineLayer = new() { MouseEnabled = false };
    private readonly ColorRect _inputBackground;
    private readonly TextInput _input;
    private Stage _stage;
    private bool _openOnKeyUp;

    public bool IsOpen { get; private set; }

    /// <summary>
    /// True while a chat box takes the keyboard, so keys are not read as game actions.
    /// </summary>
    public static bool Typing { get; private set; }

    public ChatBox()
    {
        AddChild(_lineLayer);
        _inputBackground = AddChild(new ColorRect(new ColorRectConfig
        {
            X = Padding,
            Y = -InputHeight - Padding,
            Width = BoxWidth,
            Height = InputHeight,
            Color = 0x000000,
            Alpha = 0.55f
        }));
        _input = AddChild(new TextInput(new InputConfig
        {
            X = Padding + 6,
            Y = -InputHeight - Padding + 5,
            Width = BoxWidth - 12,
            FontSize = 16,
            DefaultText = "",
            MaxCharacters = 128,
            FontType = FontType.Bold,
            OutlineThickness = 1,
            Color = 0xFFFFFF,
            ShowBox = false,
            // A click elsewhere takes the keyboard from the line, which closes the chat.
            OnUnfocus = () => Close()
        }));
        _inputBackground.Visible = _input.Visible = false;

        AddEventListener(Event.AddedToStage, OnStageEnter);
        AddEventListener(Event.RemovedFromStage, OnStageExit);
    }

    private void OnStageEnter()
    {
        _stage = Stage;
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyUp, OnKeyUp);
        AddChatLine.Add(OnAddLine);
        OnChatOpen.Add(Open);
    }

    private void OnStageExit()
    {
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyUp, OnKeyUp);
        _stage = null;
        AddChatLine.Remove(OnAddLine);
        OnChatOpen.Remove(Open);
        Close();
    }

    private void OnKeyDown(KeyboardEvent e)
    {
        if (e.Key is Key.Enter or Key.KeypadEnter)
        {
            if (IsOpen)
            {
                Send(_input.Text);
                Close();
            }
            // Enter opens the chat only over the world, not over a window or an overlay. It opens
            // when the key comes up, so the press does not also reach the new input line.
            else if (!OverlayManager.IsOpen && Map.GameSprite?.IsFullScreenUiOpen != true)
                _openOnKeyUp = true;
            e.StopImmediatePropagation();
        }
        else if (e.Key == Key.Escape && IsOpen)
        {
            Close();
            e.StopImmediatePropagation();
        }
    }

    private void OnKeyUp(KeyboardEvent e)
    {
        if (!_openOnKeyUp || e.Key is not (Key.Enter or Key.KeypadEnter)) return;
        _openOnKeyUp = false;
        Open("");
    }

    public void Open(string text)
    {
        IsOpen = true;
        Typing = true;
        _inputBackground.Visible = _input.Visible = true;
        _input.Focus();
        _input.SetText(text ?? "");
        UserInput.SetManualFocus(false);
        Map.GameSprite?.UserInput.ClearInput();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        Typing = false;
        _input.SetText("");
        _input.UnFocus();
        _inputBackground.Visible = _input.Visible = false;
        UserInput.SetManualFocus(true);
    }

    private static void Send(string text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = text;
        Client.QueuePacket(packet);
    }

    private void OnAddLine(ChatBoxLineData line)
    {
        _lines.Add(line);
        _lineLayer.AddChild(line.Sprite);
        if (_lines.Count > MaxLines)
        {
            _lineLayer.RemoveChild(_lines[0].Sprite);
            _lines.RemoveAt(0);
        }

        // Newest at the bottom, each line stacked on the one below it.
        int y = -InputHeight - Padding * 2;
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            var sprite = _lines[i].Sprite;
            y -= (int)sprite.Height + 2;
            sprite.X = Padding;
            sprite.Y = y;
        }
    }
}
