/*
 * Holds a damage-per-second sample for one target, places its readout above the target's head, and
 * checks whether a sample still belongs to the current target. TryPlace keeps the text inside the
 * viewport and returns HUD-local coordinates. DpsReadoutTarget ties a sample to the entity and
 * player instances it was bound to.
 */
using System;
using Alloy.Common.Interfaces.Rendering;
using Alloy.UiLib.BuiltIn;
using RenlaLio;
using RenlaLio.Game;
using RenlaLio.Game.Components.Options;
using RenlaLio.Game.Objects;
using RenlaLio.State;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud;

public readonly record struct DpsReadoutSample(
    int TargetId,
    ushort TargetType,
    long Damage,
    double Seconds)
{
    /// <summary>
    /// Gives 0 when Seconds is 0 or negative, so there is no division by zero; for example, 1500
    /// damage over 3 seconds gives 500.
    /// </summary>
    public double Dps => Seconds > 0 ? Damage / Seconds : 0;
}

public static class DpsReadoutLayout
{
    // Pixels above the target's head anchor, before HUD scaling.
    public const int HeadClearance = 18;

    public static bool TryPlace(
        Vector2 head,
        Vector2 viewport,
        Vector2 hudOffset,
        Vector2 hudScale,
        Vector2 textSize,
        out Vector2 localPosition)
    {
        // The out value stays at its default whenever placement fails.
        localPosition = default;
        if (!Finite(head) || !Finite(viewport) || !Finite(hudOffset) || !Finite(hudScale) || !Finite(textSize)
            || hudScale.X <= 0f || hudScale.Y <= 0f || textSize.X <= 0f || textSize.Y <= 0f)
            return false;

        var halfWidth = textSize.X * hudScale.X / 2f;
        var height = textSize.Y * hudScale.Y;

        // Keep the readout inside the window.
        var margin = new Vector2(8f) * hudScale;
        // Rejects text that cannot fit with its margins; without this, the Clamp bounds below
        // could cross, with min above max.
        if (halfWidth * 2f + margin.X * 2f > viewport.X || height + margin.Y * 2f > viewport.Y)
            return false;
        var x = Math.Clamp(head.X, margin.X + halfWidth, viewport.X - margin.X - halfWidth);
        // y is the text's bottom edge, kept at least one text height below the top margin; for a
        // 20-pixel-tall text at scale 1, a head at y 30 gives 12, which is clamped to 28.
        var y = Math.Clamp(head.Y - HeadClearance * hudScale.Y, margin.Y + height, viewport.Y - margin.Y);
        // Converts the screen position into HUD-local space by removing the offset and undoing the
        // scale.
        localPosition = (new Vector2(x, y) - hudOffset) / hudScale;
        return true;
    }

    private static bool Finite(Vector2 v) => float.IsFinite(v.X) && float.IsFinite(v.Y);
}

public static class DpsReadoutTarget
{
    /// <summary>
    /// Needs the same id and type, plus a Properties.ObjectId equal to the literal; a null target
    /// or null Properties fails.
    /// </summary>
    public static bool Matches(DpsReadoutSample sample, Entity target) => target != null
        && target.ObjectId == sample.TargetId
        && target.Type == sample.TargetType
        && target.Properties?.ObjectId == "Training Dummy";

    /// <summary>
    /// Uses reference equality, so a different entity instance with the same id and type no longer
    /// counts as current.
    /// </summary>
    public static bool IsCurrent(
        DpsReadoutSample sample,
        Entity boundTarget,
        Entity registeredTarget,
        Entity boundPlayer,
        Entity currentPlayer)
        => boundPlayer != null
        && ReferenceEquals(boundPlayer, currentPlayer)
        && ReferenceEquals(boundTarget, registeredTarget)
        && Matches(sample, registeredTarget);
}
