/*
 * The answer to a guild request: whether it succeeded and a message, shown in the chat box.
 */
using RenlaLio.Game.Components.Hud.Chat;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// A pooled incoming packet. Read takes a boolean and then a string, Handle echoes the string
    /// to the chat box, and Reset clears both for reuse.
    /// </summary>
    public class GuildResult : IncomingPacket<GuildResult>
    {
        public bool Success;
        public string ErrorText;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.GuildResult;
            }
        }

        public override void Reset()
        {
            Success = false;
            ErrorText = null;
        }

        public override void Read(ref SpanReader reader)
        {
            Success = reader.ReadBoolean();
            ErrorText = reader.ReadUTF();
        }

        public override void Handle()
        {
            // Success is not consulted. Any non-empty text is shown stamped with Main.GetTime(),
            // whether the request succeeded or not, and an empty or null text adds no chat line.
            if (!string.IsNullOrEmpty(ErrorText))
                ChatBox.AddChatLine.Dispatch(new(Main.GetTime(), "", 0, "", ErrorText));
        }

        public override string ToString()
        {
            return $"Success: {Success}, ErrorText: {ErrorText}";
        }
    }
}
