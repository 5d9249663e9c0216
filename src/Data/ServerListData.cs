/*
 * The game servers the account server lists, from a Servers element.
 */
using System.Xml.Linq;

namespace RenlaLio.Data;

public sealed class ServerListData : IGlobalData
{
    public readonly ServerItem[] ServerList;

    public ServerListData(XElement xml) =>
        ServerList = xml.Elements("Server").Select(element => new ServerItem(element)).ToArray();
}
