/*
 * Builds untextured, single-colored skill tree shapes from triangle meshes: ring or arc outlines
 * and thick polylines. It also builds stat icons taken from the game or UI atlas. Each mesh
 * factory computes vertices in the sprite's local space and a triangle index list, then the
 * private constructor converts them to UI vertices and uploads the graphics buffer. An extension
 * method sets position and visibility in one chained call.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Rendering;
using RenlaLio.Assets.Libraries;
using RenlaLio.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.SkillTree;

internal sealed class SkillTreeShape : Sprite
{
    /// <summary>
    /// SetGraphicsBuffer runs last, after the color, alpha, vertices and indices are all set.
    /// </summary>
    private SkillTreeShape(Vector2[] vertices, ushort[] indices, uint color, float alpha = 1)
    {
        TextureId = TextureType.None;
        SetColor(color);
        Alpha = alpha;
        VertexData = vertices.Select(p => new VertexUi(p)).ToArray();
        Indices = indices;
        SetGraphicsBuffer();
    }

    public static SkillTreeShape Circle(int diameter, float stroke, uint color,
        float alpha = 1, float start = 0, float sweep = float.Pi * 2)
    {
        // Segment count is 14 per radian of sweep, with a floor of 8; a full circle (about 6.28
        // radians) gets 87 segments and a quarter arc gets 21.
        var segments = Math.Max(8, (int)(Math.Abs(sweep) * 14));
        var outer = diameter / 2f;
        // The inner radius is clamped at zero, so a stroke wider than the radius fills the shape
        // to its center.
        var inner = Math.Max(0, outer - stroke);
        // Each step stores an outer and an inner vertex, and each gap between steps is a quad of
        // two triangles, hence (segments + 1) * 2 vertices and segments * 6 indices.
        var vertices = new Vector2[(segments + 1) * 2];
        var indices = new ushort[segments * 6];
        for (int i = 0; i <= segments; i++)
        {
            var angle = start + sweep * i / segments;
            var direction = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            // Offsetting by the radius puts the shape in a diameter-sized box whose top-left
            // corner is the sprite origin.
            vertices[i * 2] = new Vector2(outer) + direction * outer;
            vertices[i * 2 + 1] = new Vector2(outer) + direction * inner;
            // The final step only adds the closing vertex pair; no quad starts there.
            if (i == segments) continue;
            var v = i * 2;
            var j = i * 6;
            // The quad between steps i and i+1 is split into triangles (outer i, outer i+1, inner
            // i) and (inner i, outer i+1, inner i+1).
            indices[j] = (ushort)v;
            indices[j + 1] = (ushort)(v + 2);
            indices[j + 2] = (ushort)(v + 1);
            indices[j + 3] = (ushort)(v + 1);
            indices[j + 4] = (ushort)(v + 2);
            indices[j + 5] = (ushort)(v + 3);
        }
        return new(vertices, indices, color, alpha);
    }

    public static SkillTreeShape Stroke(IReadOnlyList<Vector2> points,
        uint color, float width, float alpha = 1)
    {
        // The list must hold at least one point, since Min throws on an empty sequence. The origin
        // is the min corner minus the width, which keeps every vertex at non-negative local
        // coordinates; points (10,20) and (50,20) with width 4 give origin (6,16).
        var origin = new Vector2(points.Min(p => p.X) - width, points.Min(p => p.Y) - width);
        List<Vector2> vertices = [];
        List<ushort> indices = [];
        for (int i = 1; i < points.Count; i++)
        {
            var a = points[i - 1] - origin;
            var b = points[i] - origin;
            var offset = b - a;
            // Segments shorter than 0.1 units are skipped, so a near-zero vector is never
            // normalized.
            if (offset.LengthSquared < 0.01f) continue;
            // The segment direction is rotated 90 degrees and scaled to half the width, making
            // each quad width-thick and centered on its segment; segments are separate quads with
            // no corner joins.
            var perpendicular = new Vector2(-offset.Y, offset.X).Normalized() * width / 2f;
            var v = vertices.Count;
            vertices.AddRange([a + perpendicular, b + perpendicular,
                b - perpendicular, a - perpendicular]);
            indices.AddRange([(ushort)v, (ushort)(v + 1), (ushort)(v + 2),
                (ushort)v, (ushort)(v + 2), (ushort)(v + 3)]);
        }
        return new(vertices.ToArray(), indices.ToArray(), color, alpha)
        {
            X = (int)MathF.Floor(origin.X),
            Y = (int)MathF.Floor(origin.Y)
        };
    }

    /// <summary>
    /// Picks an icon in three tiers, matching stat and icon case-insensitively. First, a named game
    /// object for a fixed set of stats; next, an effect sheet chosen by icon name, then by stat;
    /// last, a UI atlas image chosen by stat, with a tree icon as the fallback.
    /// </summary>
    public static Sprite Icon(string stat, int size, string icon = "")
    {
        string? objectName = null;
        switch (stat?.ToUpperInvariant())
        {
            case "ATK": objectName = "Golden Sword"; break;
            case "DEF": objectName = "Golden Shield"; break;
            case "DEX": objectName = "Quiver of Elvish Mastery"; break;
            case "VIT": objectName = "Tome of Divine Favor"; break;
            case "WIS": objectName = "Staff of Horror"; break;
            case "MP": objectName = "Magic Nova Spell"; break;
            case "CRIT": objectName = "Golden Dagger"; break;
            case "CDMG": objectName = "Sword of Acclaim"; break;
        }
        // A name missing from ObjectLibrary falls through to the effect-sheet lookup rather than
        // failing.
        if (objectName != null && ObjectLibrary.IdToObjectType.TryGetValue(objectName, out var objectType))
        {
            return new ObjectRect(new()
            {
                Texture = TextureHelper.FromGameAtlas(objectType),
                Width = size,
                Height = size,
                OutlineEnabled = true,
                OutlineThickness = 1,
                GlowEnabled = false
            });
        }
        // An explicit icon name wins over the stat; a null icon matches the discard arm and falls
        // back to the stat switch.
        string? sheet = icon?.ToLowerInvariant() switch
        {
            "berserk" => "Berserk",
            "armored" => "Armored",
            "heal" => "Healing",
            "speedy" => "Speedy",
            "cleanse" => "Invulnerable",
            _ => stat?.ToUpperInvariant() switch
            {
                "ATK" => "BoostAtt",
                "DEF" => "BoostDef",
                "DEX" => "BoostDex",
                "HP" => "Healing",
                "SPD" => "Speedy",
                "MP" => "BoostMp",
                "VIT" => "BoostVit",
                "WIS" => "BoostWis",
                "CRIT" => "Damaging",
                "CDMG" => "Berserk",
                _ => null
            }
        };
        // The UI atlas is used only when no sheet matched; unknown or null stats end on the tree
        // icon.
        var texture = sheet != null ? TextureHelper.FromGameAtlas("effect/" + sheet)
            : TextureHelper.FromUiAtlas(stat?.ToUpperInvariant() switch
            {
                "LOOT" => "Inventory/BagIcon",
                "FAME" => "Currency/Fame",
                "SCRAP" or "FORGE" => "Currency/Scrap",
                _ => "Inventory/TreeIcon"
            });
        return new ObjectRect(new()
        {
            Texture = texture,
            Width = size,
            Height = size,
            OutlineEnabled = true,
            OutlineThickness = 1,
            GlowEnabled = false
        });
    }
}

internal static class SkillTreeSpritePlacement
{
    /// <summary>
    /// Returns the same sprite typed as T, so it can be chained directly onto a constructor or
    /// factory call.
    /// </summary>
    public static T At<T>(this T sprite, int x, int y, bool visible = true) where T : Sprite
    {
        sprite.X = x;
        sprite.Y = y;
        sprite.Visible = visible;
        return sprite;
    }
}
