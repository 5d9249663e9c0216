/*
 * Trade, guild, vault and gift chest, and market between players, run from the program's start
 * against the stand-in server (two clients where a job needs two players).
 */
using System.Text.RegularExpressions;

namespace RenlaLio.Tests;

public class SocialTests
{
    /// <summary>A fresh dump of the screen: the one between two new screen commands.</summary>
    private static string Screen(ClientRun client)
    {
        int from = client.Output.Length;
        client.Send("screen", "screen");
        for (int i = 0; i < 100; i++)
        {
            Thread.Sleep(100);
            string output = client.Output;
            int first = output.IndexOf("screen 1280x720", from, StringComparison.Ordinal);
            int second = first < 0 ? -1 : output.IndexOf("screen 1280x720", first + 1, StringComparison.Ordinal);
            if (second > 0) return output[first..second];
        }
        throw new TimeoutException("no screen dump");
    }

    /// <summary>
    /// Walks the player beside the object whose label shows, until its interaction prompt shows;
    /// while the label is out of sight it holds the search keys. The camera keeps the player at
    /// the centre, and a label sits about 346 px down plus 50 px a tile.
    /// </summary>
    private static void WalkTo(ClientRun client, string label, string prompt, params string[] search)
    {
        for (int attempt = 0; attempt < 16; attempt++)
        {
            string screen = Screen(client);
            if (screen.Contains($"\"{prompt}\"")) return;
            var m = Regex.Match(screen, $"text \"{Regex.Escape(label)}\" (-?\\d+),(-?\\d+) (\\d+)x");
            if (!m.Success)
            {
                client.Send(search.Select(key => $"key {key} 600").ToArray());
                continue;
            }
            int dx = int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value) / 2 - 640;
            int y = int.Parse(m.Groups[2].Value);
            // Stop 0.8 tiles short of the object, on the side the player comes from.
            int dy = y - (y > 346 ? 386 : 306);
            if (Math.Abs(dx) > 8) client.Send($"key {(dx > 0 ? "D" : "A")} {Math.Max(30, Math.Abs(dx) * 4)}");
            if (Math.Abs(dy) > 8) client.Send($"key {(dy > 0 ? "S" : "W")} {Math.Max(30, Math.Abs(dy) * 4)}");
        }
        Assert.Contains($"\"{prompt}\"", Screen(client));
    }

    /// <summary>The vault or gift chest grid's tiles (the player's own slots sit right of x 1000).</summary>
    private static int GridTiles(string screen) =>
        Regex.Matches(screen, @"hit ItemTile (\d+),(\d+) 56x56").Count(m => int.Parse(m.Groups[1].Value) < 1000);

    private static string WaitForGridTiles(ClientRun client, int count, StandInServer server = null)
    {
        for (int i = 0; i < 20; i++)
        {
            string screen = Screen(client);
            if (GridTiles(screen) == count) return screen;
        }
        throw new TimeoutException($"the grid never showed {count} tiles:\n{Screen(client)}\nserver:\n{server?.Output}");
    }

    private static void Filter(ClientRun client, string category) =>
        client.Send("click 1145 154", "wait 300", $"click {category}", "wait 500");

    /// <summary>Opens the nearby-players menu of the other player and picks an action.</summary>
    private static void NearbyAction(ClientRun client, string player, string action)
    {
        client.Send($"click {player}");
        client.WaitForScreen("\"Invite to guild\"");
        client.Send($"click {action}", "wait 300");
    }

    [Fact]
    public void TradeFromTheNearbyMenuDeclinesAcceptsMovesItemsAndCurrencyAndEscapeCancels()
    {
        using var server = StandInServer.StartWith("--start-fame 1000 --start-scrap 300");
        using var alice = new ClientRun(server);
        using var bobby = new ClientRun(server);
        alice.EnterNexus("alice");
        bobby.EnterNexus("bobby");
        alice.Send("click 960 690", "wait 500");
        alice.WaitForScreen("\"bobby\" 8");

        // The invitation popup on the other client, clickable while its notification is new:
        // Decline tells the one who asked.
        NearbyAction(alice, "bobby", "Trade");
        bobby.WaitForScreen("\"alice wants to trade\"");
        bobby.Send("click Decline");
        alice.WaitForScreen("\"bobby declined the trade.\"");

        NearbyAction(alice, "bobby", "Trade");
        bobby.WaitForScreen("\"alice wants to trade\"");
        bobby.Send("click Accept");
        alice.WaitForScreen("\"Accept trade\"");
        bobby.WaitForScreen("\"Accept trade\"");

        // Bobby offers his first inventory item and 100 fame, alice 50 scrap.
        bobby.Send("click 354 169", "click 520 435", "type 100", "click 640 20", "wait 300");
        alice.WaitForScreen("\"Fame: 100\\nScrap: 0\"");
        alice.Send("click 520 479", "type 50", "click 640 20");
        // After a change both sides are locked for a moment before they can accept.
        bobby.WaitForScreen("\"Offer changed\"");
        bobby.WaitForScreen("\"Fame: 0\\nScrap: 50\"", without: "\"Offer changed\"");
        bobby.Send("click Accept trade");
        alice.WaitForScreen("\"bobby accepted\"");
        alice.Send("click Accept trade");
        alice.WaitForScreen("\"Trade done!\"");
        bobby.WaitForScreen("\"Trade done!\"");
        Assert.Contains("text \"1100\"", alice.WaitForScreen("text \"1100\""));
        Assert.Contains("text \"900\"", bobby.WaitForScreen("text \"900\""));

        // The item moved: alice now has three items and bobby one in their eight inventory slots.
        NearbyAction(alice, "bobby", "Trade");
        bobby.WaitForScreen("\"alice wants to trade\"");
        bobby.Send("click Accept");
        string trade = alice.WaitForScreen("\"Accept trade\"");
        Assert.Matches("\"Free after trade: 5 slots\" 329,", trade);
        Assert.Matches("\"Free after trade: 7 slots\" 669,", trade);

        alice.Send("key Escape");
        alice.WaitForScreen("\"Trade canceled by alice.\"", without: "\"Accept trade\"");
        bobby.WaitForScreen("\"Trade canceled by alice.\"", without: "\"Accept trade\"");
    }

    [Fact]
    public void GuildIsCreatedJoinedRunAndDeletedAndCreationNeedsAThousandFame()
    {
        using var server = StandInServer.StartWith("--start-fame 2500");
        using var alice = new ClientRun(server);
        using var bobby = new ClientRun(server);
        alice.EnterNexus("alice");
        bobby.EnterNexus("bobby");

        WalkTo(alice, "Guild Hall Portal", "[E] Open Guild", "S", "D");
        alice.Send("key E");
        alice.WaitForScreen("\"No guilds yet. Create the first one.\"");
        alice.Send("click Create Guild", "wait 300", "click 640 331", "type Red Lions", "click Create");
        alice.WaitForScreen("\"You founded Red Lions.\"");

        // Deposit 1200 of the 1500 fame left, then buy the first loot boost level for 500.
        alice.Send("click 56 46");
        alice.WaitForScreen("\"Deposit Fame\"");
        alice.Send("click 640 334", "type 1200", "click Deposit");
        alice.WaitForScreen("\"You deposited 1200 Fame into Red Lions.\"");
        alice.Send("click 330 234");
        alice.WaitForScreen("\"Level 1/100   +1%\"");
        alice.Send("click 922 93");
        alice.WaitForScreen("\"Red Lions\" 685");
        alice.Send("click 1244 36", "wait 300");

        // Invite from the nearby-players menu: bobby declines once, then accepts.
        alice.Send("click 960 690", "wait 500");
        NearbyAction(alice, "bobby", "Invite to guild");
        bobby.WaitForScreen("\"alice invited you to Red Lions\"");
        bobby.Send("click Decline");
        alice.WaitForScreen("\"bobby declined the invitation to Red Lions.\"");
        NearbyAction(alice, "bobby", "Invite to guild");
        bobby.WaitForScreen("\"alice invited you to Red Lions\"");
        bobby.Send("click Accept");
        bobby.WaitForScreen("\"You joined Red Lions.\"");

        // The overview's Description opens the description to save; the overview shows members,
        // sorting and rank changes.
        alice.Send("key E");
        alice.WaitForScreen("\"Members (2)\"");
        alice.Send("click Description");
        alice.WaitForScreen("\"No guild description yet.\"");
        alice.Send("click description", "type Hunters of the north", "click Save");
        alice.WaitForScreen("text \"Hunters of the north\"");
        alice.Send("click 1244 36", "wait 300", "key E");
        alice.WaitForScreen("\"Members (2)\"");
        alice.Send("click 608 327");
        Assert.Contains("text \"bobby\" 120,354", alice.WaitForScreen("\"Fame v\""));
        alice.Send("click 608 327");
        Assert.Contains("text \"alice\" 120,354", alice.WaitForScreen("\"Fame ^\""));
        alice.Send("click 608 327", "wait 300", "click 1198 358", "wait 300", "click + Rank");
        alice.WaitForScreen("\"Member\" 875,354");
        alice.Send("click - Rank");
        alice.WaitForScreen("\"Initiate\" 875,354");
        alice.Send("click Activity");
        string history = alice.WaitForScreen("\"demoted bobby to Initiate\"");
        // The newest entries come first.
        foreach (string line in new[] { "made the guild invite only", "invited bobby", "joined the guild", "changed the description", "promoted bobby to Member" })
            Assert.Contains($"\"{line}\"", history);

        WalkTo(bobby, "Guild Hall Portal", "[E] Open Guild", "S", "D");
        bobby.Send("key E");
        bobby.WaitForScreen("\"Members (2)\"");
        bobby.Send("click Leave");
        bobby.WaitForScreen("\"You left Red Lions.\"");
        alice.WaitForScreen("\"Members (1)\"");

        alice.Send("click 1196 93", "wait 300", "click Delete");
        alice.WaitForScreen("\"Red Lions was deleted.\"");
        alice.WaitForScreen("\"No guilds yet. Create the first one.\"");
        alice.Send("click Create Guild", "wait 300", "click 640 331", "type Blue Owls", "click Create");
        alice.WaitForScreen("\"Creating a guild costs 1000 Fame; you have 300.\"");
    }

    [Fact]
    public void VaultMovesItemsFiltersAndBuysARowAndTheGiftChestShowsItsEmptyHint()
    {
        using var server = StandInServer.StartWith("--start-fame 2500");
        using var alice = new ClientRun(server);
        alice.EnterNexus("alice");

        WalkTo(alice, "Vault Chest", "[E] Open Vault", "W", "A");
        alice.Send("key E");
        alice.WaitForScreen("\"Unlock 16 slots   |   2,000 Fame\"");
        WaitForGridTiles(alice, 16);

        // The first inventory item (a potion) goes into the vault and out again, once the grid
        // has faded in.
        alice.Send("wait 1500", "drag 1042 482 52 110", "wait 500");
        Filter(alice, "Usable");
        WaitForGridTiles(alice, 1, server);
        Filter(alice, "Ring");
        WaitForGridTiles(alice, 0);
        Filter(alice, "All");
        alice.Send("drag 52 110 1042 482", "wait 500");
        Filter(alice, "Usable");
        WaitForGridTiles(alice, 0);
        Filter(alice, "All");

        // 2000 of 2500 fame buy two rows; the 500 left buy nothing.
        alice.Send("click Unlock 16 slots   |   2,000 Fame");
        WaitForGridTiles(alice, 32);
        alice.Send("click Unlock 16 slots   |   2,000 Fame", "wait 1000");
        Assert.Equal(32, GridTiles(Screen(alice)));
        alice.Send("click 1244 36", "wait 300");
        alice.WaitForScreen("text \"500\"");

        WalkTo(alice, "Gift Chest", "[E] Open Gift Chest");
        alice.Send("key E");
        alice.WaitForScreen("\"Gift Chest is empty.\"");
    }

    [Fact]
    public void MarketListsCancelsAndSellsForFameIntoTheBuyersGiftChestWithTheTax()
    {
        using var server = StandInServer.StartWith("--start-fame 1000 --start-scrap 300");
        using var alice = new ClientRun(server);
        using var bobby = new ClientRun(server);
        alice.EnterNexus("alice");
        bobby.EnterNexus("bobby");

        // Each moves the weapon from its hand into the inventory and lists it.
        foreach ((ClientRun client, int fame) in new[] { (alice, 200), (bobby, 300) })
        {
            client.Send("drag 1060 480 1240 580", "wait 500");
            WalkTo(client, "Market Chest", "[E] Open Market", "S", "A");
            client.Send("key E");
            client.WaitForScreen("\"Tax on sale: 5%\"");
            client.Send("click Sell", "wait 500", "click 696 279");
            client.WaitForScreen("\"List item\"");
            client.Send("click 982 516", $"type {fame}", "click 1146 516", "type 40", "click 640 650");
            client.WaitForScreen($"\"You receive: {fame - (fame * 5 + 99) / 100} Fame OR 38 Scrap\"");
            client.Send("click List item");
            client.WaitForScreen("\"Confirm\"");
            client.Send("click Confirm");
            client.WaitForScreen("\"Offer listed for 24 hours.\"");
        }

        // Alice cancels her own offer; it goes to her gift chest.
        alice.Send("click My offers");
        alice.WaitForScreen("\"1 / 1  |  1 results\"");
        alice.Send("click 490 204", "wait 500", "click Cancel offer", "wait 300", "click Confirm");
        alice.WaitForScreen("\"Offer cancelled. Your item is in Gift Chest.\"");

        // Alice searches and buys bobby's offer with fame; bobby gets the price less 5%.
        alice.Send("click Buy", "wait 300", "click Search items...", "type Short", "wait 1500");
        alice.WaitForScreen("\"bobby\" 531");
        alice.Send("click 490 204", "wait 500", "click 300 Fame", "wait 300", "click Confirm");
        alice.WaitForScreen("\"Purchased. Your item is in Gift Chest.\"");
        alice.WaitForScreen("text \"700\"");
        bobby.WaitForScreen("\"Market sale: Short Sword sold to alice for 300 fame (285 after tax).\"");
        bobby.WaitForScreen("text \"1285\"");
        bobby.Send("click History", "wait 300", "click Purchases");
        bobby.WaitForScreen("\"Tax: 15 | Seller receives: 285\"");

        alice.Send("click 1244 36", "wait 300");
        WalkTo(alice, "Gift Chest", "[E] Open Gift Chest", "W", "D");
        alice.Send("key E");
        WaitForGridTiles(alice, 2);
    }
}
