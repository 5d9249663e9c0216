/*
 * Shows a trade invitation naming another player, with Decline and Accept buttons. Show first
 * hides the guild invitation and makes the panel visible only for a non-blank name. Accept queues
 * a RequestTrade carrying that name, and Decline queues a CancelTrade. Both then hide the panel
 * and clear the stored name.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;

namespace RenlaLio.Game.Components.Hud.Trade;

public sealed class TradeInvitationPanel:Sprite {
    public const int PanelWidth=236,PanelHeight=74;
    private readonly SimpleText _label;
    string _name="";
    public TradeInvitationPanel() {
        Visible=false;MouseEnabled=true;
        var bg=new NineSliceImage("Inventory/Slot",PanelWidth,PanelHeight,64,20){MouseEnabled=true};
        bg.SetTint(CompactInventoryPanel.PanelAssetTint);AddChild(bg);
        _label=MenuUi.Text(this,"",118,8,15,0xffffff,UiAnchor.Top,220);
        AddChild(new GameWindowButton("Decline",96,30,Decline,14,0x9E2E2E,0xC43A3A,0x782020,""){X=12,Y=36});
        AddChild(new GameWindowButton("Accept",96,30,Accept,14){X=128,Y=36});
    }
    /// <summary>
    /// The label text is set even for a blank name, which leaves the panel hidden.
    /// </summary>
    public void Show(string name) { _name=name?.Trim()??""; Map.GameSprite?.Hud.GuildInvitation.Hide(); _label.SetText(_name+" wants to trade"); Visible=!string.IsNullOrWhiteSpace(_name); }
    public void Hide() { Visible=false;_name=""; }
    /// <summary>
    /// This hit test uses the fixed panel size from X and Y, and the edges count as inside.
    /// </summary>
    public bool ContainsPoint(float x,float y)=>Visible&&x>=X&&x<=X+PanelWidth&&y>=Y&&y<=Y+PanelHeight;
    /// <summary>
    /// This guard stops a hidden or cleared panel from sending a request.
    /// </summary>
    void Accept() { if(!Visible||string.IsNullOrWhiteSpace(_name))return; var p=BasePacket<RequestTrade>.CreatePacket();p.Name=_name;Client.QueuePacket(p);Hide(); }
    void Decline() { if(!Visible)return; Client.QueuePacket(BasePacket<CancelTrade>.CreatePacket());Hide(); }
}
