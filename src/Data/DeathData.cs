/*
 * Holds a dead character's summary as global data. The constructor sets the account, character and
 * killer, and the level, stats and counters are public fields filled in afterwards.
 */
namespace RenlaLio.Data;

public sealed class DeathData : IGlobalData
{
    public int AccountId;
    public int CharId;
    public string KilledBy;
    public ushort ObjectType;
    public ushort Level;
    public uint BaseFame;
    public uint Xp;

    // Stats
    public uint MaxHp;
    public uint MaxMp;
    public uint Attack;
    public uint Defense;
    public uint Speed;
    public uint Dexterity;
    public uint Vitality;
    public uint Wisdom;

    public ulong Shots;
    public uint ShotsHit;
    /// <summary>
    /// Gives the percentage of shots that hit, or 0 when no shots were fired, so it never divides
    /// by zero. For example, 150 hits out of 200 shots gives 75. The math runs in float, so
    /// ShotsHit * 100 cannot overflow.
    /// </summary>
    public float Accuracy => Shots == 0 ? 0f : (ShotsHit * 100f) / Shots;
    public uint DamageDealt;
    public uint DamageTaken;
    public ushort PotionsDrank;
    public ushort AbilitiesUsed;
    public uint MonsterKills;
    public uint MonsterAssists;
    public uint GodKills;
    public uint GodAssists;
    public ushort OryxKills;
    public ushort CubeKills;
    public uint QuestsCompleted;
    public uint TilesUncovered;
    public uint MinutesActive;

    public uint Teleports;
    public uint Escapes;
    public uint NearDeathEscapes;
    public ushort DungeonsCompleted;

    public Common.Game.LifetimeSummary Summary { get; set; }

    public DeathData(int accountId, int charId, string killedBy)
    {
        AccountId = accountId;
        CharId = charId;
        // A null, empty or whitespace killer name becomes "Unknown".
        KilledBy = string.IsNullOrWhiteSpace(killedBy) ? "Unknown" : killedBy;
    }
}
