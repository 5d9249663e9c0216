/*
 * Starts a world: its size, name, display name and whether players may teleport to each other in
 * it. Handling resets the map for it, which then asks for the character.
 */
using RenlaLio.Game;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class MapInfo : IncomingPacket<MapInfo>
    {
        public int Width;
        public int Height;
        public string Name;
        public string DisplayName;
        public bool AllowPlayerTeleport;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.MapInfo;
            }
        }

        public override void Reset()
        {
            Width = Height = 0;
            Name = DisplayName = null;
            AllowPlayerTeleport = false;
        }

        public override void Read(ref SpanReader reader)
        {
            Width = reader.ReadInt32();
            Height = reader.ReadInt32();
            Name = reader.ReadUTF();
            DisplayName = reader.ReadUTF();
            AllowPlayerTeleport = reader.ReadBoolean();
        }

        public override void Handle()
        {
            Map.Init(Name, DisplayName, Width, Height, AllowPlayerTeleport);
        }

        public override string ToString()
        {
            return $"Name: {Name}, Width: {Width}, Height: {Height}";
        }
    }
}
