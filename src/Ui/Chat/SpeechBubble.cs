/*
 * Builds a chat bubble sprite: the text sits inside layered rounded panels and a downward tail,
 * all drawn from plain rectangles, and the text is revealed gradually by limiting how many of its
 * primitives are drawn. The constructor measures the text, builds the shape and precomputes a
 * glyph count for each character position. Once the bubble is on stage, each frame advances its
 * age, reveals more glyphs with a throttled tick sound, and places it over the owner's projected
 * screen position, clamped to the screen. It removes itself when its lifetime runs out, when the
 * owner leaves the map or when the owner is a dying boss; leaving the stage unsubscribes it and
 * retires it from ChatLayer.
 */
using Alloy.Common;
using Alloy.UiLib;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.State;
using RenlaLio.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Ui.Chat;

/// <summary>
/// Entrance switches the bubble to the larger cinematic font, the wider wrap width and
/// screen-height-based scaling.
/// </summary>
public record struct SpeechData(Entity Owner, string Text, string Recipient, bool Entrance = false);

public sealed class SpeechBubble : Sprite
{
    private readonly Entity? _owner;
    private readonly bool _entrance;
    private readonly SimpleText _text;
    private readonly DialogueReveal _reveal;
    /// <summary>
    /// Entry i counts the drawable glyphs among the first i characters; newlines and characters the
    /// font lacks add nothing, so a count of visible characters maps to a glyph count.
    /// </summary>
    private readonly int[] _prefixGlyphs;
    /// <summary>
    /// The primitive count of the fully drawn text, used as the upper bound for the partial reveal.
    /// </summary>
    private readonly int _fullPrimCount;
    private double _age, _nextTickAt;
    private int _visibleCharacters;
    private double _lifetime = 5000;

    public SpeechBubble(SpeechData data)
    {
        _owner   = data.Owner;
        _entrance = data.Entrance;
        MouseEnabled      = false;
        // Font size and wrap width are fixed here, but OnFrameEnter checks the cinematic state
        // again on every frame for scaling and placement.
        bool cinematic    = _entrance || EncounterPresentation.IsCinematic;

        _text = new SimpleText(new TextConfig
        {
            Text       = data.Text ?? "",
            FontSize   = cinematic ? 18 : 15,
            FontFamily = FontFamilyType.Primary,
            FontType   = FontType.Regular,
            X          = 14, Y = 11, Color = 0x000000,
            MaxWidth   = cinematic ? 320 : 220,
        });

        // Padding is 14 + 14 across and 11 + 11 down, so a 100×20 text gives a 128×42 bubble.
        int bw = _text.Width + 28, bh = _text.Height + 22;
        // Later children draw over earlier ones: first the offset shadow and its tail, then the
        // border, the dark rim and the white fill, and finally the tail over the bottom edge.
        AddPanel(3, 4, bw, bh, 0x07090C);
        AddTail(bw / 2 + 3, bh + 4, 0x07090C, 0x07090C);
        AddPanel(0, 0, bw, bh, 0x1C1C1C);
        AddPanel(2, 2, bw - 4, bh - 4, 0x090B0F);
        AddPanel(3, 3, bw - 6, bh - 6, 0xFFFFFF);
        AddTail(bw / 2, bh, 0x1C1C1C, 0xFFFFFF);

        AddChild(_text);
        _reveal = new(_text.Text);
        // The bubble outlives the reveal by 1800 ms: a 4000 ms reveal gives 5800, while a 2000 ms
        // reveal keeps the 5000 default.
        _lifetime = Math.Max(_lifetime, _reveal.DurationMs + 1800);
        _prefixGlyphs = new int[_text.Text.Length + 1];
        var font = UiRender.GetFont(FontType.Regular, FontFamilyType.Primary);
        // For "a\nb" the table is [0, 1, 1, 2].
        for (int i = 0; i < _text.Text.Length; i++)
            _prefixGlyphs[i + 1] = _prefixGlyphs[i] + (_text.Text[i] is '\n' or '\r' || !font.Glyphs.ContainsKey(_text.Text[i]) ? 0 : 1);
        _fullPrimCount = _text.OverridePrimCount;
        // Reading the full count before zeroing it makes the bubble start empty, and the reveal
        // builds it back up.
        _text.OverridePrimCount = 0;
        SetAnchor(UiAnchor.Center);
        // Frame updates run only while the bubble is on stage.
        AddEventListener(Event.AddedToStage, () => AddEventListener(Event.EnterFrame, OnFrameEnter));
        AddEventListener(Event.RemovedFromStage, () => { RemoveEventListener(Event.EnterFrame, OnFrameEnter); ChatLayer.Retire(_owner!.ObjectId, this); });
    }

    /// <summary>
    /// Approximates a rounded rectangle with five bands: two rows stepping inward at the top, one
    /// full-width body and two mirrored rows at the bottom; the height must be at least 8.
    /// </summary>
    private void AddPanel(int x, int y, int width, int height, uint color)
    {
        AddBand(x + 4, y, width - 8, 2, color);
        AddBand(x + 2, y + 2, width - 4, 2, color);
        AddBand(x, y + 4, width, height - 8, color);
        AddBand(x + 2, y + height - 4, width - 4, 2, color);
        AddBand(x + 4, y + height - 2, width - 8, 2, color);
    }

    /// <summary>
    /// Draws a stepped, downward-pointing triangle. The fill bands start one pixel above the border
    /// bands, so they cover the panel's bottom border where the tail joins it.
    /// </summary>
    private void AddTail(int center, int y, uint border, uint fill)
    {
        AddBand(center - 7, y - 3, 14, 5, border);
        AddBand(center - 5, y + 2, 10, 4, border);
        AddBand(center - 3, y + 6, 6, 4, border);
        AddBand(center - 1, y + 10, 2, 2, border);
        AddBand(center - 5, y - 4, 10, 6, fill);
        AddBand(center - 3, y + 2, 6, 4, fill);
        AddBand(center - 1, y + 6, 2, 4, fill);
    }

    private void AddBand(int x, int y, int width, int height, uint color)
        => AddChild(new ColorRect(new() { X = x, Y = y, Width = width, Height = height, Color = color }));

    private void OnFrameEnter()
    {
        var time = Stage.GameTime;
        if (_owner is null) return;
        bool dyingBoss = (RaidEncounterState.DeathActive && RaidEncounterState.Snapshot.BossId == _owner.ObjectId)
            || (LegionEncounterState.DeathActive && LegionEncounterState.Snapshot.BossId == _owner.ObjectId);
        // A dying boss drops its bubble at once, without waiting for the lifetime to run out.
        if (dyingBoss) { (Parent as DisplayContainer)?.RemoveChild(this); return; }

        _age += time.ElapsedMs;
        UpdateReveal(_age);
        // The lifetime counts down by frame time, so an owner that is gone from Map.Entities
        // removes the bubble even before it expires.
        if ((_lifetime -= time.ElapsedMs) <= 0 || !Map.Entities.ContainsKey(_owner.ObjectId))
        {
            (Parent as DisplayContainer)?.RemoveChild(this);
            return;
        }

        bool chatCinematic = _entrance || EncounterPresentation.IsCinematic;
        // Cinematic scale is screen height / 720 clamped to 0.85–1; for example 600 px gives 0.83,
        // raised to 0.85, and 1080 px gives 1.5, capped at 1. Otherwise the bubble follows camera
        // zoom.
        Scale = new(chatCinematic ? Math.Clamp((int)Settings.ScreenHeight / 720f, 0.85f, 1f) : (float)Settings.CameraZoom);
        float raidLift = RaidEncounterState.Active && RaidEncounterState.Snapshot.BossId == _owner.ObjectId ? RaidEncounterState.Snapshot.BossLift : 0;
        raidLift += RaidEncounterState.ActorAppearance(_owner.ObjectId).Lift;
        // This assignment replaces the lift summed above instead of adding to it.
        if (_owner.Properties.ObjectId == "Legion Ascendant General" && LegionEncounterState.IsGeneralCinematic)
            raidLift = LegionEncounterState.GeneralLift;
        // The position below is still updated while the projection reports the point as not
        // visible.
        Visible = Camera.WorldToScreen(new Vector3(_owner.Position.X, _owner.Position.Y, raidLift), out var screen);
        float encounterBlend = Math.Max(LegionEncounterState.CinematicBlend, RaidEncounterState.CinematicBlend);
        // The body offset grows by up to 12% as the encounter cinematic blend reaches 1.
        float bodyPx = _owner.HeightOffset * 50f * (float)Settings.CameraZoom * (1f + 0.12f * encounterBlend);
        if (chatCinematic && _owner.RenderBaseType is { } renderer)
        {
            var scaleVector = renderer.Scale;
            bodyPx = (scaleVector.W - scaleVector.Y * 0.5f) * _owner.Size / 100f * 50f * (float)Settings.CameraZoom * (1f + 0.12f * encounterBlend);
        }
        // In cinematic mode the bubble stays out of the top and bottom eighth of the screen plus
        // 12 px; at 720 px that margin is 102. minY adds the bubble's own height.
        float half = Width / 2f, minY = (chatCinematic ? ((int)Settings.ScreenHeight / 8f) + 12 : 8) + Height, maxY = (int)Settings.ScreenHeight - (chatCinematic ? ((int)Settings.ScreenHeight / 8f) + 12 : 8);
        // Math.Max stops the upper bound from falling below the lower one when the bubble is wider
        // than the screen, since Math.Clamp throws if min exceeds max.
        X = (int)Math.Clamp(screen.X, half + 8, Math.Max(half + 8, (int)Settings.ScreenWidth - half - 8));
        Y = (int)Math.Clamp(screen.Y + bodyPx - 12, minY, Math.Max(minY, maxY));
    }

    private void UpdateReveal(double elapsed, bool playSound = true)
    {
        int visible = _reveal.VisibleCharacters(elapsed);
        // Each visible glyph accounts for two primitives, capped at the full count.
        _text.OverridePrimCount = Math.Min(_fullPrimCount, _prefixGlyphs[visible] * 2);
        // A tick plays only if the characters revealed since the last frame include audible ones,
        // and at most once every 90 ms.
        if (playSound && elapsed >= _nextTickAt && _reveal.HasAudibleCharacters(_visibleCharacters, visible))
        {
            SoundUtils.PlayDialogueTick();
            _nextTickAt = elapsed + 90;
        }
        _visibleCharacters = visible;
    }
}
