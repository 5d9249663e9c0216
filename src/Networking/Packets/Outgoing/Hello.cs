/*
 * Opens a session in a game instance: the client build, the game id wanted (Client.NexusGameId for
 * the Nexus), the account's credentials and an optional map document, in that order.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class Hello : OutgoingPacket<Hello>
{
   public override PacketId PacketId => PacketId.Hello;
   public string BuildVersion;
   public int GameId;
   public string Username;
   public string Password;
   public string MapJSON;

   public override void Reset()
   {
      BuildVersion = Username = Password = MapJSON = string.Empty;
      GameId = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.WriteUTF(BuildVersion);
      writer.Write(GameId);
      writer.WriteUTF(Username);
      writer.WriteUTF(Password);
      writer.WriteUTF(MapJSON);
   }

   public override string ToString()
   {
      return $"BuildVersion: {BuildVersion}, GameId: {GameId}, Username: {Username}";
   }
}
