/*
 * The minimap inside the HUD frame: a dark square centred on the local player, with a dot for each
 * object in sight range (players white, guild mates green, enemies red, loot bags yellow, stations
 * blue). The player's own marker is drawn over it by the HUD.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Objects;

namespace RenlaLio.Game.Components.Hud;

public sealed class Minimap : Sprite
{
    private const int Size = 228;
    private const int DotSize = 4;
    /// <summary>
    /// World units from the centre to the edge.
    /// </summary>
    private const float Range = 16f;
    private const int MaxDots = 128;

    private readonly List<ColorRect> _dots = [];

    public Minimap()
    {
        MouseEnabled = false;
        AddChild(new ColorRect(new ColorRectConfig { Width = Size, Height = Size, Color = 0x101012, Alpha = 0.85f }));
        AddEventListener(Event.EnterFrame, OnFrame);
    }

    private void OnFrame()
    {
        var local = Map.LocalPlayer;
        int count = 0;
        if (local != null)
        {
            float pixelsPerUnit = Size / 2f / Range;
            foreach (var entity in Map.Entities.Values)
            {
                if (count >= MaxDots) break;
                if (entity == local || !TryColor(entity, local, out uint color)) continue;
                float dx = entity.Position.X - local.Position.X, dy = entity.Position.Y - local.Position.Y;
                if (MathF.Abs(dx) > Range || MathF.Abs(dy) > Range) continue;
                var dot = GetDot(count++);
                dot.SetColor(color, 1f);
                dot.X = (int)(Size / 2f + dx * pixelsPerUnit) - DotSize / 2;
                dot.Y = (int)(Size / 2f + dy * pixelsPerUnit) - DotSize / 2;
                dot.Visible = true;
            }
        }

        for (int i = count; i < _dots.Count; i++) _dots[i].Visible = false;
    }

    private static bool TryColor(Entity entity, Player local, out uint color)
    {
        color = 0;
        if (entity is Player player)
            color = !string.IsNullOrEmpty(local.Guild) && string.Equals(player.Guild, local.Guild, StringComparison.OrdinalIgnoreCase) ? 0x6AFF6Au : 0xFFFFFFu;
        else if (entity.Properties?.IsEnemy == true) color = 0xE63737;
        else if (entity.Properties?.Loot == true) color = 0xFFD84A;
        else if (entity.Properties?.ShowName == true && entity.Properties.Static) color = 0x61B6FF;
        return color != 0;
    }

    private ColorRect GetDot(int index)
    {
        while (_dots.Count <= index)
            _dots.Add(AddChild(new ColorRect(new ColorRectConfig { Width = DotSize, Height = DotSize, Color = 0xFFFFFF })));
        return _dots[index];
    }
}
