/*
 * The world stations, each opened from its object in the Nexus through the interaction prompt:
 * the anvil (crafting, quality), the enchanting table, the forge (dismantle, protection), the key
 * shop, potion storage and the ascendency altar; the wiki's auto-dismantle toggle; and the stand-in
 * server's station replies.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenlaLio.Tests;

/// <summary>
/// Each test starts a new server and one client and enters the Nexus under its own player name. It
/// sets up items, currency or levels through chat /give commands and walks to a station with
/// UseStation. It then checks the client's screen dump and the lines the server prints, such as
/// "forge crafted: scrap 70".
/// </summary>
public class StationTests
{
    // Tiles of the Nexus objects (src/Resources/World/Data/Nexus.jm); labels are drawn over them.
    private static readonly Dictionary<string, (int X, int Y)> NexusObjects = new()
    {
        ["Vault Chest"] = (4, 4), ["Gift Chest"] = (6, 4), ["Potion Storage"] = (8, 4), ["Forge Station"] = (15, 4),
        ["Crafting Anvil"] = (17, 4), ["Enchanting Table"] = (19, 4), ["The Keyper"] = (4, 8), ["Ascendency Altar"] = (19, 8),
        ["Market Chest"] = (4, 15), ["Name Changer"] = (19, 15), ["Vault Portal"] = (5, 19), ["Market Portal"] = (7, 19),
        ["Guild Hall Portal"] = (17, 19)
    };

    /// <summary>
    /// Every test here enters through this helper, so the Got it click and its 300 wait follow each
    /// ClientRun.EnterNexus.
    /// </summary>
    private static void EnterNexus(ClientRun client, string name)
    {
        client.EnterNexus(name);
        client.Send("click Got it", "wait 300");
    }

    /// <summary>
    /// Enter opens the chat line, the text is typed, and a second Enter sends it; the 300 wait
    /// spaces it from the next command.
    /// </summary>
    private static void Say(ClientRun client, string text) => client.Send("key Enter", $"type {text}", "key Enter", "wait 300");

    /// <summary>The stand-in's /give, waiting for its answer in the chat.</summary>
    private static void Give(ClientRun client, string what)
    {
        // The reply is matched word for word. For example, Give(client, "scrap 120") waits for
        // "Given scrap 120.", so the text passed must be exactly what the server echoes.
        Say(client, "/give " + what);
        client.WaitForScreen($"\"Given {what}.\"");
    }

    /// <summary>The screen printed after every command sent so far has run.</summary>
    private static string Screen(ClientRun client)
    {
        // The window answers an unknown command with an error line: a marker for where this dump starts.
        string marker = "mark-" + Guid.NewGuid().ToString("N");
        // The marker goes out before the screen command, so the first dump found after the marker
        // belongs to this call and not to an earlier one.
        client.Send(marker, "screen");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(200);
            string output = client.Output;
            // The dump header is searched for only after the marker. Until both are printed, start
            // stays -1 and the loop polls every 200 ms for up to 30 seconds.
            int after = output.IndexOf(marker, StringComparison.Ordinal);
            int start = after < 0 ? -1 : output.IndexOf("screen 1280x720", after, StringComparison.Ordinal);
            if (start >= 0)
            {
                // Once the header shows, a further 200 ms passes before reading. The result runs
                // from the header to the end of whatever output exists then.
                Thread.Sleep(200);
                return client.Output[start..];
            }
        }
        throw new TimeoutException("no screen printed");
    }

    /// <summary>
    /// Walks the player to the tile below a Nexus object, finding the player's place from any
    /// object label on the screen (50 pixels a tile, the player drawn at 640,361 less half a tile),
    /// until the object's interaction prompt shows; then opens it with the interact key, until the
    /// window's text shows.
    /// </summary>
    private static void UseStation(ClientRun client, string station, string prompt, string window)
    {
        (int ox, int oy) = NexusObjects[station];
        // The target is the centre of the tile below the object. For the Crafting Anvil at (17,
        // 4), that gives tx = 17.5 and ty = 5.5.
        float tx = ox + .5f, ty = oy + 1.5f;
        // The loop makes at most 16 rounds of dump, check and move, then throws with the client's
        // whole output.
        for (int step = 0; step < 16; step++)
        {
            string screen = Screen(client);
            // The window text is checked first, so a station that is already open ends the walk
            // without another E.
            if (screen.Contains(window)) return;
            if (screen.Contains($"\"[E] {prompt}\""))
            {
                // After E, the next round's dump must show the window text. If it does not and the
                // prompt still shows, E is pressed again.
                client.Send("key E", "wait 1000");
                continue;
            }
            (float X, float Y)? position = null;
            // Any one visible label is enough, because every object's tile is known. The player's
            // tile is that label's tile centre minus the label's pixel offset from the player's
            // screen point, in tiles.
            foreach (var (name, tile) in NexusObjects)
            {
                var m = Regex.Match(screen, $"text \"{Regex.Escape(name)}\" (-?\\d+),(-?\\d+) (\\d+)x(\\d+)");
                if (!m.Success) continue;
                float cx = int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value) / 2f;
                float cy = int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[4].Value) / 2f;
                // Worked example: a Vault Chest label centred at 740,461.5 is 100 px right of and
                // 100 px below the player. That puts the player at (4.5 - 2, 4.5 - 2) = (2.5,
                // 2.5).
                position = (tile.X + .5f - (cx - 640) / 50, tile.Y + .5f - (cy - 361.5f) / 50);
                break;
            }
            if (position == null)
            {
                // When no label is on screen, the player moves with W for 800 and the next round
                // looks again.
                client.Send("key W 800");
                continue;
            }
            float dx = tx - position.Value.X, dy = ty - position.Value.Y;
            // An axis is skipped when its offset is under 0.2 tiles. Otherwise the key is held for
            // the distance divided by 5.04, times 1000, so 2 tiles gives (int)(2 / 5.04 * 1000) =
            // 396.
            if (Math.Abs(dx) >= .2f) client.Send($"key {(dx > 0 ? "D" : "A")} {(int)(Math.Abs(dx) / 5.04f * 1000)}");
            if (Math.Abs(dy) >= .2f) client.Send($"key {(dy > 0 ? "S" : "W")} {(int)(Math.Abs(dy) / 5.04f * 1000)}");
            client.Send("wait 300");
        }
        throw new TimeoutException($"never reached {station}:\n{client.Output}");
    }

    /// <summary>
    /// Takes the pattern's first group and allows a sign and thousands separators in invariant
    /// culture, so "+35" and "1,200" both parse. If the pattern does not match, the group is empty
    /// and int.Parse throws.
    /// </summary>
    private static int Number(string screen, string pattern) =>
        int.Parse(Regex.Match(screen, pattern).Groups[1].Value, NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

    [Fact]
    public void AnvilCraftsWithIngredientsAndScrapAndRefusesWithout()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "smith");
        // The recipe shown selected when the anvil first opens is crafted without a click on its row.
        Give(client, "3 Lucky Clover");
        UseStation(client, "Crafting Anvil", "Use Crafting Anvil", "\"Anvil\"");
        client.Send("click Create Item");
        client.WaitForScreen("\"Crafted Super Lucky Clover.\"");
        // No Potion of Attack has been given yet, so the second recipe shows 0 / 3 together with
        // the refusal text.
        client.Send("click Greater Potion of Attack", "wait 500");
        string refused = client.WaitForScreen("\"0 / 3\"");
        Assert.Contains("\"Missing ingredients or currency\"", refused);

        // The player still stands at the anvil, so after the click at 1244,36 and the two gives,
        // key E alone reopens it.
        client.Send("click 1244 36", "wait 300");
        Give(client, "3 Potion of Attack");
        Give(client, "scrap 120");
        client.Send("key E", "wait 1000", "click Greater Potion of Attack", "wait 500");
        client.WaitForScreen("\"3 / 3\"");
        client.Send("click Create Item");

        string crafted = client.WaitForScreen("\"Crafted Greater Potion of Attack.\"");
        // 120 scrap was given and 70 is left, both on screen and in the server's line, so this
        // recipe took 50.
        Assert.Contains("\"70\"", crafted);
        Assert.Contains("\"0 / 3\"", crafted);
        Assert.Contains("forge crafted: scrap 70", server.Output);
    }

    [Fact]
    public void AnvilRollsQualityWithMaterialAndRerollsWithScrap()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "quality");
        Give(client, "Long Sword");
        Give(client, "material 1");
        Give(client, "scrap 100");
        UseStation(client, "Crafting Anvil", "Use Crafting Anvil", "\"Anvil\"");
        client.Send("click Quality", "wait 500");
        client.WaitForScreen("\"Roll Quality\"");
        // The warrior's two health potions fill inventory slots 1 and 2; the sword is in slot 3.
        client.Send("click 1150 313", "wait 500", "click Roll Quality");

        string rolled = client.WaitForScreen("\"Reroll Quality\"");
        // Captures the signed percent after a word in parentheses, so a label such as "Fine
        // (+35%)" yields 35.
        int percent = Number(rolled, "text \"[A-Za-z]+ \\(([+-]?\\d+)%\\)\"");
        // The scrap is still 100 and the material is 0, so the first roll used the material only.
        Assert.Contains("forge qualitybuy: scrap 100, material 0", server.Output);

        client.Send("click Reroll Quality", "wait 500");
        // The branch follows the rolled percent. Below 50 the first click rerolls at once; from 50
        // up, the server must not have received /forgeroll before Confirm Reroll is clicked.
        if (percent >= 50)
        {
            // From 50% up the first click only asks for confirmation.
            Assert.Contains("\"Confirm Reroll\"", client.WaitForScreen("\"Confirm Reroll\""));
            Assert.DoesNotContain("/forgeroll", server.Output);
            client.Send("click Confirm Reroll");
        }
        client.WaitForScreen("\"100 Scrap\"", without: "\"Confirm Reroll\"");
        // The server's roll line shows scrap 0, so the reroll spent the 100 scrap that the first
        // roll left.
        Assert.Contains("forge roll: scrap 0, material 0", server.WaitForOutput("forge roll:"));
    }

    [Fact]
    public void EnchantingTableEnchantsThenRerollsAndShowsTheResult()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "enchanter");
        Give(client, "Long Sword");
        Give(client, "material 1");
        Give(client, "scrap 100");
        UseStation(client, "Enchanting Table", "Use Enchanting Table", "\"Enchant Item\"");
        client.Send("click 1150 313", "wait 500", "click Enchant Item");

        string applied = client.WaitForScreen("\"ENCHANT APPLIED\"");
        Assert.Contains("\"Unenchanted\"", applied);
        Assert.Contains("\"Reroll Enchantment\"", applied);
        client.Send("click Reroll Enchantment");
        // The reroll leaves "You have 0", and the server line matches it: enchanting used the
        // material and the reroll used the 100 scrap.
        string rerolled = client.WaitForScreen("\"Cost: 100 Scrap  /  You have 0\"");
        Assert.Contains("\"NOW / APPLIED\"", rerolled);
        Assert.Contains("forge enchantroll: scrap 0, material 0", server.Output);
    }

    [Fact]
    public void ForgeDismantlesForScrapAndKeepsProtectedItems()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "salvager");
        Give(client, "2 Long Sword");
        // Nothing is selected yet, so the forge opens showing Review 0 items.
        UseStation(client, "Forge Station", "Use Forge Station", "\"Review 0 items\"");

        client.Send("click 1150 313", "wait 500", "click Protect focused item");
        client.WaitForScreen("\"Unprotect focused item\"");
        // Clicking the protected first sword again leaves the count at 0, because it is not taken
        // for dismantling.
        client.Send("click 1150 313", "wait 500");
        Assert.Contains("\"Review 0 items\"", Screen(client));

        // The second sword, at 1214,313, is the one reviewed and destroyed.
        client.Send("click 1214 313", "wait 500", "click Review 1 item", "wait 500", "click Destroy items");
        string done = client.WaitForScreen("\"1 item: +");
        int gained = Number(done, "text \"1 item: \\+(\\d+) Scrap\"");
        // The gain is checked only within 2 to 4, and the server's line must carry the same number
        // that the screen showed.
        Assert.InRange(gained, 2, 4);
        Assert.Contains($"forge dismantled: scrap {gained}", server.Output);

        // The protected sword is still there after the dismantle, so its protection can be
        // removed.
        client.Send("click 1150 313", "wait 500", "click Unprotect focused item");
        client.WaitForScreen("\"Item protection removed.\"");
    }

    [Fact]
    public void KeyperSellsKeysForFameAndEnchantsThemWithConfirmedRerolls()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "keyholder");
        Give(client, "fame 150");
        UseStation(client, "The Keyper", "Talk to The Keyper", "\"ARENA 01  /  11-20\"");
        // With 150 fame, the 200-fame choice shows Not enough fame; the 100-fame key is then
        // bought, leaving 50.
        client.Send("click 300 220", "wait 500");
        Assert.Contains("\"Not enough fame\"", client.WaitForScreen("\"200 Fame\""));

        client.Send("click 100 220", "wait 500", "click Buy key");
        string bought = client.WaitForScreen("\"Bought Frontier Camps Expedition Key for 100 Fame.\"");
        Assert.Contains("\"NOT ENCHANTED\"", bought);

        client.Send("click 1244 36", "wait 300");
        // 50 + 250 = 300 fame. The server finally reports fame 100, so the enchant and the reroll
        // took 200 together.
        Give(client, "fame 250");
        client.Send("key E", "wait 1000");
        client.WaitForScreen("\"Enchant key\"");
        // The key went to the first empty inventory slot, the third tile of the strip.
        client.Send("click 823 614", "wait 500", "click Enchant key");
        // This wait gets 20000 instead of the default timeout.
        string enchanted = client.WaitForScreen("\"STATS SAVED\"", timeoutMs: 20000);
        Assert.Contains("\"Reroll enchantment\"", enchanted);

        client.Send("click Reroll enchantment", "wait 300");
        Assert.Contains("\"This replaces all three current stats.\"", client.WaitForScreen("\"Confirm reroll\""));
        client.Send("click Confirm reroll");
        client.WaitForScreen("\"STATS SAVED\"", without: "\"Confirm reroll\"");
        // The enchant and the confirmed reroll each print an "enchanted: HP" line for the one key,
        // which makes two.
        Assert.Equal(2, Regex.Matches(server.WaitForOutput("fame 100, 1 keys"), "enchanted: HP").Count);
    }

    [Fact]
    public void PotionStorageListsWithdrawsMaxesAndSellsAll()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "brewer");
        Give(client, "4 stored Potion of Attack");
        Give(client, "3 stored Potion of Defense");
        UseStation(client, "Potion Storage", "Open Potion Storage", "\"Potion of Defense  3/25\"");
        string list = client.WaitForScreen("\"Potion of Attack  4/60\"");
        Assert.Contains("\"Greater Potion of Attack  0/30\"", list);
        // Each potion sells for 5 fame here: 4 Potion of Attack give +20, and later 3 Potion of
        // Defense give 15.
        Assert.Contains("\"Max uses 60  |  Sell all +20 Fame\"", list);

        // Potion of Attack's slot is the third of the left column.
        client.Send("dclick 132 288", "wait 800");
        Assert.Contains("\"Potion moved to your inventory.\"", client.WaitForScreen("\"Potion of Attack  3/60\""));

        // The click at 482,274 applies the 3 Potion of Attack left after the withdrawal. The track
        // drops to 0, the line shows 57, which is 60 minus the three applied, and selling now
        // gives +0.
        client.Send("click 482 274", "wait 800");
        string maxed = client.WaitForScreen("\"Potion of Attack  0/60\"");
        Assert.Contains("\"Potions applied to your character.\"", maxed);
        Assert.Contains("\"Max uses 57  |  Sell all +0 Fame\"", maxed);

        // Sell All stays disabled while a command is pending, so the first click is made until it counts.
        string confirm = "\"Sell all 3 Potion of Defense for 15 Fame? Click Sell All again to confirm.\"";
        // Each of the up to five tries waits 500 before clicking, and the loop stops as soon as
        // the confirmation text shows. The second click, below, is the one that sells.
        for (int i = 0; i < 5 && !Screen(client).Contains(confirm); i++)
            client.Send("wait 500", "click 482 368", "wait 300");
        Assert.Contains(confirm, Screen(client));
        client.Send("click 482 368", "wait 800");
        Assert.Contains("\"Potions sold. Fame added.\"", client.WaitForScreen("\"Potion of Defense  0/25\""));
    }

    [Fact]
    public void PotionStorageStoresAPotionDraggedOntoItsSlotAndSellsItAll()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "stocker");
        Give(client, "Potion of Attack");
        UseStation(client, "Potion Storage", "Open Potion Storage", "\"Potion of Attack  0/60\"");
        // The window's own player slots sit between the columns; the potion is in the third
        // inventory slot (after the warrior's two health potions), dropped on the third left slot.
        client.Send("drag 694 482 132 288");
        Assert.Contains("\"Potion stored.\"", client.WaitForScreen("\"Potion of Attack  1/60\""));
        // Sell All sells the track as it is now, not as it was when the window opened.
        client.Send("click 482 302");
        client.WaitForScreen("\"Sell all 1 Potion of Attack for 5 Fame? Click Sell All again to confirm.\"");
        client.Send("click 482 302");
        client.WaitForScreen("\"Potion of Attack  0/60\"");
    }

    [Fact]
    public void AscendencyShowsWhyAnIneligibleCharacterIsLockedAndSavesAConfirmedPath()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "ascender");
        // A new character is level 1 with no maxed tracks, so the altar opens locked but still
        // lists Berserker.
        UseStation(client, "Ascendency Altar", "Open Ascendency", "\"Locked\"");
        string locked = client.WaitForScreen("\"Requires level 20 and 16/16 potion tracks.\"");
        Assert.Contains("\"Locked\"", locked);
        Assert.Contains("\"Berserker\"", locked);

        client.Send("click 1244 36", "wait 300");
        // Both requirements are met through /give; key E then reopens the altar from the same
        // tile.
        Give(client, "level 20");
        Give(client, "maxed");
        client.Send("key E", "wait 1000");
        client.WaitForScreen("\"Choose Berserker\"");
        client.Send("click Choose Berserker", "wait 300");
        client.WaitForScreen("\"Confirm Berserker?\"");
        client.Send("click Confirm selection");

        string chosen = client.WaitForScreen("\"ASCENDENCY RANK 1 / 5\"");
        Assert.Contains("\"500 Fame to the next milestone\"", chosen);
        // The server records the chosen path with the level and track count that allowed it.
        Assert.Contains("path 'warrior-berserker', level 20, maxed 16", server.Output);
    }

    [Fact]
    public void StationCommandsAreRefusedFromThePlayersState()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "refused");
        Give(client, "Long Sword");
        // Each command is sent in a state the server refuses, for example /forgeenchant with no
        // material given.
        Say(client, "/forgebuy 3");
        Say(client, "/forgeenchant 1");
        Say(client, "/forgeprotect 3");
        Say(client, "/scrapbatch 3:2561");
        Say(client, "/scrapbatch e1:2560");
        Say(client, "/forgecraft greater_potion_attack 1");
        Say(client, "/keybuy stale 1-1");
        Say(client, "/potionwithdraw 2591");
        Say(client, "/ascendency warrior-berserker");
        // The ascendency command is sent last, so the test waits for its reply before checking the
        // other refusals in the same output.
        string output = server.WaitForOutput("ascendency Requires");

        Assert.Contains("forge nomaterial:", output);
        Assert.Contains("forge invalid:", output);
        Assert.Contains("forge itemprotected:", output);
        Assert.Contains("forge protected:", output);
        Assert.Contains("forge equippedblocked:", output);
        Assert.Contains("forge missingcurrency:", output);
        Assert.Contains("keyshop The shop changed. Try again.", output);
        Assert.Contains("potion storage empty:", output);
        // "level 1, 0/16" is the new character's own state, reported back in the refusal.
        Assert.Contains("ascendency Requires level 20 and 16/16 potion tracks (level 1, 0/16).", output);
    }

    [Fact]
    public void WikiItemDetailsToggleAutoDismantleFromTheServersList()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "tidy");
        client.Send("click 262 36", "wait 800", "click Items");
        client.WaitForScreen(" discovered entries\"");
        client.Send("click DETAILS");
        client.WaitForScreen("\"Auto-dismantle: OFF\"");
        // Opening DETAILS makes the server report the list, which starts empty.
        server.WaitForOutput("auto-dismantle status: 0 items");

        client.Send("click Auto-dismantle: OFF");
        client.WaitForScreen("\"Auto-dismantle: ON\"");
        // Turning the toggle on adds the item to the server's list, and turning it off removes it,
        // bringing the count back to 0.
        Assert.Contains("auto-dismantle added: 1 items", server.WaitForOutput("auto-dismantle added"));
        client.Send("click Auto-dismantle: ON");
        client.WaitForScreen("\"Auto-dismantle: OFF\"");
        Assert.Contains("auto-dismantle removed: 0 items", server.WaitForOutput("auto-dismantle removed"));
        // The replies are consumed by the client's handler, not shown in the chat.
        Assert.DoesNotContain("__autodismantle__", Screen(client));
    }
}
