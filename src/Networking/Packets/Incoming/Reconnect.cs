/*
 * Moves the client to another game instance: the message carries a game id, and handling clears
 * the local world, marks the client as reconnecting and queues a Hello carrying that id with the
 * stored username and password.
 */
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Networking.Packets.Outgoing;
using System;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class Reconnect : IncomingPacket<Reconnect>
    {
        public int GameId;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Reconnect;
            }
        }

        public override void Reset()
        {
            GameId = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            GameId = reader.ReadInt32();
        }

        public override void Handle()
        {
            // While death data is stored, the reconnect request is ignored and nothing below runs.
            if (GlobalData.Contains<DeathData>())
                return;

            ScreenManager.CoverWorldTransition();

            Client.IsReconnecting = true;

            // Both entity collections are emptied before the Hello is queued, so no entity from
            // the old instance is left when the new one starts sending.
            Map.Entities.Clear();

            Map.EntityStorage.Clear();

            LoginData loginData = GlobalData.Get<LoginData>();

            var hello = BasePacket<Hello>.CreatePacket();
            hello.BuildVersion = "0.3.3";
            hello.GameId = GameId;
            hello.Username = loginData.Username;
            hello.Password = loginData.Password;
            hello.MapJSON = "";

            Client.QueuePacket(hello);
        }

        public override string ToString()
        {
            return $"GameId: {GameId}";
        }
    }
}
