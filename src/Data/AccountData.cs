/*
 * Builds read-only account details from an account XML element. Missing values fall back to -1 for
 * the id, 0 for ranks, empty strings and false.
 */
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Data;

public sealed class AccountData : IGlobalData
{
    public readonly int AccountId;
    public readonly int Rank;
    public readonly string Name;
    public readonly bool Admin;

    public readonly bool DiscordLinked;
    public readonly string DiscordId;

    public readonly string GuildName;
    public readonly int GuildRank;

    public readonly AccountStats Stats;

    public AccountData(XElement xml)
    {
        AccountId = xml.GetValue<int>("AccountId", -1);
        Rank = xml.GetValue<int>("Rank", 0);
        Name = xml.GetValue<string>("Name", "");
        // Without a Guild element, GuildName stays null and GuildRank stays 0.
        if (xml.HasElement("Guild"))
        {
            var guildEl = xml.Element("Guild");
            GuildName = guildEl.GetValue<string>("Name", "");
            GuildRank = guildEl.GetValue<int>("Rank", 0);
        }

        // Admin depends only on whether the element is present, not on its content.
        Admin = xml.HasElement("Admin");

        DiscordLinked = xml.GetValue<bool>("DiscordLinked", false);
        DiscordId = xml.GetValue<string>("DiscordId", "");

        Stats = new AccountStats(xml.Element("Stats"));
    }
}
