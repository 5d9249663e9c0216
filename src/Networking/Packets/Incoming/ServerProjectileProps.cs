/*
 * The server's definition of one projectile of an object: the object type, the projectile id and
 * the projectile's XML. Handling puts it in that object's projectiles, where later shots find it.
 */
using System.Xml.Linq;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class ServerProjectileProps : IncomingPacket<ServerProjectileProps>
    {
        public ushort ObjectType;
        public byte BulletType;
        public string Xml;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.ServerProjectileProps;
            }
        }

        public override void Reset()
        {
            ObjectType = 0;
            BulletType = 0;
            Xml = null;
        }

        public override void Read(ref SpanReader reader)
        {
            ObjectType = reader.ReadUInt16();
            BulletType = reader.ReadByte();
            Xml = reader.ReadUTF();
        }

        public override void Handle()
        {
            if (ObjectLibrary.TypeToObjectProps.TryGetValue(ObjectType, out var properties) && properties.Projectiles != null)
                properties.Projectiles[BulletType] = new ProjectileProperties(XElement.Parse(Xml));
        }

        public override string ToString()
        {
            return $"ObjectType: {ObjectType}, BulletType: {BulletType}";
        }
    }
}
