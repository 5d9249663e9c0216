/*
 * Stand-in for the account server's database: accounts, their characters (living and dead), the
 * Discord link codes it has issued, and the game servers it lists, all in memory for one run.
 * The account server (AccountServer) and the game server (GameAccounts) share the one instance,
 * AccountStore.Shared; every method takes its lock.
 */
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace RenlaLio.StandIn;

sealed class StoredAccount
{
    public int Id;
    public string LoginName = "";
    public string Password = "";
    public string Name = "";
    public string DiscordId = "";
    public int MaxNumChars = 2;
    public readonly List<StoredCharacter> Characters = [];
}

/// <summary>One character; the game server copies its state in and out (GameAccounts).</summary>
sealed class StoredCharacter
{
    public int Id;
    public ushort ObjectType;
    public int Skin;
    public int Level = 1, Experience, Fame;
    public int MaxHp, MaxMp, Attack, Defense, Speed, Dexterity, Vitality, Wisdom;
    public int HealthPotions, MagicPotions;
    public int[] Equipment = [];
    public long CreatedAt, DeadAt;
    public bool Dead;
    public string SummaryJson = "";
}

/// <summary>A listed game server. Players is kept by the game server; Online is looked up.</summary>
sealed class StoredServer
{
    public string Name = "";
    public int Port;
    public int Players;
    public int MaxPlayers;
    public bool AdminOnly;

    public bool Online => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == Port);
}

sealed partial class AccountStore
{
    public static readonly AccountStore Shared = new();

    private readonly object _gate = new();
    private readonly List<StoredAccount> _accounts = [];
    private readonly Dictionary<string, string> _discordCodes = [];
    private int _nextCharacterId;
    private long _nextDiscordId = 100_000_000_000_000_000;

    public readonly List<StoredServer> Servers = [];

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// Logs in, making the account on the first login of a new name; null with an error otherwise.
    /// </summary>
    public StoredAccount Login(string loginName, string password, out string error)
    {
        lock (_gate)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(loginName) || string.IsNullOrEmpty(password))
            {
                error = "Enter an account name and a password.";
                return null;
            }

            var account = Find(loginName);
            if (account == null)
            {
                account = new StoredAccount { Id = _accounts.Count + 1, LoginName = loginName.Trim(), Password = password };
                account.Name = NamePattern().IsMatch(account.LoginName) && FindByName(account.LoginName) == null
                    ? account.LoginName
                    : "Player" + account.Id;
                _accounts.Add(account);
                Console.WriteLine($"[account] new account {account.Id} '{account.LoginName}', nickname {account.Name}");
                return account;
            }

            if (account.Password != password)
            {
                error = "Incorrect account name or password.";
                return null;
            }
            return account;
        }
    }

    /// <summary>The account with this name and password, never making one (the game server's Hello).</summary>
    public StoredAccount Verify(string loginName, string password)
    {
        lock (_gate)
        {
            var account = Find(loginName);
            return account != null && account.Password == password ? account : null;
        }
    }

    public StoredAccount Get(int accountId)
    {
        lock (_gate) return _accounts.FirstOrDefault(account => account.Id == accountId);
    }

    public bool ChangeName(StoredAccount account, string name, out string error)
    {
        lock (_gate)
        {
            error = null;
            name = (name ?? "").Trim();
            if (!NamePattern().IsMatch(name))
                error = "A nickname has 3-16 letters, numbers or underscores.";
            else if (FindByName(name) is { } other && other != account)
                error = $"The nickname {name} is taken.";
            else
                account.Name = name;
            return error == null;
        }
    }

    /// <summary>Stands in for the Discord panel: issues a one-time link code for a Discord user.</summary>
    public (string Code, string DiscordId) IssueDiscordCode(string discordId)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(discordId)) discordId = (++_nextDiscordId).ToString();
            string code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
            _discordCodes[code] = discordId.Trim();
            return (code, discordId.Trim());
        }
    }

    public bool LinkDiscord(StoredAccount account, string code, out string error)
    {
        lock (_gate)
        {
            error = null;
            code = (code ?? "").Trim().ToUpperInvariant();
            if (!_discordCodes.Remove(code, out string discordId))
                error = "That code is not valid. Get a new one from the Link Account panel.";
            else if (_accounts.FirstOrDefault(other => other.DiscordId == discordId) is { } other && other != account)
                error = "That Discord account is linked to another account.";
            else
                account.DiscordId = discordId;
            return error == null;
        }
    }

    public StoredCharacter CreateCharacter(StoredAccount account, ushort objectType, out string error)
    {
        lock (_gate)
        {
            error = null;
            if (account.Characters.Count(character => !character.Dead) >= account.MaxNumChars)
            {
                error = "All character slots are used.";
                return null;
            }
            var created = new StoredCharacter { Id = ++_nextCharacterId, ObjectType = objectType, CreatedAt = Now };
            account.Characters.Add(created);
            return created;
        }
    }

    /// <summary>A living character of the account, or null.</summary>
    public StoredCharacter GetCharacter(StoredAccount account, int characterId)
    {
        lock (_gate) return account.Characters.FirstOrDefault(character => character.Id == characterId && !character.Dead);
    }

    /// <summary>Runs a change to the account's characters under the store's lock.</summary>
    public void Update(Action change)
    {
        lock (_gate) change();
    }

    public void Kill(StoredCharacter character, string summaryJson)
    {
        lock (_gate)
        {
            character.Dead = true;
            character.DeadAt = Now;
            character.SummaryJson = summaryJson ?? "";
        }
    }

    public List<StoredCharacter> Living(StoredAccount account)
    {
        lock (_gate) return account.Characters.Where(character => !character.Dead).ToList();
    }

    public List<StoredCharacter> Graveyard(StoredAccount account)
    {
        lock (_gate) return account.Characters.Where(character => character.Dead).OrderByDescending(character => character.DeadAt).ToList();
    }

    /// <summary>
    /// Dead characters of all accounts that died within the period ("week", "month", "all"), by fame.
    /// </summary>
    public List<(StoredAccount Account, StoredCharacter Character)> Legends(string period, int count)
    {
        long since = period switch
        {
            "week" => Now - 7 * 86400,
            "month" => Now - 30 * 86400,
            _ => 0
        };
        lock (_gate)
        {
            return _accounts
                .SelectMany(account => account.Characters.Where(character => character.Dead && character.DeadAt >= since)
                    .Select(character => (account, character)))
                .OrderByDescending(entry => entry.character.Fame)
                .ThenBy(entry => entry.character.DeadAt)
                .Take(count)
                .ToList();
        }
    }

    /// <summary>Best fame and level per class over all the account's characters.</summary>
    public List<(ushort ObjectType, int BestFame, int BestLevel)> ClassStats(StoredAccount account)
    {
        lock (_gate)
        {
            return account.Characters.GroupBy(character => character.ObjectType)
                .Select(group => (group.Key, group.Max(character => character.Fame), group.Max(character => character.Level)))
                .ToList();
        }
    }

    private StoredAccount Find(string loginName) =>
        _accounts.FirstOrDefault(account => string.Equals(account.LoginName, loginName?.Trim(), StringComparison.OrdinalIgnoreCase));

    private StoredAccount FindByName(string name) =>
        _accounts.FirstOrDefault(account => string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase));
}
