/*
 * Presentation of the campaign trio in raid rooms: the snapshot's TrioPose picks a frame of the
 * actor's own animation, lean comes from the actor's raid lean, and the trio face the boss. Props
 * that the trio interact with are labelled instead of getting HP bars.
 */
using Alloy.Common.Structs;
using RenlaLio.Game.Objects;
using RenlaLio.Utils;

namespace RenlaLio.Game;

public static class CampaignTrioPresentation
{
    private const string TrioPrefix = "Campaign Trio ";

    private static bool IsTrio(Entity entity) =>
        RaidEncounterState.Active && RaidEncounterState.Snapshot!.Campaign &&
        entity.Properties?.ObjectId?.StartsWith(TrioPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// The pose frame for a trio member, or null to keep the object's own texture.
    /// </summary>
    public static AtlasData? Frame(Entity entity)
    {
        if (!IsTrio(entity) || RaidEncounterState.Snapshot!.TrioPose == 0 || entity.TextureData is not { HasAnimationData: true } texture)
            return null;
        var frames = texture.AnimatedTextures.FaceRight;
        if (frames == null || frames.Length == 0) return null;
        return frames[(RaidEncounterState.Snapshot.TrioPose - 1) % frames.Length];
    }

    public static float Lean(Entity entity) => IsTrio(entity) ? RaidEncounterState.ActorLean(entity.ObjectId) : 0f;

    /// <summary>
    /// 1 keeps the sprite's facing, -1 mirrors it so a trio member faces the boss.
    /// </summary>
    public static float Facing(Entity entity)
    {
        if (!IsTrio(entity)) return 1f;
        bool bossLeft = RaidEncounterState.Snapshot!.BossX < entity.Position.X;
        return bossLeft == entity.Flipped ? 1f : -1f;
    }

    public static bool IsInteractiveProp(Entity entity) =>
        entity.Properties?.ObjectId?.StartsWith("Campaign Trio Prop ", StringComparison.Ordinal) == true;
}
