/*
 * Connection state as two values, with Disconnected at 0.
 */
namespace RenlaLio.Networking;

public enum ConnectionState
{
    Disconnected,
    Connected
}
