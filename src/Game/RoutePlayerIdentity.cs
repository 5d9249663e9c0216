/*
 * Immutable player object, account, class, skin, level and guild data.
 */
namespace RenlaLio.Game;

public sealed record RoutePlayerIdentity(
    int ObjectId,
    int AccountId,
    string Name,
    ushort ClassType,
    ushort Skin,
    int Level,
    string Guild,
    int GuildRank);
