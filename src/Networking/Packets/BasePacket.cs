/*
 * Keeps one thread-safe queue per concrete packet type T: CreatePacket reuses a queued instance or
 * builds a reset one, and ReturnPacket resets the packet before queueing it again.
 */
using System.Collections.Concurrent;

namespace RenlaLio.Networking.Packets;

public abstract class BasePacket<T> : IPacket where T : BasePacket<T>, new()
{
   private static readonly ConcurrentQueue<T> PacketPool = new();

   public abstract void Reset();

   public static T CreatePacket()
   {
      if (PacketPool.TryDequeue(out var packet)) return packet;

      packet = new T();
      packet.Reset();
      return packet;
   }

   public void ReturnPacket()
   {
      Reset();
      PacketPool.Enqueue((T) this);
   }

   public virtual PacketId PacketId => PacketId.Unknown;
}
