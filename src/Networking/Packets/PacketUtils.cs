/*
 * Turns an incoming packet ID into an instance of the matching packet class, taken from that
 * class's own pool. BasePacket keeps a separate static queue for each type, so each arm reuses
 * only instances of the same class. A reused instance was already reset when it was returned to
 * the queue. Callers get the IIncomingPacket interface back, so they can read and handle it
 * without knowing the concrete type.
 */
using System;
using RenlaLio.Networking.Packets.Incoming;

namespace RenlaLio.Networking.Packets;

public static class PacketUtils
{
   public static IIncomingPacket CreateIncomingPacket(PacketId packetId)
   {
      // Only the listed incoming IDs are supported; any other value, such as PacketId.Unknown or
      // an outgoing ID like Move, falls to the default arm and throws ArgumentException naming the
      // ID.
      return packetId switch
      {
         PacketId.AccountList => BasePacket<AccountList>.CreatePacket(),
         PacketId.Aoe => BasePacket<Aoe>.CreatePacket(),
         PacketId.BuyResult => BasePacket<BuyResult>.CreatePacket(),
         PacketId.CreateSuccess => BasePacket<CreateSuccess>.CreatePacket(),
         PacketId.Damage => BasePacket<Damage>.CreatePacket(),
         PacketId.Death => BasePacket<Death>.CreatePacket(),
         PacketId.EnemyShoot => BasePacket<EnemyShoot>.CreatePacket(),
         PacketId.Failure => BasePacket<Failure>.CreatePacket(),
         PacketId.Goto => BasePacket<Goto>.CreatePacket(),
         PacketId.GuildResult => BasePacket<GuildResult>.CreatePacket(),
         PacketId.InvitedToGuild => BasePacket<InvitedToGuild>.CreatePacket(),
         PacketId.InvResult => BasePacket<InvResult>.CreatePacket(),
         PacketId.MapInfo => BasePacket<MapInfo>.CreatePacket(),
         PacketId.NewTick => BasePacket<NewTick>.CreatePacket(),
         PacketId.Notification => BasePacket<Notification>.CreatePacket(),
         PacketId.PlaySound => BasePacket<PlaySound>.CreatePacket(),
         PacketId.Reconnect => BasePacket<Reconnect>.CreatePacket(),
         PacketId.ServerPlayerShoot => BasePacket<ServerPlayerShoot>.CreatePacket(),
         PacketId.ShowEffect => BasePacket<ShowEffect>.CreatePacket(),
         PacketId.Text => BasePacket<Text>.CreatePacket(),
         PacketId.TradeAccepted => BasePacket<TradeAccepted>.CreatePacket(),
         PacketId.TradeChanged => BasePacket<TradeChanged>.CreatePacket(),
         PacketId.TradeDone => BasePacket<TradeDone>.CreatePacket(),
         PacketId.TradeRequested => BasePacket<TradeRequested>.CreatePacket(),
         PacketId.TradeStart => BasePacket<TradeStart>.CreatePacket(),
         PacketId.Update => BasePacket<Update>.CreatePacket(),
         PacketId.ServerProjectileProps => BasePacket<ServerProjectileProps>.CreatePacket(),
         PacketId.VaultUpdate => BasePacket<VaultUpdate>.CreatePacket(),
         _ => throw new ArgumentException($"Unsupported packet ID: {packetId}")
      };
   }
}
