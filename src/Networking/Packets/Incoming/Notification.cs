/*
 * A notification for the notification centre: its kind (a NotificationKind name), title, message,
 * actor and payload. Handling stores it and plays the notification sound once per identity.
 */
using RenlaLio.Game.Components.Notifications;
using RenlaLio.Utils;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class Notification : IncomingPacket<Notification>
    {
        public string Kind;
        public string Title;
        public string Message;
        public string Actor;
        public string Payload;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Notification;
            }
        }

        public override void Reset()
        {
            // Reset clears all five strings to null, so a packet that is never read holds no text
            // from an earlier one.
            Kind = Title = Message = Actor = Payload = null;
        }

        public override void Read(ref SpanReader reader)
        {
            Kind = reader.ReadUTF();
            Title = reader.ReadUTF();
            Message = reader.ReadUTF();
            Actor = reader.ReadUTF();
            Payload = reader.ReadUTF();
        }

        public override void Handle()
        {
            // Kind must parse as a NotificationKind; Enum.TryParse also accepts a numeric string.
            // If the parse fails, the whole notification is dropped: nothing is stored and no
            // sound plays.
            if (!Enum.TryParse(Kind, out NotificationKind kind))
                return;

            NotificationCenterState.AddNotification(kind, Title, Message, Actor, Payload);
            // The sound feedback gets the raw Kind string as read, not the parsed enum, along with
            // the same four texts that were stored.
            ActionSoundFeedback.Notification(Kind, Title, Message, Actor, Payload);
        }

        public override string ToString()
        {
            return $"Kind: {Kind}, Title: {Title}, Message: {Message}";
        }
    }
}
