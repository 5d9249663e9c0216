/*
 * Entering and playing the game against the stand-in game server: one test per job (entering the
 * Nexus, playing a listed character, moving, shooting, chat, envelope lines, changing world,
 * dying, losing the server), then the packets and their framing in process.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Incoming;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Tests;

/// <summary>
/// Exercises the client end to end: each game test starts its own StandInServer and one or more
/// ClientRun processes, scripts input as command strings, and asserts on the client's screen dumps,
/// its accumulated output, and the server's log text. Screen text is matched as quoted strings, and
/// WaitForScreen can also require that a given string is absent, which the tests use to wait until
/// a loading cover has gone. The last two tests need no server: they round-trip packets through
/// SpanWriter and SpanReader, then push framed packets through the socket send and receive states
/// by hand.
/// </summary>
public class WorldTests
{
    /// <summary>
    /// Enter opens the chat line, the text is typed, the second Enter sends it, and the 300 ms wait
    /// gives the send time to go out before the next scripted command runs.
    /// </summary>
    private static void Say(ClientRun client, string text) => client.Send("key Enter", $"type {text}", "key Enter", "wait 300");

    /// <summary>Screens every 50 ms for about two seconds, so a short-lived cover is caught in the output.</summary>
    private static string[] Frames() => Enumerable.Range(0, 40).SelectMany(_ => new[] { "wait 50", "screen" }).ToArray();

    /// <summary>
    /// The part is escaped so quotes, dots and slashes in screen text match literally; Matches
    /// counts non-overlapping occurrences only.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void CreatingACharacterEntersTheNexusBehindTheCoverWithTheHud()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server, "ToggleBarText=True");
        client.Login("tess", "secret1");
        client.Send("click PLAY");
        client.WaitForScreen("\"CREATE\"");
        client.Send("click CREATE");
        client.WaitForScreen("\"CREATE CHARACTER\"");
        // The frames are sent with the click so screens are captured while the loading cover is
        // up; without them the cover could appear and vanish unrecorded, and the IndexOf check
        // below would find -1.
        client.Send(["click CREATE CHARACTER", .. Frames()]);

        // Waits up to 60 s for a screen that shows full hp of 200/200 and no longer shows
        // "Entering", meaning the world is up and the cover has gone.
        string hud = client.WaitForScreen("\"200/200\"", without: "\"Entering\"", timeoutMs: 60000);
        string output = client.Output;
        // The `is >= 0 and var cover` pattern both requires that the cover text was recorded and
        // captures where; the cover must appear in the output before the join message.
        Assert.True(output.IndexOf("\"Loading Nexus", StringComparison.Ordinal) is >= 0 and var cover
                    && cover < output.IndexOf("\"tess has joined Nexus.\"", StringComparison.Ordinal));
        // Exactly two occurrences of the name label are expected on this screen, not just one or
        // more.
        Assert.Equal(2, Count(hud, "text \"tess\" "));
        Assert.Contains("text \"100/100\"", hud);
        Assert.Contains("account 1: created character 1 of class Warrior", server.Output);

        client.Send("click 100 30");
        client.WaitForScreen("\"Lv 1  0 fame\"");
    }

    [Fact]
    public void PlayingAListedCharacterLoadsItWithItsSavedStats()
    {
        using var server = StandInServer.Start();
        using var first = new ClientRun(server, "ToggleBarText=True");
        first.EnterNexus("lou", "Archer");
        // Restart gives a fresh client on the same server, so the character listed next must come
        // from what the server saved for the account, not from the first client's state.
        using var second = first.Restart();

        second.Login("lou", "secret1");
        second.Send("click PLAY");
        string list = second.WaitForScreen("\"Level 1   0 fame\"");
        Assert.Contains("\"Archer\"", list);
        // The second PLAY click, on the character list, plays the listed character rather than
        // creating a new one.
        second.Send("click PLAY");
        string hud = second.WaitForScreen("\"150/150\"", without: "\"Entering\"", timeoutMs: 60000);

        Assert.Contains("text \"lou\" ", hud);
        Assert.Contains("lou: Load character 1", server.Output);
        Assert.Contains("lou (character 1) entered Nexus", server.Output);
    }

    [Fact]
    public void MovesReachTheServerAndOtherPlayersSeeTheNewPosition()
    {
        using var server = StandInServer.Start();
        using var ann = new ClientRun(server);
        using var ben = new ClientRun(server);
        ann.EnterNexus("ann");
        ben.EnterNexus("ben");
        // Captures the number after the comma in ann's label position as ben sees it; the test
        // expects that number to fall as ann moves with W.
        var label = new Regex("text \"ann\" \\d+,(\\d+) ");
        int before = int.Parse(label.Match(ben.WaitForScreen("text \"ann\" ")).Groups[1].Value);

        ann.Send("key W 700", "wait 500");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        int after = before;
        // Polls ben's screen until ann's label has moved at least 40 units or 30 s pass; with
        // before at 300, the loop stops once after is 260 or less.
        while (after > before - 40 && DateTime.UtcNow < deadline)
            after = int.Parse(label.Match(ben.WaitForScreen("text \"ann\" ")).Groups[1].Value);

        Assert.True(after <= before - 40, $"ann's label stayed at {after} (was {before})");
        // Each move the server received is logged; the first and last logged second coordinates
        // must differ by more than 2 in the same direction as the label.
        var moved = Regex.Matches(server.Output, @"ann: Move to [\d.]+,([\d.]+) ");
        Assert.True(float.Parse(moved[^1].Groups[1].Value) < float.Parse(moved[0].Groups[1].Value) - 2);
    }

    [Fact]
    public void ShotsLowerAnEnemysHpUntilItDies()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.EnterNexus("cody", "Archer");

        // The archer's arrows reach 7 tiles: rings of shots around the player find the creatures nearby.
        var died = new Regex(@"\] (.+) #(\d+) died");
        // At most 10 rings, stopping early as soon as the server log reports any death.
        for (int ring = 0; ring < 10 && !died.IsMatch(server.Output); ring++)
        {
            for (int angle = 0; angle < 360; angle += 15)
            {
                double radians = angle * Math.PI / 180;
                // Clicks 24 points on a 200-pixel circle around (640, 360), one every 15 degrees;
                // angle 0 clicks (840, 360) and angle 90 clicks (640, 560).
                client.Send($"click {640 + (int)(200 * Math.Cos(radians))} {360 + (int)(200 * Math.Sin(radians))}", "wait 420");
            }
            Thread.Sleep(12000);
        }

        Match death = died.Match(server.Output);
        Assert.True(death.Success, "no enemy died:\n" + server.Output);
        // Collects every logged hp value for the enemy that died, matched by both name and id, so
        // hits on other creatures are ignored.
        var hits = Regex.Matches(server.Output, $@"{Regex.Escape(death.Groups[1].Value)} #{death.Groups[2].Value} hit for \d+, hp (\d+)/(\d+)")
            .Select(hit => int.Parse(hit.Groups[1].Value)).ToArray();
        Assert.True(hits.Length >= 2);
        // The hp readings must never rise between hits, and the last one must be exactly zero.
        Assert.Equal(hits.OrderByDescending(hp => hp), hits);
        Assert.Equal(0, hits[^1]);
        Assert.Contains("cody: PlayerShoot", server.Output);
    }

    [Fact]
    public void ChatComesBackATellReachesOnlyItsPlayerAndAnEmptyLineSendsNothing()
    {
        using var server = StandInServer.Start();
        using var dana = new ClientRun(server);
        using var eve = new ClientRun(server);
        dana.EnterNexus("dana");
        eve.EnterNexus("eve");

        Say(dana, "hello there");
        dana.WaitForScreen("\"<dana>: hello there\"");
        eve.WaitForScreen("\"<dana>: hello there\"");

        Say(dana, "/tell eve psst one");
        eve.WaitForScreen("\"<dana>: psst one\"");
        dana.WaitForScreen("\"To <eve>: psst one\"");
        // A tell to oneself is shown to the sender as an incoming line.
        Say(dana, "/tell dana psst two");
        dana.WaitForScreen("\"<dana>: psst two\"");
        // Eve's screen still shows the earlier tell, proving it is current, yet must not contain
        // the tell addressed to dana.
        Assert.DoesNotContain("psst two", eve.WaitForScreen("\"<dana>: psst one\""));

        int sent = Count(server.Output, "dana: PlayerText");
        // Enter twice with nothing typed opens and closes the chat line; the count check below
        // allows only the following "after" line to reach the server.
        dana.Send("key Enter", "wait 200", "key Enter", "wait 500");
        Say(dana, "after");
        dana.WaitForScreen("\"<dana>: after\"");
        Assert.Equal(sent + 1, Count(server.Output, "dana: PlayerText"));
    }

    [Fact]
    public void EnvelopeLinesReachTheirComponentAndAreNotShownAsChat()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.EnterNexus("finn");

        Say(client, "/who");
        string chat = client.WaitForScreen("\"Players in Nexus: finn\"");
        // On entering, the client asked for its skill tree and exaltations; both came back as envelopes.
        Assert.Contains("-> __skill_tree__|", server.Output);
        Assert.Contains("-> __exaltations__|", server.Output);
        Assert.DoesNotContain("__", chat);

        client.Send("click 1210 530");
        string tree = client.WaitForScreen("\"Skill Tree\"");
        Assert.Contains("\"ORIGIN\"", tree);
        Assert.Contains("\"0/5\"", tree);
        Assert.DoesNotContain("__", tree);
    }

    [Fact]
    public void ChangingWorldCoversTheScreenUntilTheNewWorldLoadsAndResetsTheOldOne()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.EnterNexus("gail");
        client.WaitForScreen("\"The Keyper\"", without: "\"Entering\"");

        // Frames are appended so the loading cover for the new world is captured in the output.
        client.Send(["key Enter", "type /realm", "key Enter", .. Frames()]);
        string realm = client.WaitForScreen("\"Sand Crab King\"", without: "\"Entering\"", timeoutMs: 60000);
        // The cover must name the destination world, not show a generic "Loading world" text.
        Assert.Contains("\"Loading Coastal Frontier", client.Output);
        Assert.DoesNotContain("\"Loading world", client.Output);
        Assert.DoesNotContain("\"The Keyper\"", realm);
        Assert.Contains("gail: Reconnect to Coastal Frontier", server.Output);

        Say(client, "/nexus");
        string nexus = client.WaitForScreen("\"The Keyper\"", without: "\"Entering\"", timeoutMs: 60000);
        // Back in the Nexus, nothing from the realm may remain on screen, so the old world's
        // objects were cleared.
        Assert.DoesNotContain("\"Sand Crab King\"", nexus);
    }

    [Fact]
    public void DyingShowsTheDeathScreenAndTheDeadCharacterInLegendsAndTheList()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.EnterNexus("hugo");
        Say(client, "/realm");
        client.WaitForScreen("\"Sand Crab King\"", without: "\"Entering\"", timeoutMs: 60000);

        // Up and right of the realm's centre a crab king shoots at anyone within 7 tiles.
        client.Send("key D 1000", "key W 1500");
        string death = client.WaitForScreen("\"You died!\"", timeoutMs: 120000);
        Match killer = Regex.Match(server.Output, @"hugo \(character \d+\) killed by (.+), base fame");
        Assert.True(killer.Success, server.Output);
        // The killer's name is taken from the server log and trimmed before it is matched on the
        // death screen.
        Assert.Contains($"Killed by {killer.Groups[1].Value.Trim()}\"", death);
        Assert.Contains("\"hugo, Level 1 Warrior\"", death);
        Assert.Contains("\"Total Fame Earned\"", death);
        Assert.Contains("\"Enemy kills x0 (0%)\"", death);

        client.Send("click Legends");
        string legends = client.WaitForScreen("\"FAME\"", without: "\"You died!\"");
        Assert.Equal(2, Count(legends, "text \"hugo\" "));
        // The row, under the tabs, that holds the dead character's name and fame.
        Match row = Regex.Match(legends, @"hit Container (\d+),(\d+) (\d+)x(\d+)");
        // Clicks the centre of the first matched container; a box at 100,200 sized 400x40 is
        // clicked at 300,220.
        client.Send($"click {int.Parse(row.Groups[1].Value) + int.Parse(row.Groups[3].Value) / 2} {int.Parse(row.Groups[2].Value) + int.Parse(row.Groups[4].Value) / 2}");
        client.WaitForScreen("\"Total fame\"");

        // Escape closes the fame detail before BACK returns to the character list, where the dead
        // character must be listed.
        client.Send("key Escape", "wait 300", "click BACK");
        client.WaitForScreen("\"PLAY\"");
        client.Send("click PLAY");
        client.WaitForScreen("\"Warrior (dead)\"");
    }

    [Fact]
    public void LosingTheServerReportsItAndShowsTheTitleScreen()
    {
        // The server is not held in a using, so it can be disposed right after entering; the
        // finally still disposes it if EnterNexus throws.
        var server = StandInServer.Start();
        using var client = new ClientRun(server);
        try
        {
            client.EnterNexus("ivy");
        }
        finally
        {
            server.Dispose();
        }

        // The title screen must come back with no Nexus content left on it, and with the
        // connection-lost message shown.
        string screen = client.WaitForScreen("\"PLAY\"", without: "\"The Keyper\"", timeoutMs: 60000);
        Assert.Contains("\"Connection lost\"", screen);
        client.Send("click Ok");
        client.WaitForScreen("\"PLAY\"", without: "\"Connection lost\"");
    }

    [Fact]
    public void PacketsRoundTripThroughTheSpanWriterAndReader()
    {
        // One 256-byte buffer serves all three round trips; each new SpanWriter starts writing
        // again from its beginning.
        var buffer = new byte[256];
        var move = BasePacket<Move>.CreatePacket();
        move.NewPosition = new Position(12.25f, -3.5f);
        move.DiscoveryRadius = 15;
        var writer = new SpanWriter(buffer);
        move.Write(ref writer);
        var reader = new SpanReader(writer.Written);
        // Move writes exactly two floats then a ushort in this order; Remaining of zero proves
        // nothing else was written.
        Assert.Equal((12.25f, -3.5f, (ushort)15), (reader.ReadSingle(), reader.ReadSingle(), reader.ReadUInt16()));
        Assert.Equal(0, reader.Remaining);
        move.ReturnPacket();

        var text = BasePacket<PlayerText>.CreatePacket();
        // The non-ASCII character checks that the string is encoded and read back whole, not
        // truncated to bytes.
        text.Text = "héllo /tell";
        writer = new SpanWriter(buffer);
        text.Write(ref writer);
        reader = new SpanReader(writer.Written);
        Assert.Equal("héllo /tell", reader.ReadUTF());
        Assert.Equal(0, reader.Remaining);
        text.ReturnPacket();

        writer = new SpanWriter(buffer);
        // Raw fields are written in the order Damage reads them: int, int, bool, ushort, int;
        // Remaining zero after Read shows it reads no more.
        writer.Write(42); writer.Write(17); writer.Write(true); writer.Write((ushort)7); writer.Write(9);
        reader = new SpanReader(writer.Written);
        var damage = (Damage)PacketUtils.CreateIncomingPacket(PacketId.Damage);
        damage.Read(ref reader);
        Assert.Equal((42, 17, true, (ushort)7, 9), (damage.TargetId, damage.DamageAmount, damage.Kill, damage.BulletId, damage.ObjectId));
        Assert.Equal(0, reader.Remaining);
        damage.ReturnPacket();
    }

    [Fact]
    public void FramesWrittenBySendStateAreReadBackOneByOneFromPieces()
    {
        var send = new SocketSendState();
        var ids = new List<PacketId>();
        // Alternates 25 packets: the 13 even indices are PlayerText with i*40 characters, the 12
        // odd ones PlayerShoot.
        for (int i = 0; i < 25; i++)
        {
            IOutgoingPacket packet;
            if (i % 2 == 0)
            {
                var text = BasePacket<PlayerText>.CreatePacket();
                text.Text = new string('x', i * 40);
                packet = text;
            }
            else
            {
                var shoot = BasePacket<PlayerShoot>.CreatePacket();
                shoot.Angle = i;
                shoot.Volleys = 1;
                shoot.FirstBulletId = (ushort)i;
                packet = shoot;
            }
            send.Write(packet);
            // The id is recorded before ReturnPacket so the packet is not touched after it is
            // returned.
            ids.Add(packet.PacketId);
            packet.ReturnPacket();
        }

        using var sendArgs = new SocketAsyncEventArgs();
        // The first call takes the queued data for sending; a second call while that send is in
        // flight must refuse.
        Assert.True(send.TryBeginSend(sendArgs));
        Assert.False(send.TryBeginSend(sendArgs));
        byte[] wire = sendArgs.Buffer.AsSpan(sendArgs.Offset, sendArgs.Count).ToArray();
        // Reporting every byte as sent completes the send; with nothing left queued, a new send
        // must not begin.
        send.OnDataSent(wire.Length, sendArgs);
        Assert.False(send.TryBeginSend(sendArgs));

        var receive = new SocketReceiveState();
        using var receiveArgs = new SocketAsyncEventArgs();
        var read = new List<PacketId>();
        var texts = new List<int>();
        // Feeding 7-byte pieces splits frames across calls, so the receive state must join partial
        // headers and bodies.
        for (int offset = 0; offset < wire.Length; offset += 7)
        {
            receive.PrepareSAEA(receiveArgs);
            // The piece is also capped by the space the receive buffer offers after PrepareSAEA.
            int piece = Math.Min(Math.Min(7, wire.Length - offset), receiveArgs.Count);
            wire.AsSpan(offset, piece).CopyTo(receiveArgs.Buffer.AsSpan(receiveArgs.Offset));
            receive.OnDataReceived(piece);
            // After each piece zero or more frames may be complete, so all ready ones are drained
            // before the next piece.
            while (receive.PacketReady())
            {
                var id = (PacketId)receive.ReadPacket(out SpanReader reader);
                read.Add(id);
                if (id == PacketId.PlayerText) texts.Add(reader.ReadUTF().Length);
            }
        }

        Assert.Equal(ids, read);
        // The k-th PlayerText came from i = 2k, so its length is 80k: 0, 80, up to 960.
        Assert.Equal(Enumerable.Range(0, 13).Select(i => i * 80), texts);
    }
}
