/*
 * The account's best fame and level per class, one ClassStats element each inside Stats. A missing
 * Stats element gives no classes.
 */
using System.Xml.Linq;

namespace RenlaLio.Data;

public sealed class AccountStats
{
    public readonly ClassStats[] Classes;

    public AccountStats(XElement? xml) =>
        Classes = xml?.Elements("ClassStats").Select(element => new ClassStats(element)).ToArray() ?? [];
}
