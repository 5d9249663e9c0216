/*
 * The arena banner in the upper left, shown on an arena map (its name holds "Arena") in place of
 * the character panel: the arena's name and the enemies still standing. The boss bar follows its
 * own quest tracking, since no arena boss is announced to the client.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Game.Components.Hud;

public sealed class ArenaWaveOverlay : Sprite
{
    private readonly SimpleText _title;
    private readonly SimpleText _enemies;

    public static bool IsArenaActive =>
        (Map.Name?.Contains("Arena", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Map.DisplayName?.Contains("Arena", StringComparison.OrdinalIgnoreCase) ?? false);

    public static bool HasAuthoritativeBoss => false;

    public static int BossId => -1;

    public ArenaWaveOverlay()
    {
        MouseEnabled = false;
        AddChild(new ColorRect(new ColorRectConfig { Width = HudView.CharacterPanelWidth, Height = 64, Color = 0x1D1D1D, Alpha = 0.72f }));
        _title = AddChild(new SimpleText(new TextConfig
        {
            Text = "", X = 12, Y = 8, FontSize = 20, FontType = FontType.Bold, Color = 0xFFE36A, OutlineThickness = 1,
            MaxWidth = HudView.CharacterPanelWidth - 24
        }));
        _enemies = AddChild(new SimpleText(new TextConfig
        {
            Text = "", X = 12, Y = 36, FontSize = 15, FontType = FontType.Bold, Color = 0xF1ECE4, OutlineThickness = 1
        }));
        Visible = false;
    }

    public void Update()
    {
        Visible = IsArenaActive;
        if (!Visible) return;
        _title.SetText(string.IsNullOrEmpty(Map.DisplayName) ? Map.Name : Map.DisplayName);
        int enemies = Map.Entities.Values.Count(entity => entity.Properties?.IsEnemy == true && entity.Hp > 0);
        _enemies.SetText(enemies == 1 ? "1 enemy remaining" : $"{enemies} enemies remaining");
    }
}
