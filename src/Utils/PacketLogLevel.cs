/*
 * Packet logging filters by direction and tick packets, running from All at 0 to Off last.
 */
namespace RenlaLio.Utils;

public enum PacketLogLevel
{
    All,
    AllNonTick,
    Incoming,
    Outgoing,
    IncomingNonTick,
    OutgoingNonTick,
    IncomingTick,
    OutgoingTick,
    Off
}
