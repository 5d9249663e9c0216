/*
 * An invitation to join a guild: the inviter's name and the guild's. Handling adds a guild
 * notification and shows the invitation on the HUD.
 */
using RenlaLio.Game;
using RenlaLio.Game.Components.Notifications;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class InvitedToGuild : IncomingPacket<InvitedToGuild>
    {
        public string Name;
        public string GuildName;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.InvitedToGuild;
            }
        }

        public override void Reset()
        {
            Name = null;
            GuildName = null;
        }

        public override void Read(ref SpanReader reader)
        {
            Name = reader.ReadUTF();
            GuildName = reader.ReadUTF();
        }

        public override void Handle()
        {
            NotificationCenterState.AddNotification(NotificationKind.Guild, "Guild invitation", $"{Name} invited you to {GuildName}.", Name, GuildName);
            Map.GameSprite?.Hud.GuildInvitation.Show(GuildName, Name);
        }

        public override string ToString()
        {
            return $"Name: {Name}, GuildName: {GuildName}";
        }
    }
}
