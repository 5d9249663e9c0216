/*
 * A list of account ids the server keeps for this account: list 0 holds the locked players, list
 * 1 the ignored ones. Handling replaces that set in PartyData and sets the flag on the players in
 * the world.
 */
using RenlaLio.Game;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class AccountList : IncomingPacket<AccountList>
    {
        public int AccountListId;
        public int[] AccountIds;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.AccountList;
            }
        }

        public override void Reset()
        {
            AccountListId = 0;
            AccountIds = null;
        }

        public override void Read(ref SpanReader reader)
        {
            AccountListId = reader.ReadInt32();
            AccountIds = new int[reader.ReadInt16()];
            for (int i = 0; i < AccountIds.Length; i++)
                AccountIds[i] = reader.ReadInt32();
        }

        public override void Handle()
        {
            bool locked = AccountListId == 0;
            HashSet<int> accounts = locked ? PartyData.LockedPlayers : PartyData.IgnoredPlayers;
            accounts.Clear();
            accounts.UnionWith(AccountIds);
            foreach (var player in Map.Players.Values)
            {
                if (locked) player.Locked = accounts.Contains(player.AccountId);
                else player.Ignored = accounts.Contains(player.AccountId);
            }
        }

        public override string ToString()
        {
            return $"AccountListId: {AccountListId}, AccountIds: {AccountIds?.Length}";
        }
    }
}
