/*
 * Rebuilds overlay text labels on each call to Update. The labels cover visible players and a
 * fixed set of world objects: listed stations, key shops, gravestones, arena portals and campaign
 * objects. Each position is projected through the camera into screen pixels and then divided into
 * HUD units. Labels come from a pooled list that only grows, and unused ones are hidden. For each
 * labeled object it also records the label rectangle in HUD units, keyed by ObjectId.
 * TryGetLabelBounds and OverlapsLabelBounds read those rectangles, so their answers reflect the
 * most recent Update.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Components.Hud.Panels;
using RenlaLio.Game.Objects;
using System;
using System.Collections.Generic;

using Vector2 = OpenTK.Mathematics.Vector2;
using Vector3 = OpenTK.Mathematics.Vector3;

namespace RenlaLio.Game.Components.Hud;

public sealed class WorldObjectLabels:Sprite {
    /// <summary>
    /// VisibleRadiusSqr is 8 × 8, compared against squared distances in ShouldShow.
    /// </summary>
    private const float VisibleRadius=8f,VisibleRadiusSqr=64f;
    /// <summary>
    /// MaxLabels caps the labels per Update and sets the starting capacity of the bounds map.
    /// </summary>
    private const int MaxLabels=96,StaticLabelOffsetY=63,PlayerNameOffsetY=13;
    private readonly List<SimpleText> _labels=new();
    private readonly Dictionary<int,ObjectLabelBounds> _objectLabelBounds=new(MaxLabels);
    static readonly HashSet<string> CampaignLabelIds=new(StringComparer.Ordinal){"Campaign Lab West Regulator","Campaign Lab East Regulator","Campaign Lab Console","Campaign Lab Left Seal","Campaign Lab Right Seal","Campaign Ruins Loose Plate","Campaign Ocean Shell Left","Campaign Ocean Shell Right","Campaign Ocean Pearl"};
    static readonly HashSet<string> LabelObjectIds=new(StringComparer.OrdinalIgnoreCase){"Forge Station","Crafting Anvil","Enchanting Table","Potion Storage","Vault Chest","Gift Chest","Vault Portal","Market Portal","Market Chest","Guild Hall Portal","Name Changer"};
    static readonly Dictionary<string,ArenaLabel> ArenaLabels=new(StringComparer.OrdinalIgnoreCase){["Realm - Elves and Sands Arena Portal"]=new("Arena 1","Coastal Frontier"),["Realm - Orcs and Goblins Arena Portal"]=new("Arena 2","Enchanted Wilds"),["Magic Woods Arena Portal"]=new("Arena 3","Cursed Depths"),["Pirates Arena Portal"]=new("Arena 4","Haunted Territories"),["Snake Pit and Serpents Arena Portal"]=new("Arena 5","Tides and Labyrinths"),["Spider Den Arena Portal"]=new("Arena 6","Corrupted Kingdoms"),["Sprite World and Forest Sprites Arena Portal"]=new("Arena 7","Ancient Powers"),["Forest Maze Arena Portal"]=new("Arena 8","Frozen and Sunken Realms"),["Candyland Hunting Grounds Arena Portal"]=new("Arena 9","Primordial Titans"),["Hive and Bees Arena Portal"]=new("Arena 10","The Last Strongholds"),["Oryx's Sanctuary Arena Portal"]=new("Sanctuary","Raid / 3 Runes")};
    static readonly HashSet<ushort> GravestoneTypes=new(){1827,1828,1829,1830,1831,1832,1833,1834,1381,357,358,359,360,361,362,363};
    public WorldObjectLabels() { SetAnchor(UiAnchor.TopLeft);MouseEnabled=false; }
    public void Update() {
        // Bounds are cleared first, so entries from entities gone since the last call do not
        // survive.
        _objectLabelBounds.Clear();
        Player? local=Map.LocalPlayer;
        if(local==null){HideAll();return;}
        int count=0;
        foreach(Entity entity in Map.Entities.Values) {
            if(count>=MaxLabels) break;
            if(!ShouldShow(entity,local)) continue;
            if(entity is Player player) {
                // A player that does not project (WorldToScreen false) takes no label slot. Player
                // labels are never tracked in the bounds map.
                if(Camera.WorldToScreen(new Vector3(player.Position.X,player.Position.Y,0f),out Vector2 s))
                    ConfigureLabel(GetLabel(count++),player.Name,PlayerNameOffsetY,IsFellowGuildMember(local,player)?0xb8ff6au:0xffffffu,ToHudX(s.X),ToHudY(s.Y)+PlayerNameOffsetY);
                continue;
            }
            bool grave=IsGravestone(entity);
            bool arena=ArenaLabels.TryGetValue(entity.Properties.ObjectId,out ArenaLabel arenaLabel);
            // The projection height is max(0.5, Scale.Y × Size / 100) + DrawOffsetY. Scale.Y 1
            // with Size 100 gives 1 plus the offset, and a missing RenderBaseType gives 0.5.
            if(!Camera.WorldToScreen(new Vector3(entity.Position.X,entity.Position.Y,MathF.Max(.5f,(entity.RenderBaseType?.Scale.Y??0f)*entity.Size/100f)+entity.Properties.DrawOffsetY),out Vector2 center)) continue;
            int x=ToHudX(center.X),y=ToHudY(center.Y);
            if(arena) {
                // An arena needs two slots. At count 94 both slots 94 and 95 are used; at count 95
                // the loop stops, so a title is never shown without its description.
                if(count+1>=MaxLabels)break;
                var title=GetLabel(count++);ConfigureLabel(title,arenaLabel.Title,26,0xffe36a,x,y-10);TrackLabel(entity,title);
                // Title and description are tracked under the same entity, so TrackBounds merges
                // them into one rectangle.
                var description=GetLabel(count++);ConfigureLabel(description,arenaLabel.Description,22,0xffffff,x,y+148);TrackLabel(entity,description);
                continue;
            }
            var label=GetLabel(count++);bool campaign=CampaignLabelIds.Contains(entity.Properties.ObjectId);
            // Gravestones and campaign objects use size 16 and other objects size 24. Gravestones
            // sit 46 units below the projected point and other objects 63.
            ConfigureLabel(label,GetLabelText(entity),grave||campaign?16:24,campaign?0xbdeaf5u:0xffffff,x,y+(grave?46:StaticLabelOffsetY));
            TrackLabel(entity,label);
        }
        // Pool entries beyond this call's count are hidden rather than removed, for reuse later.
        for(int i=count;i<_labels.Count;i++)_labels[i].Visible=false;
    }

    /// <summary>
    /// Labels use a centered anchor, so x and y are treated as the center. For example, (100, 50,
    /// 40, 20) becomes (80, 40, 40, 20).
    /// </summary>
    public static InteractionPromptPlacement CenteredLabelBounds(int x,int y,int width,int height) =>
        new(x-width/2,y-height/2,width,height);

    /// <summary>
    /// Position is floor(offset + coord × scale). Width and height are only multiplied by the
    /// scale, with no rounding.
    /// </summary>
    public static InteractionPromptPlacement LabelBoundsInScreen(
        InteractionPromptPlacement bounds,Vector2 offset,Vector2 scale) =>
        new(
            (int)MathF.Floor(offset.X+(bounds.X*scale.X)),
            (int)MathF.Floor(offset.Y+(bounds.Y*scale.Y)),
            bounds.Width*scale.X,
            bounds.Height*scale.Y);

    void TrackLabel(Entity entity,SimpleText label) {
        // Labels with zero size, such as those with empty text, add no bounds.
        if(label.Width<=0||label.Height<=0)return;
        TrackBounds(entity,CenteredLabelBounds(label.X,label.Y,label.Width,label.Height));
    }
    void TrackBounds(Entity entity,InteractionPromptPlacement bounds) {
        // A second label for the same entity widens the stored rectangle to the union of both.
        // Title (80..120, 40..60) and description (70..130, 200..220) give (70, 40, 60, 180). A
        // different entity with the same ObjectId overwrites the entry instead.
        if(_objectLabelBounds.TryGetValue(entity.ObjectId,out ObjectLabelBounds existing)&&existing.Entity==entity) {
            int left=Math.Min(existing.Bounds.X,bounds.X);
            int top=Math.Min(existing.Bounds.Y,bounds.Y);
            int right=Math.Max(
                existing.Bounds.X+existing.Bounds.Width,
                bounds.X+bounds.Width);
            int bottom=Math.Max(
                existing.Bounds.Y+existing.Bounds.Height,
                bounds.Y+bounds.Height);
            bounds=new InteractionPromptPlacement(left,top,right-left,bottom-top);
        }
        _objectLabelBounds[entity.ObjectId]=new ObjectLabelBounds(entity,bounds);
    }
    public bool TryGetLabelBounds(Entity entity,out InteractionPromptPlacement bounds) {
        bounds=default;
        // Returns false when this overlay is hidden in the hierarchy, or when the entry belongs to
        // another entity instance with the same ObjectId.
        if(entity==null||!InteractionPrompt.IsHierarchyVisible(this)||!_objectLabelBounds.TryGetValue(entity.ObjectId,out ObjectLabelBounds label)||label.Entity!=entity)
            return false;
        bounds=label.Bounds;
        return true;
    }
    public bool OverlapsLabelBounds(float x,float y,float width,float height) {
        if(!InteractionPrompt.IsHierarchyVisible(this)) return false;
        foreach(ObjectLabelBounds label in _objectLabelBounds.Values) {
            InteractionPromptPlacement bounds=label.Bounds;
            // The comparisons are strict, so rectangles that only share an edge do not overlap.
            if(x<bounds.X+bounds.Width&&x+width>bounds.X&&y<bounds.Y+bounds.Height&&y+height>bounds.Y)
                return true;
        }
        return false;
    }
    static bool ShouldShow(Entity entity,Entity player) {
        if(entity==player)return false;
        // Other players need a non-blank name and a visible position, with no distance limit.
        if(entity is Player other)return !string.IsNullOrWhiteSpace(other.Name)&&Map.IsWorldPositionCurrentlyVisible(other.Position.X,other.Position.Y);
        bool labeledObject=LabelObjectIds.Contains(entity.Properties.ObjectId)||InteractPanel.IsKeyShop(entity);
        bool campaignLabel=CampaignLabelIds.Contains(entity.Properties.ObjectId);
        bool arenaLabel=ArenaLabels.ContainsKey(entity.Properties.ObjectId);
        if(!IsGravestone(entity)&&!labeledObject&&!arenaLabel&&!campaignLabel)return false;
        // Gravestones and listed objects also need ShowName. Arena portals, key shops and campaign
        // objects skip this test.
        if(!entity.Properties.ShowName&&!arenaLabel&&!InteractPanel.IsKeyShop(entity)&&!campaignLabel)return false;
        if(!Map.IsWorldPositionCurrentlyVisible(entity.Position.X,entity.Position.Y))return false;
        // Listed objects and arena portals show at any visible distance. Gravestones need to be
        // within 8 units of the local player and campaign objects within 12 (144 squared).
        if(labeledObject||arenaLabel)return true;
        float dx=entity.Position.X-player.Position.X,dy=entity.Position.Y-player.Position.Y;
        return dx*dx+dy*dy<=(campaignLabel?144f:VisibleRadiusSqr);
    }
    static bool IsFellowGuildMember(Entity localEntity,Player otherPlayer) {
        // Guild names compare without regard to case, and a blank guild on either side never
        // matches.
        return localEntity is Player local&&
               !string.IsNullOrWhiteSpace(local.Guild)&&
               !string.IsNullOrWhiteSpace(otherPlayer.Guild)&&
               string.Equals(local.Guild,otherPlayer.Guild,StringComparison.OrdinalIgnoreCase);
    }
    static bool IsGravestone(Entity entity)=>GravestoneTypes.Contains(entity.Type);
    static string GetLabelText(Entity entity) {
        // The text is picked in order: campaign name, the fixed key shop text, gravestone name,
        // then DisplayName.
        if(CampaignLabelIds.Contains(entity.Properties.ObjectId)&&!string.IsNullOrWhiteSpace(entity.Name))return entity.Name;
        if(InteractPanel.IsKeyShop(entity))return "The Keyper";
        if(IsGravestone(entity)&&!string.IsNullOrWhiteSpace(entity.Name))return entity.Name;
        return entity.Properties.DisplayName;
    }
    static void ConfigureLabel(SimpleText label,string text,int fontSize,uint color,int x,int y) { label.Visible=true;label.SetFontSize(fontSize);label.SetColor(color);label.SetText(text);label.X=x;label.Y=y; }
    SimpleText GetLabel(int index) {
        // The pool grows up to the requested index and labels are never removed, so it holds at
        // most MaxLabels entries.
        while(_labels.Count<=index) {
            var label=new SimpleText(new TextConfig{Text="",FontSize=24,FontType=FontType.Bitmap,Color=0xffffff,Shadow=true,ShadowOffsetX=1,ShadowOffsetY=1,ShadowAlpha=.85f,Anchor=UiAnchor.Center});
            label.MouseEnabled=false;AddChild(label);_labels.Add(label);
        }
        return _labels[index];
    }
    void HideAll() {
        _objectLabelBounds.Clear();
        foreach(SimpleText label in _labels)label.Visible=false;
    }
    /// <summary>
    /// Dividing by the screen scale turns pixels into HUD units, with a non-positive scale treated
    /// as 1. For example, 640 pixels at scale 2 gives 320.
    /// </summary>
    static int ToHudX(float screenX) { float scale=Stage.ScreenScale.X<=0f?1f:Stage.ScreenScale.X;return (int)MathF.Round(screenX/scale); }
    static int ToHudY(float screenY) { float scale=Stage.ScreenScale.Y<=0f?1f:Stage.ScreenScale.Y;return (int)MathF.Round(screenY/scale); }
    private readonly record struct ArenaLabel(string Title,string Description);
    private readonly record struct ObjectLabelBounds(Entity Entity,InteractionPromptPlacement Bounds);
}
