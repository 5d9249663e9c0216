/*
 * The local character died: account and character ids, the killer, the class, level, base fame,
 * experience, the eight stats, shots fired and hit, and the death summary as JSON. Handling
 * closes the connection, stores the DeathData and shows the death screen.
 */
using System.Text.Json;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Screens;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// A pooled incoming packet. Read takes the fields in wire order and always reads exactly eight
    /// 32-bit stats. Handle turns them into a DeathData. It disconnects first, then stores the data
    /// in GlobalData and fades to the death screen. Reset clears every field, including the stats
    /// array, before the instance is reused.
    /// </summary>
    public class Death : IncomingPacket<Death>
    {
        public int AccountId;
        public int CharId;
        public string KilledBy;
        public ushort ObjectType;
        public ushort Level;
        public uint BaseFame;
        public uint Xp;
        public uint[] Stats;
        public ulong Shots;
        public uint ShotsHit;
        public string SummaryJson;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Death;
            }
        }

        public override void Reset()
        {
            AccountId = CharId = 0;
            KilledBy = SummaryJson = null;
            ObjectType = Level = 0;
            BaseFame = Xp = ShotsHit = 0;
            Stats = null;
            Shots = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            AccountId = reader.ReadInt32();
            CharId = reader.ReadInt32();
            KilledBy = reader.ReadUTF();
            ObjectType = reader.ReadUInt16();
            Level = reader.ReadUInt16();
            BaseFame = reader.ReadUInt32();
            Xp = reader.ReadUInt32();
            // The stat count is fixed at eight and is not sent. Handle maps the entries in order
            // to MaxHp, MaxMp, Attack, Defense, Speed, Dexterity, Vitality and Wisdom.
            Stats = new uint[8];
            for (int i = 0; i < Stats.Length; i++)
                Stats[i] = reader.ReadUInt32();
            Shots = reader.ReadUInt64();
            ShotsHit = reader.ReadUInt32();
            SummaryJson = reader.ReadUTF();
        }

        public override void Handle()
        {
            // Client.Update is draining the receive queue when this runs, and Disconnect empties
            // it, so packets that arrived after this one are returned unhandled. Disconnect also
            // clears any pending failure, so no "Connection lost" dialog follows.
            Client.Disconnect();
            // An empty or null summary leaves Summary null. It never reaches
            // JsonSerializer.Deserialize, which throws on an empty string.
            GlobalData.Add(new DeathData(AccountId, CharId, KilledBy)
            {
                ObjectType = ObjectType,
                Level = Level,
                BaseFame = BaseFame,
                Xp = Xp,
                MaxHp = Stats[0],
                MaxMp = Stats[1],
                Attack = Stats[2],
                Defense = Stats[3],
                Speed = Stats[4],
                Dexterity = Stats[5],
                Vitality = Stats[6],
                Wisdom = Stats[7],
                Shots = Shots,
                ShotsHit = ShotsHit,
                Summary = string.IsNullOrEmpty(SummaryJson) ? null : JsonSerializer.Deserialize<global::Common.Game.LifetimeSummary>(SummaryJson)
            });
            // This is the same order Client.ReturnToTitle uses: take the world cover, then fade to
            // a newly built screen.
            ScreenManager.TakeWorldCover();
            ScreenManager.FadeToScreen(new DeathScreen());
        }

        public override string ToString()
        {
            return $"CharId: {CharId}, KilledBy: {KilledBy}";
        }
    }
}
