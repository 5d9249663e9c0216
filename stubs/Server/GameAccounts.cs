/*
 * Stand-in game server: a character while it is in a world, and the bridge to the account
 * server's in-memory store, which holds accounts and characters for both servers.
 */
using System.Text.Json;
using Common.Game;

namespace RenlaLio.StandIn;

sealed class GameCharacter
{
    public int Id;
    public string Name = "";
    public ushort ObjectType;
    public int Level = 1, Experience, Fame, AccountFame, Stars;
    public int MaxHp, Hp, MaxMp, Mp, Attack, Defense, Speed, Dexterity, Vitality, Wisdom;
    public int[] Equipment = Enumerable.Repeat(-1, 12).ToArray();
    public int HealthPotions, MagicPotions;
    public int Skin;
    public string Guild = "";
    public int GuildRank;
    public long Shots, ShotsHit, Kills;
    /// <summary>The account store's record this character is saved to.</summary>
    public StoredCharacter Stored;
    public int Weapon => Equipment.Length > 0 && Equipment[0] > 0 ? Equipment[0] : 0;

    public static int NextLevel(int level) => 50 + (level - 1) * 100;
}

static class GameAccounts
{
    static AccountStore Store => AccountStore.Shared;

    public static bool TryLogin(string user, string password, out int accountId, out string accountName)
    {
        StoredAccount account = Store.Verify(user, password);
        accountId = account?.Id ?? 0;
        accountName = account?.Name ?? "";
        return account != null;
    }

    /// <summary>A new character of the class, with the class's starting stats and equipment.</summary>
    public static GameCharacter CreateCharacter(int accountId, GameObjectDesc classDesc, ushort skin, out string error)
    {
        error = "No such account.";
        StoredAccount account = Store.Get(accountId);
        StoredCharacter stored = account == null ? null : Store.CreateCharacter(account, classDesc.Type, out error);
        if (stored == null)
            return null;
        Store.Update(() =>
        {
            stored.Skin = skin;
            stored.MaxHp = classDesc.MaxHp;
            stored.MaxMp = classDesc.MaxMp;
            stored.Attack = classDesc.Attack;
            stored.Defense = classDesc.Defense;
            stored.Speed = classDesc.Speed;
            stored.Dexterity = classDesc.Dexterity;
            stored.Vitality = classDesc.Vitality;
            stored.Wisdom = classDesc.Wisdom;
            stored.Equipment = Enumerable.Range(0, 12).Select(i => i < classDesc.Equipment.Length && classDesc.Equipment[i] != 0xFFFF ? classDesc.Equipment[i] : -1).ToArray();
        });
        Console.WriteLine($"[game] account {accountId}: created character {stored.Id} of class {classDesc.Id}");
        return From(account, stored);
    }

    public static GameCharacter LoadCharacter(int accountId, int charId, out string error)
    {
        StoredAccount account = Store.Get(accountId);
        StoredCharacter stored = account == null ? null : Store.GetCharacter(account, charId);
        error = stored == null ? $"No living character {charId} on this account." : null;
        return stored == null ? null : From(account, stored);
    }

    public static bool OwnsLivingCharacter(int accountId, int charId) =>
        Store.Get(accountId) is { } account && Store.GetCharacter(account, charId) != null;

    static GameCharacter From(StoredAccount account, StoredCharacter stored)
    {
        var character = new GameCharacter();
        Store.Update(() =>
        {
            character.Stored = stored;
            character.Id = stored.Id;
            character.Name = account.Name;
            character.ObjectType = stored.ObjectType;
            character.Skin = stored.Skin;
            character.Level = Math.Max(1, stored.Level);
            character.Experience = stored.Experience;
            character.Fame = stored.Fame;
            character.AccountFame = account.Characters.Where(c => c.Dead).Sum(c => c.Fame) + GameSocial.AccountFameBonus(account.Id);
            character.MaxHp = character.Hp = Math.Max(1, stored.MaxHp);
            character.MaxMp = character.Mp = stored.MaxMp;
            character.Attack = stored.Attack;
            character.Defense = stored.Defense;
            character.Speed = stored.Speed;
            character.Dexterity = stored.Dexterity;
            character.Vitality = stored.Vitality;
            character.Wisdom = stored.Wisdom;
            character.HealthPotions = stored.HealthPotions;
            character.MagicPotions = stored.MagicPotions;
            character.Equipment = Enumerable.Range(0, 12).Select(i => i < stored.Equipment.Length ? stored.Equipment[i] : -1).ToArray();
        });
        return character;
    }

    public static void SaveCharacter(int accountId, GameCharacter character)
    {
        StoredCharacter stored = character.Stored;
        if (stored == null) return;
        Store.Update(() =>
        {
            stored.Level = character.Level;
            stored.Experience = character.Experience;
            stored.Fame = character.Fame;
            stored.MaxHp = character.MaxHp;
            stored.MaxMp = character.MaxMp;
            stored.Attack = character.Attack;
            stored.Defense = character.Defense;
            stored.Speed = character.Speed;
            stored.Dexterity = character.Dexterity;
            stored.Vitality = character.Vitality;
            stored.Wisdom = character.Wisdom;
            stored.HealthPotions = character.HealthPotions;
            stored.MagicPotions = character.MagicPotions;
            stored.Equipment = character.Equipment.ToArray();
        });
    }

    /// <summary>Saves the character, marks it dead for the legends and returns the death summary as JSON.</summary>
    public static string RecordDeath(int accountId, GameCharacter character, string killer)
    {
        SaveCharacter(accountId, character);
        LifetimeSummary summary = LifetimeFame.Calculate((uint)character.Fame, killer, (ulong)character.Kills, (ulong)character.ShotsHit, new LifetimeProgress(), [], 0);
        summary.DiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string json = JsonSerializer.Serialize(summary);
        if (character.Stored != null) Store.Kill(character.Stored, json);
        return json;
    }

    /// <summary>The player count the account server's list shows for this server's port.</summary>
    public static void SetPlayers(int port, int players) =>
        Store.Update(() => { foreach (StoredServer server in Store.Servers.Where(s => s.Port == port)) server.Players = players; });
}
