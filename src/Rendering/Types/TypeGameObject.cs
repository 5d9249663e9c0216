/*
 * Builds the vertices for one entity's sprite each frame. Draw reads the entity and the static
 * encounter state (RaidEncounterState, LegionEncounterState, CampaignTrioPresentation) to work out
 * rotation, scale, lift, opacity and tint. It appends the main sprite vertex, then extra sprites
 * for a silk thread, ritual trails and rune circles, and finally the HP bar and status effects.
 * The depth and alpha setters pass their values on to the name, HP bar and effect renderers so
 * those stay in step with the sprite. The only state kept between frames is the rotation frozen
 * during a defeat.
 */
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Rendering.Types.SubTypes;
using RenlaLio.Rendering.VertexData;
using RenlaLio.Utils;
using Alloy.Common.Structs;
using Alloy.Engine.Common;
using OpenTK.Mathematics;

namespace RenlaLio.Rendering.Types;

public sealed class TypeGameObject : RenderBase
{
    private readonly TypeName _name;
    private readonly TypeHpBar _hpBar;
    private readonly TypeEffects _effects;
    /// <summary>
    /// Holds the angle captured on the first frame of a defeat, so the sprite stays at that angle
    /// while it fades. It is reset to null on any frame without a defeat, so the next defeat
    /// captures a fresh angle.
    /// </summary>
    private float? _defeatRotation;
    public override ModelType ModelType => ModelType.PbObject;
    public override bool HasShadow => false;

    public TypeGameObject(Entity entity)
    {
        Entity = entity;
        SetTexture(entity.GetTexture());
        Extra = new ExtraData(RenderConfig.TypeGameObject, 1);
        _name = new TypeName(this, entity);
        _hpBar = new TypeHpBar(this, entity);
        _effects = new TypeEffects(this, entity);
        // Black is the same value Draw uses when the entity has no glow color.
        Color = Color.Black;
    }

    public override void SetPosition(float x, float y, float z = 0)
    {
        Position.X = x;
        Position.Y = y;
        Position.Z = z;
    }

    public override void SetVisibility(bool visible) => Visible = visible;
    /// <summary>
    /// Passing the depth on keeps the name, HP bar and effects sorted together with the sprite.
    /// </summary>
    public override void SetDepth(float depth)
    {
        Extra.SortId = depth;
        _name.SetDepth(depth);
        _hpBar.SetDepth(depth);
        _effects.SetDepth(depth);
    }

    public override void SetAlpha(float alpha)
    {
        Extra.Alpha = alpha;
        _name.SetAlpha(alpha);
        _hpBar.SetAlpha(alpha);
        _effects.SetAlpha(alpha);
    }

    public override void SetName(string name) => _name.SetName(name);

    /// <summary>
    /// Runs once per frame and appends this entity's vertices to targets. When HideHud is set, the
    /// whole sprite is skipped along with its HUD.
    /// </summary>
    public override void Draw(List<VertexObject> targets)
    {
        if (Entity.Properties.HideHud)
        {
            return;
        }

        Entity.RefreshCameraFacing();
        // When a trio frame exists it replaces the texture. Otherwise the texture set last stays
        // in use.
        if (CampaignTrioPresentation.Frame(Entity) is { } trioFrame)
        {
            SetTexture(trioFrame);
        }

        var defeatingGeneral =
            Entity.Properties.ObjectId == "Legion Fallen General" &&
            LegionEncounterState.DeathActive;
        var defeatingEight =
            RaidEncounterState.DeathActive &&
            Entity.ObjectId == RaidEncounterState.Snapshot.BossId;
        // Starts from the negated entity rotation and adds the presentation and raid lean offsets.
        // A defeat overrides this value below.
        var rotation = -Entity.Rotation + CampaignTrioPresentation.Lean(Entity) + RaidEncounterState.ActorLean(Entity.ObjectId);
        if (defeatingEight || defeatingGeneral)
        {
            // The assignment happens only while the field is null, so the angle taken on the first
            // defeat frame is reused for every later frame.
            _defeatRotation ??= -Entity.Rotation;
            rotation = _defeatRotation.Value;
        }
        else
        {
            _defeatRotation = null;
        }
        var sin = MathF.Sin(rotation);
        var cos = MathF.Cos(rotation);
        var sanguine = Entity.Properties.ObjectId.StartsWith(
            "Campaign Eight Sanguine ", StringComparison.Ordinal)
            ? RaidEncounterState.SanguinePulse(Entity.ObjectId)
            : 0f;
        // Size is a percentage scaled by the sanguine pulse. For example, Size 100 gives 1.0 with
        // no pulse and 1.07 at a full pulse of 1.
        var scale = Entity.Size / 100f * (1f + sanguine * 0.07f);
        // A flipped entity gives +1 and an unflipped one -1, and the presentation facing is then
        // applied on top.
        var facing = (Entity.Flipped ? 1f : -1f) * CampaignTrioPresentation.Facing(Entity);
        Rotation = new Vector4(sin, cos, scale, facing);
        Color = Entity.GlowColor == 0 ? Color.Black : Color.FromHexRGB((uint)Entity.GlowColor);
        // This is set before the opacity check below, so the height offset is updated even on
        // frames where the sprite is not drawn.
        Entity.HeightOffset = -1 * Scale.Y * scale + Scale.W * scale;

        var drawPosition = Position;
        var appearance = RaidEncounterState.ActorAppearance(Entity.ObjectId);
        // A nearly invisible actor returns here before any vertex is added, so its HP bar and
        // effects are skipped as well.
        if (appearance.Opacity <= 0.01f)
        {
            return;
        }

        drawPosition.Z += appearance.Lift;

        var cinematicGeneral =
            Entity.Properties.ObjectId == "Legion Ascendant General" &&
            LegionEncounterState.IsGeneralCinematic;
        if (RaidEncounterState.Active &&
            RaidEncounterState.Snapshot.BossId == Entity.ObjectId)
        {
            // The boss's lift is clamped to 0–4, so a BossLift of 6 raises it by 4. The cinematic
            // general uses its own lift without a clamp.
            drawPosition.Z += cinematicGeneral
                ? LegionEncounterState.GeneralLift
                : Math.Clamp(RaidEncounterState.Snapshot.BossLift, 0f, 4f);
        }

        if (Entity.Properties.DrawOffsetY != 0f)
        {
            drawPosition.Y += Entity.Properties.DrawOffsetY;
        }

        var extraData = Extra.Data;
        // The opacity multipliers stack. For example, a Court Memory at appearance opacity 0.5
        // ends with W scaled by 0.5 × 0.58 = 0.29.
        extraData.W *= appearance.Opacity;
        if (Entity.Properties.ObjectId is "Raid Court Memory" or "Raid Archmage Echo")
        {
            extraData.W *= 0.58f;
        }
        if (Entity.Properties.ObjectId == "Legion Embedded Sword")
        {
            extraData.W *= LegionEncounterState.GetSwordOpacity(Entity.ObjectId);
        }
        if (Entity.Properties.ObjectId == "Legion Impaling Spear")
        {
            extraData.W *= LegionEncounterState.GetSpearOpacity(Entity.ObjectId);
        }
        if (defeatingEight)
        {
            extraData.W *= LegionEncounterState.DeathOpacity(RaidEncounterState.DeathElapsed);
        }
        if (defeatingGeneral)
        {
            extraData.W *= LegionEncounterState.DeathOpacity(LegionEncounterState.DeathElapsedMs);
        }
        var vertex = new VertexObject(drawPosition, UV, Scale, Rotation, extraData, Color);
        if (sanguine > 0f)
        {
            // The tint's fourth component follows the pulse, reaching 0.55 at a pulse of 1.
            vertex.SetSpriteTint(new Vector4(1f, 0.32f, 0.18f, sanguine * 0.55f));
        }
        if (Entity.Properties.ObjectId is "Raid Court Memory" or "Raid Ice Crystal")
        {
            vertex.SetSpriteTint(new Vector4(0.42f, 0.7f, 1f, 0.48f));
        }
        if (Entity.Properties.ObjectId == "Raid Archmage Echo")
        {
            vertex.SetSpriteTint(new Vector4(1f, 0.3f, 0.05f, 0.48f));
        }
        if (Entity.Properties.ObjectId == "Campaign Heated Boulder")
        {
            vertex.SetSpriteTint(new Vector4(1f, 0.28f, 0.06f, 0.58f));
        }
        // During a defeat, the flash depends on that encounter's elapsed time. Otherwise, the
        // Ascendant General in the Duel stage at 8% HP or less pulses between 0.25 and 0.9 with a
        // 240 ms period (for example, MaxHp 1000 and Hp 80 qualifies). The MaxHp > 0 check stops
        // an entity with zero MaxHp from matching 0 <= 0.
        var crisis = defeatingEight
            ? LegionEncounterState.DeathFlash(RaidEncounterState.DeathElapsed)
            : defeatingGeneral
                ? LegionEncounterState.DeathFlash(LegionEncounterState.DeathElapsedMs)
                : Entity.Properties.ObjectId == "Legion Ascendant General" &&
                  LegionEncounterState.Active &&
                  LegionEncounterState.Snapshot.Stage == "Duel" &&
                  Entity.MaxHp > 0 &&
                  Entity.Hp <= Entity.MaxHp * 0.08f
                    ? 0.25f + 0.65f *
                      (0.5f + 0.5f * MathF.Sin(
                          (float)Main.GameTime.TotalMs * MathF.PI * 2f / 240f))
                    : 0f;
        if (crisis > 0f)
        {
            vertex.SetSpriteTint(new Vector4(1f, 0.06f, 0.02f, crisis));
        }
        // These props, together with the interactive and seal props below, are labelled elsewhere
        // and never get the HP bar or effects.
        var cultistTrioProp = Entity.Properties.ObjectId is
            "Campaign Shore Cannon" or "Campaign Landing Root" or
            "Campaign Warrior Seal" or "Campaign Hunter Totem" or
            "Campaign Stone Column" or "Campaign Loose Board" or
            "Campaign Taut Thread" or "Campaign Large Acorn" or
            "Campaign Acorn Track" or "Campaign Hunter Seal" or
            "Campaign Mask Relief" or "Campaign Hanging Cocoon" or
            "Campaign Heated Boulder" or "Campaign Broken Boulder" or
            "Campaign Cracked Column" or "Campaign Lab Right Seal" or
            "Campaign Coin Trail" or "Campaign Cart Brake" or
            "Campaign Cart Track" or "Campaign Warrior Totem" or
            "Campaign Lab Left Seal" or "Campaign Boulder" or
            "Campaign Ruins Loose Plate" or "Campaign Ocean Shell Right" or
            "Campaign Lab West Regulator" or "Campaign Lab East Regulator" or
            "Campaign Ocean Shell Left";
        // The main sprite is added before its thread, ritual and rune sprites, so those extras
        // come after it in the list.
        targets.Add(vertex);
        DrawSilkAnchor(drawPosition, targets);
        DrawCultistRitual(drawPosition, targets);
        DrawCultistRune(drawPosition, targets);
        var usesObjectLabel = cultistTrioProp ||
            CampaignTrioPresentation.IsInteractiveProp(Entity) ||
            Entity.Properties.ObjectId is "Campaign Crescent Seal" or
            "Campaign Cross Seal";
        if (usesObjectLabel)
        {
            return;
        }
        const float offset = 0.1f;
        // Static, cinematic, defeated, lifted or partly faded entities skip the HP bar and
        // effects.
        if (Entity.Properties.Static || cinematicGeneral || defeatingEight || defeatingGeneral ||
            appearance.Lift > 0.2f || appearance.Opacity < 0.95f)
        {
            return;
        }
        // Requiring MaxHp != 0 also keeps the fill division below from dividing by zero.
        if (Entity.Properties.IsEnemy &&
            Entity.MaxHp != 0 &&
            !Entity.Properties.Container &&
            !Entity.Properties.ObjectId.StartsWith(
                "Campaign Eight Hadal Limb ", StringComparison.Ordinal))
        {
            // Multiplying by 1f first keeps the division in floating point, so 250 over 1000 gives
            // a fill of 0.25.
            _hpBar.SetFill(1f * Entity.Hp / Entity.MaxHp);
            _hpBar.Draw(offset, targets);
        }

        _effects.Draw(Entity.HeightOffset, targets);
    }

    /// <summary>
    /// Stacks thread sprites above the silk-bound boss every 0.7 units, from z 1.3 up to just below
    /// 6 minus BossLift. BossLift is not clamped here. At lift 0 this draws 7 sprites (1.3 to 5.5),
    /// at lift 4 only one, and at lift 4.7 or more none.
    /// </summary>
    private void DrawSilkAnchor(
        Vector3 position, List<VertexObject> targets)
    {
        var snapshot = RaidEncounterState.Snapshot;
        if (!RaidEncounterState.Active || !snapshot.SilkThread ||
            snapshot.BossId != Entity.ObjectId)
        {
            return;
        }
        var silk = Main.Atlas.GetAtlasData("lofiEnvironment2", 164)
            .ToVector4(false);
        var data = Extra.Data;
        data.Y += 0.0001f;
        for (var z = 1.3f; z < 6f - snapshot.BossLift; z += .7f)
        {
            targets.Add(new VertexObject(
                position + new Vector3(0, 0, z), silk,
                new Vector4(.85f, .85f, 0, -.425f),
                new Vector4(0, 1, 1, -1), data, Color.Black));
        }
    }

    /// <summary>
    /// Draws a dimmed dotted trail from the actor's ritual point to this entity at z 0.03, but only
    /// for distances from 1 to 24. The first dot starts at 0.4 plus a phase that cycles from 0 to
    /// 1.2 every 900 ms, which makes the dots march toward the entity.
    /// </summary>
    private void DrawCultistRitual(
        Vector3 position, List<VertexObject> targets)
    {
        var snapshot = RaidEncounterState.Snapshot;
        if (!RaidEncounterState.Active || !snapshot.Campaign ||
            snapshot.Name is not ("Cultist Hideout" or "Sanguine Catacombs"))
        {
            return;
        }
        // The first actor matching this entity with a non-empty ritual mark is used, or null when
        // none matches.
        var actor = Array.Find(snapshot.Actors, a => a.Id == Entity.ObjectId && a.RitualMark.Length > 0);
        // If any lookup from the mark id to a displayable texture fails, nothing is drawn.
        if (actor == null ||
            !ObjectLibrary.IdToObjectType.TryGetValue(actor.RitualMark, out var ritualType) ||
            !ObjectLibrary.TypeToTextureData.TryGetValue(ritualType, out var ritualTexture) ||
            !TextureHelper.TryGetDisplayTexture(ritualTexture, out var atlas))
        {
            return;
        }
        var start = new Vector3(actor.RitualX, actor.RitualY, .03f);
        var end = new Vector3(position.X, position.Y, .03f);
        var length = (end - start).Length;
        if (length < 1 || length > 24)
        {
            return;
        }
        // The length is at least 1 here, so the division is defined. For a length of 5 at phase 0,
        // the dots fall at 0.4, 1.6, 2.8 and 4.0.
        var direction = (end - start) / length;
        var data = Extra.Data;
        data.W *= .45f;
        var phase = Environment.TickCount64 % 900 / 900f * 1.2f;
        for (var distance = .4f + phase; distance < length - .5f; distance += 1.2f)
        {
            targets.Add(new VertexObject(
                start + direction * distance, atlas.ToVector4(false),
                new Vector4(.55f, .55f, 0, -.275f),
                new Vector4(0, 1, 1, -1), data, Color.Black));
        }
    }

    /// <summary>
    /// Returns offsets for a role's rune. Argus gives two crossing diagonals and Dirge gives the
    /// eight points of a square outline. Gaius, Basaran and Malus give polygon points on radius 0.9
    /// starting at angle -π/2, and roles with fewer than 6 stops also get edge midpoints: Gaius has
    /// 10 points, Basaran 6 and Malus 12. Any other role returns an empty array.
    /// </summary>
    public static Vector2[] CultistRunePoints(string role)
    {
        if (role == "Argus")
        {
            return [new(-.65f,-.65f),new(-.33f,-.33f),new(.33f,.33f),new(.65f,.65f),new(-.65f,.65f),new(-.33f,.33f),new(.33f,-.33f),new(.65f,-.65f)];
        }
        if (role == "Dirge")
        {
            return [new(-.65f,-.65f),new(0,-.65f),new(.65f,-.65f),new(.65f,0),new(.65f,.65f),new(0,.65f),new(-.65f,.65f),new(-.65f,0)];
        }
        var stops = role == "Gaius" ? 5 : role == "Basaran" ? 3 : role == "Malus" ? 12 : 0;
        if (stops == 0)
        {
            return [];
        }
        var points = new List<Vector2>();
        var radius = .9f;
        for (var index = 0; index < stops; index++)
        {
            var angle = (float)-Math.PI / 2 + index * MathF.PI * 2 / stops;
            var point = new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            points.Add(point);
            if (stops < 6)
            {
                var next = (float)-Math.PI / 2 + (index + 1) * MathF.PI * 2 / stops;
                var nextPoint = new Vector2(MathF.Cos(next) * radius, MathF.Sin(next) * radius);
                points.Add((point + nextPoint) / 2);
            }
        }
        return points.ToArray();
    }

    private void DrawCultistRune(
        Vector3 position, List<VertexObject> targets)
    {
        var objectId = Entity.Properties.ObjectId;
        // The role is the text after either prefix, so "Campaign Eight Cult Seal Gaius" gives
        // "Gaius". An id with neither prefix gives an empty role and draws nothing.
        var role = objectId.StartsWith("Campaign Eight Cult Mark ", StringComparison.Ordinal)
            ? objectId["Campaign Eight Cult Mark ".Length..]
            : objectId.StartsWith("Campaign Eight Cult Seal ", StringComparison.Ordinal)
                ? objectId["Campaign Eight Cult Seal ".Length..]
                : "";
        if (role.Length == 0)
        {
            return;
        }
        var data = Extra.Data;
        data.W *= .8f;
        // Each point adds a small copy of the entity's own sprite at 0.38 scale, at 80% of its
        // alpha, just above the ground around the entity.
        foreach (var offset in CultistRunePoints(role))
        {
            targets.Add(new VertexObject(
                position + new Vector3(offset.X, offset.Y, .025f), UV,
                new Vector4(.38f, .38f, 0, -.19f),
                new Vector4(0, 1, 1, -1), data, Color.Black));
        }
    }
}
