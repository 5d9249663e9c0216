/*
 * The local player's bars under the minimap: fame towards the next goal, then HP and MP with their
 * boosts. Update reads the player each frame.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Hud;

public sealed class CharacterBars : Sprite
{
    private const int BarHeight = 24;
    private const int BarGap = 6;

    private readonly StatusBar _fame;
    private readonly StatusBar _hp;
    private readonly StatusBar _mp;

    public CharacterBars()
    {
        _fame = AddChild(new StatusBar(HudView.BarsPanelWidth, BarHeight, 0xE65A00, 0x545454, 0xFFFFFF, "Fame"));
        _hp = AddChild(new StatusBar(HudView.BarsPanelWidth, BarHeight, 0xE63737, 0x545454, 0xFFFFFF, "HP") { Y = BarHeight + BarGap });
        _mp = AddChild(new StatusBar(HudView.BarsPanelWidth, BarHeight, 0x0072C6, 0x545454, 0xFFFFFF, "MP") { Y = (BarHeight + BarGap) * 2 });
    }

    public void Update()
    {
        var player = Map.LocalPlayer;
        if (player == null) return;
        _fame.UpdateFame(player.CurrentFame, player.FameGoal);
        _hp.Update(player.Hp, player.MaxHp - player.MaxHpBoost, player.MaxHpBoost, player.RawMaxHp, player.Level);
        _mp.Update(player.Mp, player.MaxMp - player.MaxMpBoost, player.MaxMpBoost, player.RawMaxMp, player.Level);
    }
}
