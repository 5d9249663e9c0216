/*
 * Encounters and world presentation: raid and legion encounters from the stand-in server's
 * snapshots, the nearby-players roster and teleport cooldown, item-use cooldowns, action sounds,
 * and the particle, path and arrival effects of the world.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OpenTK.Mathematics;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;
using RenlaLio.Networking.Packets.Incoming;
using RenlaLio.Networking.Structs.DataObjects;
using RenlaLio.ParticleEffects;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;

namespace RenlaLio.Tests;

// The in-process tests share the client's static world state, so they do not run in parallel.
[Collection("EncounterStatics")]
public class EncounterTests
{
    /// <summary>
    /// Logs a new account in, makes its first character and waits for the Nexus HUD.
    /// </summary>
    private static void EnterNexus(ClientRun client, string name) => client.EnterNexus(name);

    /// <summary>
    /// Enter opens the chat box, the text is typed and a second Enter sends it; the 300 ms wait
    /// lets the server take the line before the next step runs.
    /// </summary>
    private static void Say(ClientRun client, string text) => client.Send("key Enter", $"type {text}", "key Enter", "wait 300");

    [Fact]
    public void RaidCommandRunsLobbyIntroSpeechAndBossFightAndLeavingResetsIt()
    {
        // Each test starts its own server; the using declarations dispose the client before the
        // server, in reverse order of declaration.
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "raider");

        // The lobby is expected to show room 1 of 3 and the hint for the start command.
        Say(client, "/raid");
        string lobby = client.WaitForScreen("\"Gather at the vault gate.\"");
        Assert.Contains("/raid start", lobby);
        Assert.Contains("\"Nexus Vault   1/3   NORMAL\"", lobby);

        Say(client, "/raid start");
        // While the boss speaks its intro, the HUD's Fame label is not drawn.
        string intro = client.WaitForScreen("Who disturbs my vault?");
        Assert.DoesNotContain("\"Fame\"", intro);

        // The oxygen readout marks the fight stage, where the boss bar reads full at 3,000.
        string fight = client.WaitForScreen("\"Oxygen ");
        Assert.Contains("\"3,000 / 3,000\"", fight);

        Say(client, "/realm");
        // The join line after /realm must come on a screen with no oxygen readout, so leaving ends
        // the raid display.
        string realm = client.WaitForScreen("\"raider has joined ", without: "\"Oxygen ");
        Assert.DoesNotContain("Nexus Vault", realm);
    }

    [Fact]
    public void LegionCommandHidesTheHudForItsIntroThenShowsTheBossBarWithTheDamageShare()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        EnterNexus(client, "legionary");

        Say(client, "/legion");
        // A screen without the Fame label shows that the HUD is hidden for the intro.
        client.WaitForScreen("screen", without: "\"Fame\"");
        // The intro runs before the bar appears, so this wait is allowed up to 40 seconds.
        string fight = client.WaitForScreen("\"3,000 / 3,000\"", timeoutMs: 40000);
        Assert.Contains("\"Fame\"", fight);

        // Shots round the boss's spawn point until one hits; the bar shows the player's share of its 3,000 HP.
        string boss = Regex.Match(server.Output, @"boss .+ (#\d+)").Groups[1].Value;
        client.Send("key D 600");
        // Step k aims at one of sixteen points 150 px from the screen centre (640,360), turning by
        // pi/8 each time, until the server reports a hit on the boss.
        for (int k = 0; !server.Output.Contains($"{boss} hit for"); k++)
        {
            // After 150 tries the test fails and shows the server output.
            Assert.True(k < 150, server.Output);
            client.Send($"click {640 + (int)(150 * Math.Cos(k * Math.PI / 8))} {360 + (int)(150 * Math.Sin(k * Math.PI / 8))}", "wait 300");
            Thread.Sleep(400);
        }
        // Hits still in flight are allowed to land before they are summed.
        Thread.Sleep(1500);
        // Every hit on the boss the server printed is added up, so the expected share covers all
        // of them.
        int dealt = Regex.Matches(server.Output, $@"{boss} hit for (\d+)").Sum(m => int.Parse(m.Groups[1].Value));
        // dealt * 10000 / 3000 is an integer in hundredths of a percent, so it truncates: 47
        // damage gives 470000 / 3000 = 156, shown as "1.56%".
        client.WaitForScreen($"\"Your DMG: {(dealt * 10000 / 3000 / 100f).ToString("0.00", CultureInfo.InvariantCulture)}%\"");
    }

    [Fact]
    public void NearbyPlayersPanelListsTheOtherPlayerInTheWorld()
    {
        using var server = StandInServer.Start();
        using var alpha = new ClientRun(server);
        using var bravo = new ClientRun(server);
        EnterNexus(alpha, "alpha");
        EnterNexus(bravo, "bravo");

        // The button at 961,690 opens the nearby-players panel, where bravo's row is expected at
        // 880,640.
        alpha.Send("click 961 690");
        string panel = alpha.WaitForScreen("\"bravo\" 880,640");
        Assert.DoesNotContain("No players nearby", panel);
    }

    [Fact]
    public void TeleportFromThePanelStartsTheCooldownTheMenuShows()
    {
        using var server = StandInServer.Start();
        using var alpha = new ClientRun(server);
        using var bravo = new ClientRun(server);
        EnterNexus(alpha, "alpha");
        EnterNexus(bravo, "bravo");

        alpha.Send("click 961 690");
        alpha.WaitForScreen("\"bravo\" 880,640");
        // Clicking bravo's row opens that player's menu, which shows no cooldown before a
        // teleport.
        alpha.Send("click 900 647");
        string menu = alpha.WaitForScreen("\"Teleport\"");
        Assert.DoesNotContain("5s cooldown", menu);

        // After the teleport the menu is opened again, and it now shows the running cooldown.
        alpha.Send("click Teleport", "wait 500", "click 900 647");
        alpha.WaitForScreen("\"5s cooldown\"");
        // The open menu offers Teleport again once the cooldown has run out.
        alpha.WaitForScreen("\"Teleport\"", without: "5s cooldown");
    }

    [Fact]
    public void CooldownLineSetsThePotionSlotOverlay()
    {
        var player = new Player();
        // The overlay reads its cooldowns from this player.
        var overlay = new SlotCooldownOverlay(player, 95, 20, () => 1);

        // The line gives slot 1 a remaining time of 2300 ms; Receive returns true when it takes
        // the line.
        Assert.True(player.Cooldowns.Receive("__cooldown__|1|2300|3000", Main.GameTime.TotalMs));
        // An EnterFrame event makes the overlay redraw from the current cooldowns.
        overlay.DispatchEvent(new Alloy.UiLib.Core.Event(Alloy.UiLib.Core.Event.EnterFrame));

        Assert.Equal(2300, player.Cooldowns.Remaining(1, Main.GameTime.TotalMs));
        // Only the named slot gets a cooldown.
        Assert.Equal(0, player.Cooldowns.Remaining(2, Main.GameTime.TotalMs));
        var label = Labels(overlay).Single(text => text.Visible);
        // 2300 ms left shows as "3", so the label rounds partial seconds up.
        Assert.Equal("3", label.Text);
    }

    /// <summary>
    /// Walks the sprite tree depth first and yields each SimpleText; a child that is both a label
    /// and a sprite is yielded first and then searched for its own labels.
    /// </summary>
    private static IEnumerable<SimpleText> Labels(Alloy.UiLib.Core.Sprite sprite)
    {
        for (int i = 0; i < sprite.NumChildren; i++)
        {
            var child = sprite.GetChildAt(i);
            if (child is SimpleText text) yield return text;
            if (child is Alloy.UiLib.Core.Sprite inner)
                foreach (var nested in Labels(inner)) yield return nested;
        }
    }

    [Fact]
    public void ActionSoundReceiptPlaysOnce()
    {
        var played = new List<string>();
        var sounds = new ActionSoundFeedbackState(played.Add);
        // Each receipt carries a new GUID, and that GUID is what keeps it from playing twice.
        string receipt = $"__action_sfx__|{Guid.NewGuid():N}|portal-open";

        Assert.True(sounds.TryHandleText(receipt, ""));
        // A repeated receipt is still consumed (true) but adds no sound to the list.
        Assert.True(sounds.TryHandleText(receipt, ""));
        Assert.True(sounds.TryHandleText($"__action_sfx__|{Guid.NewGuid():N}|craft", ""));

        // The event name maps to a file under Effects/Actions, with the hyphen turned into an
        // underscore.
        Assert.Equal(["Effects/Actions/portal_open.wav", "Effects/Actions/craft.wav"], played);
    }

    [Fact]
    public void EffectsEmitParticlesPathsWeaveAndArrivalFadesIn()
    {
        // Map.Particles is static and shared by these tests, so it is cleared before each check.
        Map.Particles.Clear();
        var nova = new AbilityVisualEffect(AbilityVisualKind.Nova, new Vector2(5, 5), new Vector2(5, 5), 0xFF0000, 2f);
        Assert.True(nova.Update(100, 100));
        Assert.NotEmpty(Map.Particles);
        // The nova's second update returns false, so the effect is over by then.
        Assert.False(nova.Update(400, 300));

        Map.Particles.Clear();
        var fountain = ParticleEffect.FromProperties("Fountain", new Entity());
        Assert.IsType<FountainEffect>(fountain);
        fountain.SetEntityPosition(new Vector2(3, 4));
        Assert.True(fountain.Update(1000, 16));
        Assert.NotEmpty(Map.Particles);
        // An unknown effect name gives null, not an effect.
        Assert.Null(ParticleEffect.FromProperties("Sparkle", new Entity()));

        // The server's ShowEffect asks for a lightning bolt and for a ring round an object.
        Map.Clear();
        // The effects need a real object on the map as their target.
        var boss = Map.AddObject(0x7FFF, 9, new Vector2(6, 6));
        foreach (var (type, color) in new[] { (ShowEffect.LightningEffectType, 0xB9E7FF), (ShowEffect.RingEffectType, 0xFFD060) })
        {
            var show = new ShowEffect { EffectType = type, TargetObjectId = boss.ObjectId, Pos1 = new Position(6, 6), Pos2 = new Position(3, 0), Color = color };
            show.Handle();
            // Two frames 16 ms apart make each effect emit particles.
            Map.Update(new Alloy.Common.GameTime { TotalMs = 1000, ElapsedMs = 16 });
            Map.Update(new Alloy.Common.GameTime { TotalMs = 1016, ElapsedMs = 16 });
            Assert.NotEmpty(Map.Particles);
            // One second later every particle from the effect is gone.
            Map.Update(new Alloy.Common.GameTime { TotalMs = 2000, ElapsedMs = 984 });
            Assert.Empty(Map.Particles);
        }
        // The map is cleared so that the boss object does not reach later tests.
        Map.Clear();

        var wavy = Shot("<Projectile id=\"0\"><Speed>100</Speed><LifetimeMS>1000</LifetimeMS><Wavy/></Projectile>");
        var line = Shot("<Projectile id=\"0\"><Speed>100</Speed><LifetimeMS>1000</LifetimeMS></Projectile>");
        Assert.IsType<RenlaLio.Game.Objects.ProjectilePaths.WavyPath>(wavy.Path);
        Assert.True(wavy.Update(80) && line.Update(80));
        Assert.NotEqual(0f, wavy.Position.Y, 3);
        // The straight shot stays on its line while the wavy one leaves it.
        Assert.Equal(0f, line.Position.Y, 3);
        // 100 speed for 80 ms moves the shot 0.8 along X, that is 100 * 80 / 10000.
        Assert.Equal(0.8f, line.Position.X, 3);
        // Once the 1000 ms lifetime has passed, Update returns false.
        Assert.False(line.Update(1001));

        var arrival = new PlayerArrivalState();
        var player = new Player();
        arrival.Begin(player);
        // 180 ms with the scene hidden brings the opacity only to 0.15, and the same 180 ms with
        // the scene shown then brings it to 0.575.
        arrival.Advance(180, sceneVisible: false);
        Assert.Equal(0.15f, arrival.AppearanceFor(player).Opacity, 3);
        arrival.Advance(180, sceneVisible: true);
        Assert.Equal(0.575f, arrival.AppearanceFor(player).Opacity, 3);
        // 600 ms more finishes the fade-in and ends the arrival.
        arrival.Advance(600, sceneVisible: true);
        Assert.False(arrival.IsActive);

        var water = new GroundProperties(1, XElement.Parse("<Ground type=\"0x1\" id=\"Water\"><Sinking/><Speed>0.5</Speed></Ground>"));
        // The Sinking tag makes the player sink on this tile.
        Assert.True(PlayerGroundEffects.IsSinking(water, false));
        Assert.Equal(0.5f, PlayerGroundEffects.GroundSpeed(water, false));
        // With the flag set, the ground's 0.5 speed is ignored and movement runs at 1.
        Assert.Equal(1f, PlayerGroundEffects.GroundSpeed(water, true));
    }

    [Fact]
    public void RaidSnapshotPicksTheRaidTrackMarksItsHazardAndResetRestoresTheMusic()
    {
        // Audio is set up only if an earlier test has not done so, with the temp folder as its
        // base.
        if (Audio.RaidChannel is null)
            Audio.Init(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance, Path.GetTempPath());
        // Encounter state is static, so what earlier tests left behind is cleared first.
        RaidEncounterState.Reset();
        Assert.True(RaidEncounterState.TryHandleText("#RAID|{\"Room\":1,\"Rooms\":3,\"Act\":1,\"Name\":\"Nexus Vault\",\"Stage\":\"Boss\",\"IntroDurationMs\":4000,\"BossX\":5,\"BossY\":5,\"CenterX\":5,\"CenterY\":5,\"ArenaRadius\":12,\"Oxygen\":90,\"Hazards\":[{\"X\":6,\"Y\":5,\"Radius\":1.5,\"StartsInMs\":500,\"EndsInMs\":2000,\"WarningDurationMs\":1000}]}"));
        Assert.True(RaidEncounterState.Active);
        Assert.Equal(90, RaidEncounterState.Snapshot.Oxygen);
        Assert.Single(RaidEncounterState.Snapshot.Hazards);

        RaidSoundtrack.Update();
        // The boss stage plays the raid track on its own channel and brings the music channel down
        // to 0.
        Assert.Equal("Music/raid_bridge.wav", Audio.RaidChannel.Current?.Path);
        Assert.Equal(0f, Audio.MusicChannel.Volume);

        // The fight's layer marks the hazard on the ground for the frame: a ring 1.5 round it, red
        // half faded in half way through its warning.
        Map.Particles.Clear();
        new RenlaLio.Game.Components.RaidEncounterLayer().DispatchEvent(new Alloy.UiLib.Core.Event(Alloy.UiLib.Core.Event.EnterFrame));
        // The hazard sits at (6,5) with radius 1.5, so its ring's east point is at (7.5, 5).
        var edge = Map.Particles.Single(particle => MathF.Abs(particle.Position.X - 7.5f) < 0.01f && MathF.Abs(particle.Position.Y - 5) < 0.01f);
        Assert.InRange(edge.Color.X, 0.45f, 0.65f);

        // A snapshot out of range (room 0) is consumed and the last one is kept.
        Assert.True(RaidEncounterState.TryHandleText("#RAID|{\"Room\":0,\"Rooms\":3}"));
        // The bad snapshot leaves the stored one, and so its name, in place.
        Assert.Equal("Nexus Vault", RaidEncounterState.Snapshot.Name);

        // The boss's line is typed out: a stop holds the next character 150 ms.
        var reveal = new RenlaLio.Ui.Chat.DialogueReveal("Halt. Go");
        // Characters appear one every 28 ms: "Halt." is complete at 5 * 28 = 140, so 120 ms shows
        // 4 of them.
        Assert.Equal(4, reveal.VisibleCharacters(120));
        Assert.Equal(5, reveal.VisibleCharacters(140));
        Assert.Equal(5, reveal.VisibleCharacters(289));
        // After the stop, the space waits until 140 + 150 = 290 ms.
        Assert.Equal(6, reveal.VisibleCharacters(290));
        // "G" then follows at 318 ms and "o" at 346 ms, which ends the reveal.
        Assert.Equal(346, reveal.DurationMs);

        RaidEncounterState.Reset();
        Assert.False(RaidEncounterState.Active);
        Assert.Null(Audio.RaidChannel.Current);
        // Reset brings the music back to the volume in the settings.
        Assert.Equal(RenlaLio.State.Settings.GetMusicVolume(), Audio.MusicChannel.Volume);
    }

    [Fact]
    public void LegionDeathClearsHostileShotsOnceAndKeepsThePlayersOwn()
    {
        // Both the encounter state and the projectile list are static, so both start empty.
        LegionEncounterState.Reset();
        Map.Projectiles.Clear();
        var desc = new ProjectileProperties(XElement.Parse("<Projectile id=\"0\"><Speed>100</Speed><LifetimeMS>1000</LifetimeMS></Projectile>"));
        // The last argument marks the shot as hostile; this one belongs to boss 7, the other to
        // the player.
        Map.AddProjectile(new Projectile(7, 1, desc, Vector2.Zero, 0, 0, true));
        Map.AddProjectile(new Projectile(1, 2, desc, Vector2.Zero, 0, 0, false));

        Assert.True(LegionEncounterState.TryHandleText("#LEGION|{\"Stage\":\"Fight\",\"BossId\":7,\"BossX\":5,\"BossY\":5}"));
        // The fight stage leaves both shots in place.
        Assert.Equal(2, Map.Projectiles.Count);
        Assert.True(LegionEncounterState.TryHandleText("#LEGION|{\"Stage\":\"Death\",\"BossId\":7,\"DeathElapsedMs\":200,\"BossX\":5,\"BossY\":5}"));
        // Death removes the hostile shot and keeps the player's own.
        Assert.False(Assert.Single(Map.Projectiles).Hostile);
        Assert.True(LegionEncounterState.IsDeathCinematic);
        Assert.True(EncounterPresentation.IsCinematic);
        // The cinematic state and the player's shot are cleared so they do not reach later tests.
        LegionEncounterState.Reset();
        Map.Projectiles.Clear();
    }

    [Fact]
    public void RosterDropsAStaleRevisionAndTeleportBlocksFiringForItsProtection()
    {
        var roster = new RoutePlayerRosterState();
        // Builds a roster envelope with one member, and with the revision and name given.
        string Roster(int revision, string name) =>
            $"__route_players__|{{\"WorldName\":\"Nexus\",\"WorldId\":-2,\"Revision\":{revision},\"Members\":[{{\"ObjectId\":40,\"AccountId\":2,\"Name\":\"{name}\",\"ClassType\":784,\"Skin\":0,\"Level\":1,\"Guild\":\"\",\"GuildRank\":0}}]}}";
        Assert.True(roster.Receive(Roster(3, "bravo"), "Nexus", true));
        // A lower revision is still consumed but changes nothing: the revision stays 3 and the
        // member stays bravo.
        Assert.True(roster.Receive(Roster(2, "stale"), "Nexus", true));
        Assert.Equal(3, roster.Revision);
        // Merging with no known players and id 1 lists only the roster's member.
        var listed = Assert.Single(roster.Merge([], new Dictionary<int, Player>(), 1));
        Assert.Equal("bravo", listed.Name);

        var clock = new PlayerTeleportClock();
        var player = new Player();
        // Object 38 at 1000 ms gets a 5000 ms cooldown and 1500 ms of protection.
        Assert.True(clock.Receive("__player_teleport__|38|5000|1500", player, 38, 1000));
        Assert.True(clock.IsFiringBlocked(player, 2000));
        // Firing is blocked until 1000 + 1500 = 2500, and that end is exclusive.
        Assert.False(clock.IsFiringBlocked(player, 2500));
        // At 2200 the cooldown has 1000 + 5000 - 2200 = 3800 ms left.
        Assert.Equal(3800, clock.Remaining(player, 2200));
        // Protection longer than the cooldown is refused and the running cooldown kept.
        Assert.True(clock.Receive("__player_teleport__|38|1000|1500", player, 38, 3000));
        // At 3000 the kept cooldown has 6000 - 3000 = 3000 ms left.
        Assert.Equal(3000, clock.Remaining(player, 3000));
    }

    /// <summary>
    /// Builds a shot that is not hostile, starting at the origin with angle 0, from the given
    /// projectile XML.
    /// </summary>
    private static Projectile Shot(string xml) =>
        new(1, 1, new ProjectileProperties(XElement.Parse(xml)), Vector2.Zero, 0f, 0, false);
}
