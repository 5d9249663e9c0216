/*
 * Draws a boss health panel as a sprite that the caller steps by calling Update each frame. Update
 * first hides the panel during some encounter stages, then picks a boss through GetBoss, which
 * keeps the last pick for up to 250 ms before FindBoss scans the map again. A new boss refreshes
 * the name and icon and clears the cached widths and labels. The fill, the trailing damage bar and
 * the two labels are pushed to their UI elements only when their values change. DisplayHealth and
 * IsEligibleBoss are public, so the campaign snapshot's health and the eligibility rules can be
 * shared with other code.
 */
using System;
using Alloy.UiLib;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Objects;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Hud;

public sealed class BossBar : Sprite
{
    // The native bar is fixed at 432x24 pixels and is refreshed only when the
    // ratio crosses a pixel.
    public const int PanelWidth = 520, PanelHeight = 80;
    /// <summary>
    /// BarX works out to 76 and BarWidth to 432, so the fill, trail, dividers and HP label all line
    /// up on one 432-pixel track.
    /// </summary>
    private const int BarX = 93 - 17, BarY = 31;
    private const int BarWidth = 502 - 70, BarHeight = 24;
    private readonly ObjectRect _icon; private readonly ThreeSliceBarImage _fill, _trail;
    private readonly SimpleText _name, _hpText, _damageText; private int _bossObjectId; private Entity _cachedBoss;
    private readonly ColorRect[] _raidDividers = new ColorRect[2];
    /// <summary>
    /// A _lastRatio of -1 and widths of -1 mean nothing has been drawn yet, so the first Update
    /// always resizes and snaps the trail.
    /// </summary>
    private double _lastBossSearchMs; private double _damageHoldUntil; private float _lastRatio = -1,_trailRatio; private int _lastFillWidth = -1,_lastTrailWidth=-1; private string _lastHpText = "",_lastDamageText=""; 

    public BossBar()
    {
        Visible = false; MouseEnabled = false;
        MenuUi.Plate(this, 0, 0, PanelWidth, PanelHeight, 0x796947, 3);
        MenuUi.Plate(this, 1, 1, PanelWidth - 1 - 1, PanelHeight - 1 - 1, 0x181B1E, 3);
        var iconBg = AddChild(new NineSliceImage("Inventory/Slot", 60, 60, 64, 20, false, 0, 0, false) { X = 8, Y = 10 });
        iconBg.SetTint(0x62605B, 1);
        _icon = AddChild(new ObjectRect(new ObjectRectConfig { X = 14, Y = 16, Width = 48, Height = 48, Texture = TextureHelper.FromGameAtlas("invisible"), OutlineEnabled = true, OutlineThickness = 1, OutlineColor = 0, GlowEnabled = false }));
        AddChild(new ThreeSliceBarImage("Hud/BarBackground", 434, 26) { X = 82 - 7, Y = 30 }).SetTint(0, 1, 1, 0);
        AddChild(new ThreeSliceBarImage("Hud/BarBackground", BarWidth, BarHeight) { X = BarX, Y = BarY }).SetTint(0x4F2528, 1, 1.4f);
        // The fill is added after the trail and uses the same rectangle; the trail ratio never
        // drops below the fill ratio, so it shows only to the right of the fill.
        _trail = AddChild(new ThreeSliceBarImage("Hud/BarBackground", BarWidth, BarHeight) { X = BarX, Y = BarY }); _trail.SetTint(0xD9AA52, 1, 2.6f);
        _fill = AddChild(new ThreeSliceBarImage("Hud/BarBackground", BarWidth, BarHeight) { X = BarX, Y = BarY }); _fill.SetTint(0xD93A3A, 1, 3.35f, 0x300000);
        for (int index=0;index<2;index++)
            _raidDividers[index]=AddChild(new ColorRect(new ColorRectConfig{Width=2,Height=BarHeight,Color=0xE7D4A3}){Y=BarY,Visible=false});
        _name = MenuUi.Text(this, "", BarX, 7, 18, 0xE8D18B, UiAnchor.TopLeft, 297);
        _damageText = MenuUi.Text(this, "", BarX + BarWidth, 10, 13, 0xBBBEC3, UiAnchor.TopRight, 128);
        _hpText = MenuUi.Text(this, "", BarWidth / 2 + BarX, BarY + BarHeight / 2, 16, 0xFFFFFF, UiAnchor.Center);
    }

    public void Update()
    {
        // Hide the ordinary HUD bar once the legion encounter has failed.
        if (LegionEncounterState.Active && LegionEncounterState.Snapshot.Stage == "Failed")
        {
            Visible = false;
            return;
        }

        // During a raid with no legion encounter, the panel is hidden for the intro, death and
        // victory stages.
        bool hideForStage = RaidEncounterState.Active && !LegionEncounterState.Active;
        hideForStage = hideForStage && RaidEncounterState.Snapshot.Stage is "Intro" or "Death" or "Victory";
        if (hideForStage) { Visible = false; return; }

        // Resetting the id to 0 makes a boss that reappears go through the refresh block again.
        var boss = GetBoss(); Visible = boss != null; if (boss == null) { _bossObjectId = 0; return; }
        if (_bossObjectId != boss.ObjectId)
        {
            _bossObjectId=boss.ObjectId;
            string displayName=RaidEncounterState.Active&&RaidEncounterState.Snapshot.Campaign&&RaidEncounterState.Snapshot.BossId==boss.ObjectId?RaidEncounterState.Snapshot.Boss:"";
            string liveName=!string.IsNullOrWhiteSpace(displayName)?displayName:(string.IsNullOrWhiteSpace(boss.Properties.DisplayName)?boss.Properties.ObjectId:boss.Properties.DisplayName);
            _name.SetText(liveName);
            // The name is shrunk to fit 297 pixels: a 400-pixel name is scaled by 0.7425. The
            // Max(1, …) guard stops an empty name from dividing by zero.
            _name.Scale=new OpenTK.Mathematics.Vector2(MathF.Min(1,297f/System.Math.Max(1,_name.Width)));
            if(TextureHelper.TryGetDisplayTexture(boss.TextureData,out var texture))_icon.ChangeTexture(TextureHelper.Create(texture,TextureType.Background,true));else _icon.ChangeTexture(TextureHelper.FromGameAtlas("invisible"));
            // Clearing the caches forces the new boss to redraw everything and makes its trail
            // start level with its health.
            _lastRatio=-1;_lastFillWidth=_lastTrailWidth=-1;_lastDamageText=_lastHpText="";
        }
        bool raid=RaidEncounterState.Active&&!LegionEncounterState.Active&&RaidEncounterState.Snapshot.BossId==boss.ObjectId;
        bool bridgeSplits=boss.Properties.ObjectId=="Raid Bridge Sentinel";
        bool archmageSplits=boss.Properties.ObjectId=="Raid Twilight Archmage";
        bool desktopSplits=boss.Properties.ObjectId is "Raid Oryx the Mad God" or "Raid Forgotten King";
        _raidDividers[0].Visible=raid&&(bridgeSplits||archmageSplits||desktopSplits);
        _raidDividers[1].Visible=raid&&(archmageSplits||desktopSplits);
        // With BarX at 76, the first divider lands at x 292 for the bridge boss (half of 432), at
        // 162 for the archmage (86 after truncation) and at 205 for the other two.
        _raidDividers[0].X=BarX+(int)(BarWidth*(bridgeSplits?0.5f:archmageSplits?0.2f:0.3f));
        _raidDividers[1].X=BarX+(int)(BarWidth*(archmageSplits?0.5f:0.65f));
        var (hp, max) = DisplayHealth(boss);
        float ratio = hp / (float)max;
        // Display-only damage memory: the trail follows decreases,
        // holds briefly, then eases down so rapid hits do not flicker.
        double now=Stage.GameTime.TotalMs;
        // On the first frame or on a heal, the trail snaps to the current ratio. On damage, it
        // stays at the higher previous ratio and holds for 220 ms.
        if(_lastRatio<0||ratio>_lastRatio)_trailRatio=ratio;
        else if(ratio<_lastRatio)
        {
            _trailRatio=System.Math.Max(_trailRatio,_lastRatio);
            _damageHoldUntil=now+220;
        }
        // After the hold, the trail drains at most the whole bar per 1100 ms. The frame time is
        // capped at 100 ms, so a 16 ms frame lowers it by about 0.0145, and it never drops below
        // the real ratio.
        if(now>=_damageHoldUntil)_trailRatio=System.Math.Max(ratio,_trailRatio-(float)System.Math.Clamp(Stage.GameTime.ElapsedMs,0,100)/1100f);
        _lastRatio=ratio;
        // For example, 500 of 1000 HP gives 216 pixels.
        int px=(int)MathF.Round(BarWidth*ratio);
        // Requesting a new fill slice replaces its VBO. Only do that when a
        // whole pixel has been crossed.
        if(px!=_lastFillWidth){_lastFillWidth=px;_fill.ResizeClipped(px,BarWidth,BarHeight);}
        int trailPx=(int)MathF.Round(BarWidth*_trailRatio);
        if(trailPx!=_lastTrailWidth){_lastTrailWidth=trailPx;_trail.ResizeClipped(trailPx,BarWidth,BarHeight);}
        string hpLabel=$"{hp:N0} / {max:N0}";
        if(_lastHpText!=hpLabel){_lastHpText=hpLabel;_hpText.SetText(hpLabel);}
        // The value is clamped to 0–10000 and then divided by 100, so 2537 is shown as "Your DMG:
        // 25.37%".
        string damageLabel=$"Your DMG: {System.Math.Clamp(boss.BossDamagePercent,0,10000)/100f:0.00}%";
        if(_lastDamageText!=damageLabel){_lastDamageText=damageLabel;_damageText.SetText(damageLabel);}
    }

    public static (int Hp, int Max) DisplayHealth(Entity boss)
    {
        var snapshot=RaidEncounterState.Snapshot;
        // Snapshot health is used only for the active campaign's boss, and only when the snapshot
        // reports a positive MaxHp.
        bool byCampaign=RaidEncounterState.Active&&snapshot.Campaign&&snapshot.BossId==boss.ObjectId&&snapshot.MaxHp>0;
        // Max is at least 1, so callers can divide by it, and HP is clamped into 0..max: a
        // snapshot HP of 1200 with a max of 1000 shows as 1000.
        int max=System.Math.Max(1,byCampaign?snapshot.MaxHp:boss.MaxHp);
        return (System.Math.Clamp(byCampaign?snapshot.Hp:boss.Hp,0,max),max);
    }

    private Entity GetBoss() 
    {
        double now=Stage.GameTime.TotalMs;
        // The cached boss is reused only while it is still eligible, still on the map, and less
        // than 250 ms old. Otherwise the map is rescanned.
        if(_cachedBoss!=null&&IsEligibleBoss(_cachedBoss)&&Map.Entities.ContainsKey(_cachedBoss.ObjectId)&&now-_lastBossSearchMs<250)return _cachedBoss;
        _lastBossSearchMs=now;
        return _cachedBoss=FindBoss();
    }
    private static Entity FindBoss()
    {
        Entity best = null;
        float bestDist = float.MaxValue;
        foreach (var e in Map.Entities.Values)
        {
            if (!IsEligibleBoss(e)) continue;
            if (RaidEncounterState.Active && RaidEncounterState.Snapshot.BossId == e.ObjectId) return e; // The campaign boss takes precedence.
            // Distances are compared squared. With no local player every distance is 0, and
            // because the test is strict, the first eligible entity is kept.
            float d = Map.LocalPlayer == null ? 0 : (e.Position - Map.LocalPlayer.Position).LengthSquared;
            if (d < bestDist) { best = e; bestDist = d; }
        }

        return best;
    }

    public static bool IsEligibleBoss(Entity entity)
    {
        if (!entity.Properties.IsEnemy) return false;
        bool tracked;
        // Tracking comes from one of three sources, in this order: the arena overlay's
        // authoritative boss, then the quest flag when no campaign raid is running, then the
        // campaign boss during its "Boss" or "Final …" stages.
        if (ArenaWaveOverlay.HasAuthoritativeBoss) tracked = ArenaWaveOverlay.BossId == entity.ObjectId;
        else if (!RaidEncounterState.Active || !RaidEncounterState.Snapshot.Campaign) tracked = entity.Properties.Quest;
        else tracked = (RaidEncounterState.Snapshot.Stage=="Boss"||(RaidEncounterState.Snapshot.Stage?.StartsWith("Final ", StringComparison.Ordinal)??false))&&RaidEncounterState.Snapshot.BossId==entity.ObjectId;
        if (!tracked || entity.Properties.HideHud || entity.Hp <= 0 || entity.MaxHp <= 0) return false;
        // During a legion encounter, nothing is eligible in its intro, death or victory stages,
        // and the ascendant general counts only in the "Duel" stage.
        if(LegionEncounterState.Active){var stage=LegionEncounterState.Snapshot.Stage;if(stage is "Intro" or "Death" or "Victory")return false;if(entity.Properties.ObjectId=="Legion Ascendant General"&&LegionEncounterState.Snapshot.Stage!="Duel")return false;}
        return true;
    }
}
