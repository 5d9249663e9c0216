/*
 * The HUD in the game screen, run from the program's start against the stand-in server: the
 * character panel and bars, inventory, potions, item tooltips, character switch, loot bags, the
 * training dummy's DPS readout, chat, notifications and options.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;

namespace RenlaLio.Tests;

public class HudTests
{
    // Free ports: the whole suite may run beside this class's runs.
    private static StandInServer Server() => StandInServer.Start();

    private static string Screen(ClientRun client) => client.WaitForScreen("screen ");

    /// <summary>The player's last position the server took (it prints every Move).</summary>
    private static (float X, float Y) Position(StandInServer server, string name)
    {
        var m = Regex.Matches(server.Output, $@"{name}(?: \(character \d+\) entered \S+ as #\d+ at|: Move to) (-?[\d.]+),(-?[\d.]+)").Last();
        return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>Walks the player to the tile point with the movement keys (about 5 tiles a second).</summary>
    private static void WalkTo(ClientRun client, StandInServer server, string name, float x, float y)
    {
        for (int attempt = 0; attempt < 12; attempt++)
        {
            (float px, float py) = Position(server, name);
            float dx = x - px, dy = y - py;
            if (MathF.Abs(dx) < 0.4f && MathF.Abs(dy) < 0.4f) return;
            if (MathF.Abs(dx) >= 0.4f) client.Send($"key {(dx > 0 ? "D" : "A")} {(int)(MathF.Abs(dx) * 190)}");
            if (MathF.Abs(dy) >= 0.4f) client.Send($"key {(dy > 0 ? "S" : "W")} {(int)(MathF.Abs(dy) * 190)}");
            client.Send("wait 400");
            Thread.Sleep((int)((MathF.Abs(dx) + MathF.Abs(dy)) * 190) + 900);
        }
    }

    /// <summary>
    /// Fires round the player (sixteen directions, again along a direction that hit) until the
    /// server reports the named enemy dead; returns its object id.
    /// </summary>
    private static string Kill(ClientRun client, StandInServer server, string enemy)
    {
        int start = server.Output.Length;
        var deadline = DateTime.UtcNow.AddSeconds(120);
        for (int k = 0; DateTime.UtcNow < deadline; k++)
        {
            double angle = k % 16 * Math.PI / 8;
            int hits = Regex.Matches(server.Output[start..], $"{enemy} #\\d+ hit").Count;
            client.Send($"click {640 + (int)(150 * Math.Cos(angle))} {360 + (int)(150 * Math.Sin(angle))}", "wait 550");
            Thread.Sleep(650);
            var died = Regex.Match(server.Output[start..], $"{enemy} #(\\d+) died");
            if (died.Success) return died.Groups[1].Value;
            if (Regex.Matches(server.Output[start..], $"{enemy} #\\d+ hit").Count > hits) k--;
        }
        throw new TimeoutException($"{enemy} never died:\n{server.Output[start..]}");
    }

    /// <summary>Walks onto the last loot bag the server dropped (it prints where).</summary>
    private static void WalkToBag(ClientRun client, StandInServer server, string name)
    {
        var m = Regex.Matches(server.Output, @"dropped \S+ Loot Bag #\d+ at (-?[\d.]+),(-?[\d.]+)").Last();
        WalkTo(client, server, name, float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>The bag panel's item tiles (the player's own sit right of x 1000).</summary>
    private static IEnumerable<(int X, int Y)> BagTiles(string screen) =>
        Regex.Matches(screen, @"hit ItemTile (\d+),(\d+) 56x56").Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).Where(t => t.Item1 < 1000);

    // The Nexus puts its three enemies round its first spawn point (10, 10): the training dummy
    // five tiles east, the slime and the goblin archer five tiles away at 120 and 240 degrees.
    private const float DummyX = 15.5f, DummyY = 10.5f, SlimeX = 8f, SlimeY = 14.83f, ArcherX = 8f, ArcherY = 6.17f;

    [Fact]
    public void HudShowsTheCharacterPanelBarsCurrenciesAndWorldLabels()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("hudname");

        string screen = Screen(client);
        Assert.Equal(2, Regex.Matches(screen, "text \"hudname\" ").Count);
        Assert.Equal(4, Regex.Matches(screen, "text \"0\" 971,").Count);
        Assert.Contains("text \"Fame\"", screen);
        Assert.Contains("text \"HP\"", screen);
        Assert.Contains("text \"MP\"", screen);
        Assert.Contains("text \"The Keyper\"", screen);
        Assert.Contains("text \"Market Chest\"", screen);

        // Hovering the HP bar shows its numbers.
        client.Send("move 1100 300", "wait 300");
        Assert.Matches(@"text ""\d+/\d+"" \d+,289 ", Screen(client));

        // The helm's ability puts Speedy on the player, and its aura Berserk, for the condition grid;
        // its half-second cooldown counts down over the helm's slot (1092,452).
        client.Send(["key Space", .. Enumerable.Repeat(new[] { "wait 100", "screen" }, 8).SelectMany(c => c)]);
        server.WaitForOutput("hudname: Speedy for 4s from hudname's Iron Helm");
        // Their slots in the grid count the time down from the server's Effects stat.
        var countdown = Regex.Matches(client.WaitForScreen("s\" 1060,354"), @"text ""(\d\.\d)s"" ").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, countdown.Length);
        Assert.All(countdown, seconds => Assert.InRange(seconds, 0.1, 3.9));
        Assert.Matches(@"text ""0\.\d"" 11\d\d,4[6-9]\d ", client.Output);
    }

    [Fact]
    public void InventoryDragsBetweenBagEquipmentAndBackpackAndShowsTheStatsPage()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("packer");

        // The helm (equipment slot 1) to bag slot 6 and back.
        client.Send("drag 1120 480 1180 580", "wait 600");
        client.WaitForScreen("text \"T0\" 1192,592", without: "text \"T0\" 1132,492");
        client.Send("drag 1180 580 1120 480", "wait 600");
        client.WaitForScreen("text \"T0\" 1132,492", without: "text \"T0\" 1192,592");

        // The backpack page, and the helm into its first slot.
        client.Send("click 1090 530", "wait 300", "drag 1120 480 1060 580", "wait 600");
        server.WaitForOutput("/1 <-> #");
        client.WaitForScreen("text \"T0\" 1072,592", without: "text \"T0\" 1132,492");
        Assert.Matches(@"packer: swap #\d+/1 <-> #\d+/12: done", server.Output);

        // The stats page and the Attack tooltip.
        client.Send("click 1170 530", "wait 300", "move 1080 578", "wait 500");
        string stats = client.WaitForScreen("text \"Attack\"");
        Assert.Contains("text \"ATK\"", stats);
        Assert.Contains("text \"Base\"", stats);
    }

    [Fact]
    public void PotionsStackDrinkAndWithdraw()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("drinker");

        // The warrior starts with two health potions in slots 4 and 5: both onto the HP stack.
        client.Send("drag 1060 580 1070 690", "wait 600");
        client.WaitForScreen("text \"1/10\" 1072,682");
        client.Send("drag 1120 580 1070 690", "wait 600");
        client.WaitForScreen("text \"2/10\" 1072,682");

        client.Send("click 1070 690", "wait 600");
        client.WaitForScreen("text \"1/10\" 1072,682");
        Assert.Contains("drinker: UseItem slot 255 type 2594", server.Output);

        // Dragging the stack onto an empty bag slot takes one potion out.
        client.Send("drag 1070 690 1240 580", "wait 600");
        client.WaitForScreen("text \"0/10\" 1072,682");
        Assert.Matches(@"drinker: InvSwap #\d+/255 \(2594\) <-> #\d+/7 \(0\)", server.Output);
    }

    [Fact]
    public void HealthPotionIsNotDrunkWhileSickButMagicIs()
    {
        // A drink that goes out takes the channel's request slot, so a second request is refused.
        double now = Main.GameTime.TotalMs;
        var sick = new Player { HealthStackCount = 3, MagicStackCount = 3, ConditionEffects = ConditionEffects.Sick };
        PotionSlot.Use(sick, true);
        PotionSlot.Use(sick, false);
        Assert.True(sick.Cooldowns.Request(1, now));
        Assert.False(sick.Cooldowns.Request(2, now));

        var well = new Player { HealthStackCount = 3 };
        PotionSlot.Use(well, true);
        Assert.False(well.Cooldowns.Request(1, now));
    }

    [Fact]
    public void AbilitySlotDimsWhileMpIsBelowTheAbilitysCost()
    {
        // The Iron Helm costs 60 MP; the server takes that from the 100 a warrior starts with.
        typeof(RenlaLio.Main).GetProperty("Atlas")!.SetValue(null, new Alloy.Common.Structs.Atlas());
        var helm = new RenlaLio.Assets.XmlStructs.ItemDesc(0x0a07, System.Xml.Linq.XElement.Parse(
            "<Object type=\"0x0a07\" id=\"Iron Helm\"><Item/><SlotType>16</SlotType><Usable/><MpCost>60</MpCost></Object>"));
        var warrior = new RenlaLio.Assets.XmlStructs.ObjectProperties(0x0310, System.Xml.Linq.XElement.Parse(
            "<Object type=\"0x0310\" id=\"Warrior\"><Class>Player</Class><SlotTypes>1, 16, 7, 9</SlotTypes></Object>"));
        var player = new Player { Properties = warrior, Mp = 100, MaxMp = 100 };
        player.Equipment[1] = helm;
        var panel = new CompactInventoryPanel(player);
        panel.RefreshAll();
        var icon = Descendants(panel).OfType<ItemTile>().Single(t => t.SlotId == 1 && t.ItemDesc == helm);

        panel.UpdateAbilitySlot();
        Assert.DoesNotContain(Descendants(icon), s => s.ColorTransformation.Equals(RenlaLio.Utils.Transforms.Dark));
        player.Mp = 40;
        panel.UpdateAbilitySlot();
        Assert.Contains(Descendants(icon), s => s.ColorTransformation.Equals(RenlaLio.Utils.Transforms.Dark));
        player.Mp = 60;
        panel.UpdateAbilitySlot();
        Assert.DoesNotContain(Descendants(icon), s => s.ColorTransformation.Equals(RenlaLio.Utils.Transforms.Dark));
    }

    private static IEnumerable<Alloy.UiLib.Core.Sprite> Descendants(Alloy.UiLib.Core.Sprite sprite)
    {
        for (int i = 0; i < sprite.NumChildren; i++)
        {
            var child = sprite.GetChildAt(i);
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }

    [Fact]
    public void ItemTooltipComparesWithTheWornItemAndShowsItsHistory()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("looker");

        // A slime's bag holds a short sword; stand on the bag and take it into bag slot 6.
        WalkTo(client, server, "looker", SlimeX + 1, SlimeY);
        Kill(client, server, "Green Slime");
        WalkToBag(client, server, "looker");
        string bag = client.WaitForScreen("text \"Brown Loot Bag\"");
        var tile = BagTiles(bag).First();
        client.Send($"drag {tile.X + 28} {tile.Y + 28} 1180 580", "wait 800", "move 900 300", "wait 300", "move 1180 580", "wait 1500");

        string tooltip = client.WaitForScreen("\"ITEM HISTORY\"");
        // The worn sword's tooltip stands beside the hovered one (each is 400 wide).
        var titles = Regex.Matches(tooltip, @"text ""Short Sword"" (\d+),").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(2, titles.Length);
        Assert.True(Math.Abs(titles[0] - titles[1]) >= 400, tooltip);
        Assert.Contains("\"Dropped for: looker\"", tooltip);
        Assert.Contains("\"Enemy: Green Slime\"", tooltip);
        Assert.Contains("\"Map: Nexus\"", tooltip);
        Assert.Matches(@"looker: item details #\d+/6 \(2560\): [0-9a-f]{32} serial 1", server.Output);

        // A double-click equips the sword (the drag's swap) and drinks the potion in bag slot 4.
        client.Send("dclick 1180 580", "wait 500", "dclick 1060 580");
        server.WaitForOutput("looker: UseItem slot 4 type 2594");
        Assert.Matches(@"looker: InvSwap #\d+/6 \(2560\) <-> #\d+/0 \(2560\)", server.Output);
    }

    [Fact]
    public void CharacterDropdownSwitchesToTheOtherCharacter()
    {
        using var server = Server();
        using var first = new ClientRun(server);
        first.EnterNexus("switcher");
        using var second = first.Restart();
        second.Login("switcher", "secret1");
        second.Send("click PLAY");
        second.WaitForScreen("\"CREATE\"");
        second.Send("click CREATE");
        second.WaitForScreen("\"CREATE CHARACTER\"");
        second.Send("click Archer", "wait 800", "click CREATE CHARACTER");
        server.WaitForOutput("switcher (character 2) entered Nexus");
        second.WaitForScreen("\"switcher has joined Nexus.\"", "\"Entering\"");

        // The character made in this run is listed too.
        second.Send("click 100 36");
        Assert.Contains("text \"2/2\"", second.WaitForScreen("\"SWITCH CHARACTER\""));
        int before = server.Output.Length;
        second.Send("click Warrior");
        string switched = server.WaitForOutput("switcher (character 1) entered Nexus", from: before)[before..];
        Assert.Contains("switcher: PlayerText \"/switchchar 1\"", switched);
        Assert.Contains("switcher: Load character 1", switched);
    }

    [Fact]
    public void LootBagPreviewShowsItsTimerAndARareDropShowsThePopup()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("finder");

        // The archer's 220 hit points give a white bag; the first white-bag item is the legendary ring.
        WalkTo(client, server, "finder", ArcherX + 1, ArcherY);
        Kill(client, server, "Goblin Archer");
        string popup = client.WaitForScreen("\"ITEM FOUND\"");
        Assert.Contains("\"LEGENDARY\"", popup);
        Assert.Contains("finder: rare drop Legendary Ring of Celestial Health", server.Output);

        string preview = client.WaitForScreen("text \"0:5");
        Assert.Matches(@"text ""0:5\d"" ", preview);
        Assert.Contains("White Loot Bag", server.Output);

        // A popup that takes a rarer one's place in the full queue still waits behind the older
        // ones of its own rarity.
        var queue = new LootPopupState();
        foreach ((string id, string rarity) in new[] { ("a", "Rare"), ("b", "Epic"), ("c", "Epic"), ("d", "Epic"), ("e", "Epic") })
            queue.Enqueue(new LootPopupNotice(id, rarity, 0, ""));
        queue.Advance(LootPopupState.CollectMs);
        Assert.Equal("b", queue.Current.EventId);
    }

    [Fact]
    public void TrainingDummyShowsTheDpsReadoutThenItFades()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("striker");

        WalkTo(client, server, "striker", DummyX - 2, DummyY);
        (float px, float py) = Position(server, "striker");
        int x = 640 + (int)((DummyX - px) * 50), y = 360 + (int)((DummyY - py) * 50);
        for (int i = 0; i < 4; i++) client.Send($"click {x} {y}", "wait 500");
        string readout = client.WaitForScreen(" DPS\"");
        Assert.Matches(@"text ""Time: [\d.]+s  \|  Damage: \d+\\n[\d.]+ DPS""", readout);

        client.Send("wait 9000");
        client.WaitForScreen("screen", without: " DPS\"", timeoutMs: 15000);
    }

    [Fact]
    public void ChatSendsALineAndTheNearbyMenuPrefillsAWhisper()
    {
        using var server = Server();
        using var alpha = new ClientRun(server);
        using var bravo = new ClientRun(server);
        alpha.EnterNexus("alpha");
        bravo.EnterNexus("bravo");

        alpha.Send("key Enter", "type hello bravo", "key Enter");
        bravo.WaitForScreen("\"<alpha>: hello bravo\"");
        // A player's line in the form of a server envelope is only chat.
        alpha.Send("key Enter", "type __forge__|999|crafted", "key Enter");
        bravo.WaitForScreen("\"<alpha>: __forge__|999|crafted\"");

        alpha.Send("click 961 690");
        alpha.WaitForScreen("\"bravo\" 880,640");
        alpha.Send("click bravo");
        alpha.WaitForScreen("\"Whisper\"");
        alpha.Send("click Whisper", "wait 300");
        alpha.WaitForScreen("input* \"/tell bravo \"");
    }

    [Fact]
    public void TradeInvitationLandsInTheNotificationCentreAndSurvivesARestart()
    {
        using var server = Server();
        using var alpha = new ClientRun(server);
        using var bravo = new ClientRun(server);
        alpha.EnterNexus("alpha");
        bravo.EnterNexus("bravo");

        bravo.Send("click 961 690");
        bravo.WaitForScreen("\"alpha\" 880,640");
        bravo.Send("click alpha");
        bravo.WaitForScreen("\"Trade\"");
        bravo.Send("click Trade");
        string badge = alpha.WaitForScreen("\"bravo wants to trade.\"");
        Assert.Matches(@"text ""1"" 3\d\d,", badge);

        alpha.Send("click 366 36");
        string centre = alpha.WaitForScreen("\"NOTIFICATION CENTER\"");
        Assert.Contains("\"Trade invitation\"", centre);
        Assert.True(File.Exists(Path.Combine(alpha.LocalFolder, "notifications.json")));

        using var again = alpha.Restart();
        again.EnterNexus("alpha2");
        again.Send("click 366 36");
        string history = again.WaitForScreen("\"NOTIFICATION CENTER\"");
        Assert.Contains("\"Trade invitation\"", history);
    }

    [Fact]
    public void OptionsHelpGotItFontScaleAndKeyRebindingAreSaved()
    {
        using var server = Server();
        using var client = new ClientRun(server);
        client.EnterNexus("tuner");
        string settings = Path.Combine(client.LocalFolder, "settings.txt");

        // The getting-started card shows once the player moves in the Nexus; Help opens its page.
        client.Send("key D 100", "wait 500");
        client.WaitForScreen("\"Got it\"");
        client.Send("click Help", "wait 500");
        string help = client.WaitForScreen("\"Show the Nexus hint again\"");
        Assert.Contains("\"1. Arenas 1-10\"", help);

        // Controls: E for Move Up takes it from Interact.
        client.Send("click Controls", "wait 300", "click 240 252", "wait 200", "key E", "wait 500");
        string keys = client.WaitForScreen("text \"-\" 696,294");
        Assert.Contains("text \"E\" 236,242", keys);

        // Interface: another font and a larger scale.
        client.Send("click Interface", "wait 300", "click 550 286", "wait 300", "drag 353 514 520 514", "wait 300");
        client.WaitForScreen("\"125%\"", without: "\"100%\"");
        // The HUD takes the new scale at once: its inventory reaches the right edge again.
        client.WaitForScreen("hit ItemTile 1195,385 70x70");
        client.Send("click Close", "wait 500");
        client.WaitForScreen("\"Got it\"", without: "\"SETTINGS\"");
        client.Send("click Got it", "wait 500");
        client.WaitForScreen("\"Fame\"", without: "\"Got it\"");
        // With the card gone, Escape opens the settings and closes them again.
        client.Send("key Escape", "wait 300");
        client.WaitForScreen("\"SETTINGS\"");
        client.Send("key Escape", "wait 300");
        client.WaitForScreen("\"Fame\"", without: "\"SETTINGS\"");

        string saved = File.ReadAllText(settings);
        Assert.Contains("MoveUp=E", saved);
        Assert.Contains("Interact=Unknown", saved);
        Assert.Contains("InterfaceFont=1", saved);
        Assert.Contains("InterfaceScale=1.25", saved);
        Assert.Matches("GettingStartedDismissals=.+", saved);
    }
}
