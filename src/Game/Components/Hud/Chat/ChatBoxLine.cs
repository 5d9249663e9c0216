/*
 * The sprite of one chat line: "<name>: text" for a player, the bare text in yellow for the
 * server, and whispers in blue ("To <name>:" for one sent, "<name>:" for one received).
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Game.Components.Hud.Chat;

public sealed class ChatBoxLine : Sprite
{
    private const int MaxWidth = 420;

    public ChatBoxLine(ChatBoxLineData data)
    {
        MouseEnabled = false;
        bool server = string.IsNullOrEmpty(data.Name);
        bool whisper = !server && !string.IsNullOrEmpty(data.Recipient);
        string text = server ? data.Text
            : whisper && !data.ToMe ? $"To <{data.Recipient}>: {data.Text}"
            : $"<{data.Name}>: {data.Text}";
        uint color = server ? 0xFFFF75u : whisper ? 0x61D6FFu : 0xFFFFFFu;
        AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            FontSize = 15,
            FontType = FontType.Bold,
            Color = color,
            OutlineThickness = 1,
            MaxWidth = MaxWidth
        }));
    }
}
