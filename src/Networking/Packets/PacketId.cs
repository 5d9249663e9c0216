/*
 * The byte that tags each packet on the wire. Values 1 to 28 come from the server, values from 64
 * up are sent by the client; Unknown (0) is never sent by the server.
 */
namespace RenlaLio.Networking.Packets;

public enum PacketId : byte
{
    Unknown = 0,

    // Server to client
    Failure = 1,
    CreateSuccess = 2,
    MapInfo = 3,
    Update = 4,
    NewTick = 5,
    Text = 6,
    Reconnect = 7,
    Death = 8,
    Damage = 9,
    ServerPlayerShoot = 10,
    EnemyShoot = 11,
    Aoe = 12,
    ShowEffect = 13,
    PlaySound = 14,
    Notification = 15,
    Goto = 16,
    AccountList = 17,
    BuyResult = 18,
    InvResult = 19,
    GuildResult = 20,
    InvitedToGuild = 21,
    TradeRequested = 22,
    TradeStart = 23,
    TradeChanged = 24,
    TradeAccepted = 25,
    TradeDone = 26,
    VaultUpdate = 27,
    ServerProjectileProps = 28,

    // Client to server
    Hello = 64,
    Create = 65,
    Load = 66,
    Move = 67,
    PlayerShoot = 68,
    PlayerText = 69,
    Teleport = 70,
    InvSwap = 71,
    UseItem = 72,
    TradeRequest = 73,
    ChangeTrade = 74,
    AcceptTrade = 75,
    CancelTrade = 76,
    CreateGuild = 77,
    GuildInvite = 78,
    GuildRemove = 79,
    JoinGuild = 80,
    BuyVaultRow = 81
}
