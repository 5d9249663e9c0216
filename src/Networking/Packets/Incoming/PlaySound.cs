/*
 * Plays an effect sound the server names, for the object with the given id.
 */
using RenlaLio.Utils;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class PlaySound : IncomingPacket<PlaySound>
    {
        public int OwnerId;
        public string Sound;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.PlaySound;
            }
        }

        public override void Reset()
        {
            OwnerId = 0;
            Sound = null;
        }

        public override void Read(ref SpanReader reader)
        {
            OwnerId = reader.ReadInt32();
            // The wire order is an int32 owner id, then the sound name as a UTF string.
            Sound = reader.ReadUTF();
        }

        public override void Handle()
        {
            // When SfxChannel is null, the null-conditional makes this a no-op. Otherwise the
            // server's name is normalised into an effect path before it is played.
            Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath(Sound));
        }

        public override string ToString()
        {
            return $"OwnerId: {OwnerId}, Sound: {Sound}";
        }
    }
}
