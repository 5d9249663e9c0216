/*
 * One game server of the list. Servers share the game host and differ by port.
 */
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Data;

public sealed class ServerItem
{
    public readonly string Name;
    public readonly int Port;
    public readonly int Players;
    public readonly int MaxPlayers;
    public readonly bool Online;
    public readonly bool AdminOnly;

    public ServerItem(XElement xml)
    {
        Name = xml.GetValue<string>("Name", "");
        Port = xml.GetValue<int>("Port", 0);
        Players = xml.GetValue<int>("Players", 0);
        MaxPlayers = xml.GetValue<int>("MaxPlayers", 0);
        Online = xml.GetValue<bool>("Online", false);
        AdminOnly = xml.GetValue<bool>("AdminOnly", false);
    }
}
