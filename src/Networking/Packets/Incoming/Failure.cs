/*
 * The server refuses or ends the session: an error code and a description. Handling closes the
 * connection, shows the description and returns to the title screen.
 */
namespace RenlaLio.Networking.Packets.Incoming
{
    public class Failure : IncomingPacket<Failure>
    {
        public int ErrorId;
        public string ErrorDescription;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Failure;
            }
        }

        public override void Reset()
        {
            ErrorId = 0;
            ErrorDescription = null;
        }

        public override void Read(ref SpanReader reader)
        {
            ErrorId = reader.ReadInt32();
            ErrorDescription = reader.ReadUTF();
        }

        public override void Handle()
        {
            Client.ReturnToTitle("Failure", ErrorDescription);
        }

        public override string ToString()
        {
            return $"ErrorId: {ErrorId}, ErrorDescription: {ErrorDescription}";
        }
    }
}
