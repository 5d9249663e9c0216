/*
 * Gives an enemy's projectiles a palette look. Apply builds a primary and an accent description
 * from two of the enemy's own projectiles, chosen by the ProjectilePalette ids, and passes one of
 * the two to each projectile through UseVisual. Resolve later looks up a hostile shot's
 * VisualObjectId to pick the object properties it is drawn with.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using RenlaLio.Assets.Libraries;
using Alloy.Common;

namespace RenlaLio.Assets.XmlStructs;

public static class EnemyProjectilePalette
{
    public static void Apply(XElement owner, Dictionary<byte, ProjectileProperties> projectiles)
    {
        var palette = owner.Element("ProjectilePalette");
        ProjectileProperties Slot(string name)
        {
            // Each attribute must parse as a byte that is a key of projectiles. A missing,
            // non-numeric or over-255 value, or an unknown id, throws with the owner's id in the
            // message.
            if (!byte.TryParse((string?)palette!.Attribute(name), out var id) || !projectiles.TryGetValue(id, out var projectile))
                throw new InvalidOperationException($"Invalid {name} projectile palette on {owner.Attribute("id")}");
            // Native projectile bindings are shared by many content records;
            // a palette creates an actor-local GPU description.
            return new(projectile.Root);
        }

        // Runs only for enemies that are not also items. Slot is only called after this check,
        // which is why it can dereference palette.
        if (palette == null || owner.Element("Enemy") is not { } || owner.Element("Item") is not null)
            return;
        var primary = Slot("primary");
        var accent = Slot("accent");
        // Example: if the accent projectile's BulletType is 2, every type-2 projectile gets
        // accent, as does any projectile with effects or armor piercing. All the others get
        // primary.
        foreach (var projectile in projectiles.Values)
        {
            if (projectile.ObjectId == "Campaign Spider Silk Glob")
                continue;
            // Keep simulation values; only client visual identity follows the
            // shader's typed primary/accent roles. Native effect side projectiles
            // have no stable accent hit type, so give them their own role instead
            // of falling through to simulation hit data.
            projectile.UseVisual(projectile.BulletType == accent.BulletType || projectile.Effects.Length != 0 ||
                projectile.ArmorPiercing ? accent : primary);
        }
    }

    public static ObjectProperties Resolve(ObjectProperties original, ProjectileProperties projectile,
        bool hostile)
    {
        // Falls back to original when the shot is not hostile, has no visual id, or ObjectLibrary
        // lacks the id or its type.
        return hostile && projectile.VisualObjectId != null &&
            ObjectLibrary.IdToObjectType.TryGetValue(projectile.VisualObjectId, out var type) &&
            ObjectLibrary.TypeToObjectProps.TryGetValue(type, out var visual)
            ? visual
            : original;
    }
}
