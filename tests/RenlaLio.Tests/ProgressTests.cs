/*
 * The system hub and progress windows from the HUD: battle pass, calendar, crates, fortune wheel,
 * wardrobe, the discovery journal (bestiary, items, achievements), the skill tree and exaltations,
 * against the stand-in server's answers.
 */
using System.Text.RegularExpressions;
using RenlaLio.Game.Components.Exaltations;
using RenlaLio.Game.Components.FortuneWheel;
using RenlaLio.Game.Components.Wardrobe;

namespace RenlaLio.Tests;

/// <summary>
/// Each test starts its own server and client, so server output counts only that test's requests.
/// </summary>
public class ProgressTests
{
    /// <summary>
    /// Logs a new account in, makes a Priest (its wand reaches the Nexus creatures) and waits for the HUD.
    /// </summary>
    private static void EnterNexus(ClientRun client, string name) => client.EnterNexus(name, "Priest");

    /// <summary>
    /// Shoots around the player until the server reports a defeated creature (the slime nearby).
    /// </summary>
    private static void DefeatACreature(StandInServer server, ClientRun client)
    {
        // Stops at the first sweep after which the server has printed the achievement, and gives
        // up after eight.
        for (int sweep = 0; sweep < 8 && !server.Output.Contains("achievement First Blood"); sweep++)
        {
            // Thirty-six shots 10 degrees apart on a 150 px circle around 640, 360; at 90 degrees
            // the click is 640, 510.
            for (int angle = 0; angle < 360; angle += 10)
            {
                double radians = angle * Math.PI / 180;
                client.Send($"click {640 + (int)(150 * Math.Cos(radians))} {360 + (int)(150 * Math.Sin(radians))}", "wait 450");
            }
            Thread.Sleep(17000);
        }
        // Fails the test here if eight sweeps never defeated anything.
        Assert.Contains("achievement First Blood", server.Output);
    }

    /// <summary>
    /// Counts literal occurrences: Regex.Escape keeps characters such as "." or "/" in part from
    /// acting as pattern syntax.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// Screen clicks shared by the tests below.
    /// </summary>
    private const string BattlePassLauncher = "click 314 36", WikiLauncher = "click 262 36", SkillTreeButton = "click 1210 530",
        ExaltationsButton = "click 1250 530";

    [Fact]
    public void HubTabsSwitchBetweenTheFiveWindows()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "hubby");

        // Each tab is awaited without the previous window's title, which proves the window
        // switched rather than stacked.
        client.Send(BattlePassLauncher);
        Assert.Contains("\"Level 1 / 100\"", client.WaitForScreen("\"Battle Pass\""));
        client.Send("click CALENDAR");
        client.WaitForScreen("\"Daily Login Calendar\"", without: "\"Battle Pass\"");
        client.Send("click CRATES");
        client.WaitForScreen("\"CRATE VAULT\"", without: "\"Daily Login Calendar\"");
        client.Send("click FORTUNE WHEEL");
        client.WaitForScreen("\"TODAY'S REWARDS\"", without: "\"CRATE VAULT\"");
        client.Send("click WARDROBE");
        client.WaitForScreen("\"APPLY APPEARANCE\"", without: "\"TODAY'S REWARDS\"");
        client.Send("click BATTLE PASS");
        client.WaitForScreen("\"Battle Pass\"", without: "\"APPLY APPEARANCE\"");
    }

    [Fact]
    public void BattlePassClaimsReadyLevelsAndMissionsButNotUnreadyOnesOrUnpaidPremium()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "passer");

        client.Send(BattlePassLauncher);
        client.WaitForScreen("\"Level 1 / 100\"");
        // With 0 gold the premium unlock is refused by the server, and no claim request is sent.
        client.Send("click 284 288", "click Unlock Premium", "wait 800");
        client.WaitForScreen("\"Unlock Premium\"");
        Assert.DoesNotContain("/bpclaim", server.Output);
        server.WaitForOutput("Premium costs 500 gold and you have 0");

        client.Send("click X");
        // The defeat yields the progress that the following check sees as level 5.
        DefeatACreature(server, client);
        client.Send(BattlePassLauncher, "wait 800", "click 384 507");
        string levelled = client.WaitForScreen("\"Claimed\"");
        Assert.Contains("\"Level 5 / 100\"", levelled);
        client.Send("click 284 288");
        client.WaitForScreen("\"Claim All\"");
        client.Send("wait 800", "click Claim All", "wait 800");
        client.WaitForScreen("\"Claim All\"");
        // Claim All reaches the server, which reports one free reward claimed.
        server.WaitForOutput("/bpclaim free 2 -> ");
        server.WaitForOutput("Claimed Potion of Defense.");
        server.WaitForOutput("Claimed 1 rewards.");
    }

    [Fact]
    public void CalendarClaimsTodayOnceAndRefusesAnIncompleteMilestone()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "daily");
        // The calendar counts against the days of the current UTC month, e.g. 31 in a 31-day
        // month.
        int days = DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month);

        client.Send(BattlePassLauncher, "wait 500", "click CALENDAR");
        client.WaitForScreen($"\"0 / {days}\"");
        client.Send("click Claim Today");
        client.WaitForScreen($"\"1 / {days}\"");
        // A second Claim Today is sent, then the milestone is asked for from chat, which the
        // server refuses for week 1.
        client.Send("click Claim Today", "wait 800", "click X", "wait 500", "key Enter", "wait 300", "type /claimdailymilestone 0", "key Enter", "wait 800");
        server.WaitForOutput("Week 1 needs all seven days claimed.");
        // The two spaces match only the plain claim with no argument, so the milestone command is
        // not counted; one claim reached the server.
        Assert.Equal(1, Count(server.Output, ": /claimdaily  -> "));
    }

    [Fact]
    public void CrateOpensAnOwnedCrateWithSkipAndCannotOpenAnEmptyOne()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "crater");

        client.Send(BattlePassLauncher, "wait 500", "click CRATES");
        // A new account owns one crate of the first kind.
        client.WaitForScreen("\"OWNED  1\"");
        client.Send("click OPEN CRATE");
        client.WaitForScreen("\"SKIP\"");
        // SKIP jumps to the result once the opening has begun.
        client.Send("wait 1200", "click SKIP");
        string reward = client.WaitForScreen("\"ITEM OBTAINED\"");
        Assert.Contains("\"Stored in Inventory slot 1\"", reward);
        client.Send("click CONTINUE");
        client.WaitForScreen("\"NO CRATE AVAILABLE\"");
        client.Send("click >");
        // The next crate kind has none owned, so its button reads NO CRATE AVAILABLE.
        Assert.Contains("\"NO CRATE AVAILABLE\"", client.WaitForScreen("\"GREATER POTION CRATE\""));
        client.Send("click NO CRATE AVAILABLE", "wait 800");
        // Clicking the unavailable button sends nothing: only the first kind was ever previewed.
        Assert.Equal(1, Count(server.Output, "/cratepreview potion -> "));
        Assert.DoesNotContain("/cratepreview greater", server.Output);
    }

    [Fact]
    public void FortuneWheelGivesOneFreeSpinADayAndCountsDownToTheReset()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "wheeler");

        client.Send(BattlePassLauncher, "wait 500", "click FORTUNE WHEEL");
        client.WaitForScreen("\"Today's free spin is ready.\"");
        client.Send("click FREE DAILY SPIN");
        client.WaitForScreen("\"SHOW RESULT\"");
        client.Send("click SHOW RESULT");
        string result = client.WaitForScreen("REWARD STORED");
        Assert.Contains("\"Today's free spin has been used.\"", result);
        // The countdown is shown as hours, minutes and seconds, two digits each.
        Assert.Matches("\"Next UTC reset: \\d\\d:\\d\\d:\\d\\d\"", result);
        client.Send("click FREE DAILY SPIN", "wait 800", "click CHECK STATUS", "wait 800");
        client.WaitForScreen("REWARD STORED");
        // The second spin click and the status check must not spend another spin.
        Assert.Equal(1, Count(server.Output, ": /fortunespin "));
    }

    [Fact]
    public void WardrobeAppliesASkinAndColoursAndRefusesABadHexValue()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "dresser");

        client.Send(BattlePassLauncher, "wait 500", "click WARDROBE");
        string wardrobe = client.WaitForScreen("\"Your saved appearance is shown.\"");
        Assert.Contains("\"Classic Priest\"", wardrobe);
        // The colour field starts empty, showing its RRGGBB placeholder.
        Assert.Contains("input \"RRGGBB\" 864,436", wardrobe);

        // This click fills the field with 80FFFF.
        client.Send("click 1131 201");
        client.WaitForScreen("\"80FFFF\" 864,436");
        // Ctrl+A and six Backspaces empty the field before the invalid text "12ZZ45" is typed.
        client.Send("click 968 447", "key A ctrl", "key BackSpace", "key BackSpace", "key BackSpace", "key BackSpace", "key BackSpace", "key BackSpace", "type 12ZZ45");
        client.WaitForScreen("\"Enter exactly six HEX digits, optionally starting with #.\"");
        client.Send("click APPLY APPEARANCE", "wait 800");
        // With an invalid colour, Apply sends no request.
        Assert.DoesNotContain("/wardrobeapply", server.Output);

        client.Send("click 968 447");
        for (int i = 0; i < 6; i++) client.Send("key BackSpace");
        client.Send("type #FF8800", "click APPLY APPEARANCE");
        client.WaitForScreen("\"Appearance saved.\"");
        // The server sees a 32-digit hex token, skin 0, the colour without its "#", and none for
        // the other two values.
        Assert.Matches("/wardrobeapply [0-9a-f]{32} 0 FF8800 none none -> ", server.Output);
    }

    [Fact]
    public void JournalListsDefeatedCreaturesWithDetailsAchievementsAndDiscoveredItems()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "hunter");

        client.Send(WikiLauncher);
        // The header counts every page the journal streams in.
        client.WaitForScreen("\"CREATURES   0 / 4     |     ITEMS   5 / 41\"");
        client.WaitForScreen("\"Nothing discovered here yet.\"");
        Assert.Contains("-> 2 pages, 0/4 discovered", server.Output);
        client.Send("click Items");
        Assert.Contains("\"Fire Wand\"", client.WaitForScreen("\"5 discovered entries\""));

        client.Send("click X");
        DefeatACreature(server, client);
        client.Send(WikiLauncher);
        client.WaitForScreen("\"Green Slime\"");
        client.Send("click Green Slime");
        string details = client.WaitForScreen("\"EQUIPMENT FOUND FROM THIS CREATURE\"");
        // A single kill counts as one defeat and one final blow.
        Assert.Contains("\"Defeated  1     /     Final blows  1\"", details);
        Assert.DoesNotContain("No equipment found", details);
        // Its family label opens the journal on that family.
        client.Send("click WILDLIFE");
        // The family view replaces the creature details.
        client.WaitForScreen("\"Wildlife  v\"", without: "EQUIPMENT FOUND");

        client.Send("click X", "wait 300", "click 100 36", "wait 800", "click Achievements");
        string achievements = client.WaitForScreen("\"First Blood\"");
        // First Blood shows its points and its Fame reward, and one of 25 achievements is done.
        Assert.Contains("\"5 pts  |  +10 Fame received\"", achievements);
        Assert.Contains("\"1 / 25\"", achievements);
    }

    [Fact]
    public void SkillTreeUnlocksPassivesWithFameAndScrapAndRefusesWithoutThemOrParent()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "learner");

        client.Send(SkillTreeButton);
        client.WaitForScreen("\"Skill Tree\"");
        // The first node is refused for lack of currency, the second because its parent is not
        // unlocked.
        client.Send("click 640 259");
        client.WaitForScreen("\"Insufficient currency\"");
        client.Send("click 474 223");
        client.WaitForScreen("\"Prerequisite required\"");
        client.Send("click Account", "wait 500", "click Character");

        client.Send("click X");
        DefeatACreature(server, client);
        client.Send(SkillTreeButton, "wait 800", "click 640 259");
        client.WaitForScreen("\"Unlock passive\"");
        client.Send("click Unlock passive");
        // The node reaches level 1 of 5; the next level is again too expensive.
        string unlocked = client.WaitForScreen("\"1 / 5\"");
        Assert.Contains("\"Insufficient currency\"", unlocked);
        // The server reply holds the passive's new level and its message, URL-encoded.
        server.WaitForOutput("/buyskill character vigor -> __skill_tree__|1|0|Vigor%20is%20now%20level%201.|");
        client.Send("click Account");
        client.WaitForScreen("\"ACCOUNT\"");
        client.Send("click 640 232");
        Assert.Contains("\"Insufficient currency\"", client.WaitForScreen("\"ACCOUNT PASSIVES\""));

        // Scrap given to the account buys the scrap passive at the cost it shows.
        client.Send("click X", "wait 300", "key Enter", "type /give scrap 100", "key Enter");
        client.WaitForScreen("\"Given scrap 100.\"");
        // The tree opens again on the account passives, Haste's node now at 640,259.
        client.Send(SkillTreeButton, "wait 800", "click 640 259");
        client.WaitForScreen("\"50 Scrap\"");
        client.Send("click Unlock passive");
        client.WaitForScreen("\"1 / 3\"");
        // The server reports the 50 scrap spent on Haste.
        server.WaitForOutput("|50|Haste%20is%20now%20level%201.|");
    }

    [Fact]
    public void ExaltationsShowTheArenaRows()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "exalted");

        client.Send(ExaltationsButton);
        string window = client.WaitForScreen("\"Magic Woods Arena\"");
        Assert.Contains("\"Elves and Sands Arena\"", window);
        Assert.Contains("\"Highest Wave: 0\"", window);
        // The new account has no arena progress.
        Assert.Contains("\"0 / 2\"", window);
    }
}

// These run the client's own classes in this process, so they share its static state with the encounter tests.
[Collection("EncounterStatics")]
public class ProgressTestsInProcess
{
    [Fact]
    public void FortuneWheelRetryAfterAFullInventoryReusesTheRequestId()
    {
        // Bound to account 7, which every reply below carries.
        var session = new FortuneWheelSession();
        session.Bind(7);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Eight identical reward slots, indices 0 to 7.
        string rewards = string.Join(',', Enumerable.Range(0, 8).Select(i => $"{{\"Index\":{i},\"ItemId\":\"Potion of Attack\",\"ItemType\":2591,\"Quantity\":1,\"Weight\":10}}"));
        string Reply(string kind, string result) =>
            $"{{\"Kind\":\"{kind}\",\"Result\":\"{result}\",\"AccountId\":7,\"UtcDay\":\"{day}\",\"ServerNowUtc\":{now},\"ResetAtUtc\":{now + 1000},\"CanSpin\":true,\"Rewards\":[{rewards}]}}";

        Assert.True(session.ReceiveJson(Reply("status", "ready"), 0));
        string first = Guid.NewGuid().ToString("N");
        Assert.True(session.BeginSpin(1, first));
        // A "full" result keeps the spin pending instead of ending it.
        Assert.True(session.ReceiveJson(Reply("result", "full"), 2));

        Assert.Contains("retry this same spin", session.Error);
        // Retrying with a new id still sends the first one, so the server can treat it as the same
        // spin.
        Assert.True(session.BeginSpin(3, Guid.NewGuid().ToString("N")));
        Assert.Equal(first, session.PendingRequestId);
    }

    [Fact]
    public void ExaltationLegacyMessageKeepsKillsWaveAndBonusApart()
    {
        // ExaltationState is static, so this message replaces what earlier in-process tests left
        // there.
        Assert.True(ExaltationState.TryHandleText("__exaltations__|12|0|15|0|ok|5,10,15,20,25|ATK|Magic Woods Arena"));

        Assert.Equal(12, ExaltationState.VoidEntityKills);
        ArenaExaltationInfo arena = Assert.Single(ExaltationState.Arenas);
        Assert.Equal(15, arena.HighestWave);
        // The expected percent sums the first three listed bonuses: 5 + 10 + 15 = 30.
        Assert.Equal(5 + 10 + 15, arena.Percent);
    }

    [Fact]
    public void WardrobeApplySendsTheChosenAuraTint()
    {
        var session = new WardrobeSession();
        session.Bind(7, 1, 782);
        string token = Guid.NewGuid().ToString("N");
        Assert.True(session.Begin(token, 0));
        Assert.True(session.ReceiveJson($"{{\"Kind\":\"status\",\"Token\":\"{token}\",\"AccountId\":7,\"CharacterId\":1,\"ClassType\":782,\"CanApply\":true,"
            + "\"Skins\":[{\"Type\":0,\"Name\":\"Classic Wizard\",\"ClassType\":782,\"Available\":true,\"Reason\":\"\",\"IsAscendency\":false}]}"));

        // The tint 0x01FF8800 is the last value in the command, and its high byte 01 does not
        // appear there.
        Assert.True(session.TryBeginApply(0, 0, 0, 0x01FF8800, Guid.NewGuid().ToString("N"), 1, out string command));
        Assert.EndsWith(" none none FF8800", command);
    }

    [Fact]
    public void ExaltationWindowShowsAnEmptyArenaList()
    {
        // This reply lists no arenas, so the arena list must come out empty.
        Assert.True(ExaltationState.TryHandleText("__exaltations__|v3|ok|787|Priest|0|"));
        Assert.Empty(ExaltationState.Arenas);

        // The window draws from the game's atlas, which the program makes when it loads.
        typeof(RenlaLio.Main).GetProperty("Atlas")!.SetValue(null, new Alloy.Common.Structs.Atlas());
        var window = new ExaltationWindow(() => { });

        // Having children shows the window was built even with no arenas to list.
        Assert.True(window.NumChildren > 0);
    }
}
