/*
 * Each frame this overlay reads the raid encounter snapshot and redraws its text fields and
 * letterbox bars from it. The EnterFrame listener drives Update, and Resize must be called with
 * the screen size, because the on-screen test and all layout use the stored size, which starts at
 * 1280 by 720. Update hides everything while a legion encounter or a full-screen UI is up. During
 * cinematics it shows only the bars and returns before laying out the text.
 * While a fight runs it also marks each hazard on the ground.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;
using RenlaLio.Game.Objects;
using RenlaLio.ParticleEffects;
using RenlaLio.Ui.Chat;
using System;

namespace RenlaLio.Game.Components;

public sealed class RaidEncounterLayer : Sprite
{
    private readonly Sprite _cinema;
    private readonly SimpleText _hint;
    private readonly ColorRect _top;
    private readonly ColorRect _bottom;
    private readonly SimpleText _objective;
    private readonly SimpleText _progress;
    private readonly SimpleText _phase;
    private int _width = 1280, _height = 720;
    public RaidEncounterLayer()
    {
        MouseEnabled = false;
        _hint = AddChild(Text(17, 0xE9DCBE));
        _cinema = AddChild(new Sprite { MouseEnabled = false });
        _top = _cinema.AddChild(new ColorRect(new() { Width = 1280, Height = 90, Color = 0 }));
        _bottom = _cinema.AddChild(new ColorRect(new() { Width = 1280, Height = 90, Color = 0 }));
        _objective = AddChild(Text(18, 0xFFFFFF));
        _progress = AddChild(Text(16, 0xD7BBF2));
        _phase = AddChild(Text(20, 0xFFE0A3));
        AddEventListener(Event.EnterFrame, (Action)Update);
    }
    public void Resize(int width, int height)
    {
        _width = width;
        _height = height;
        // Each band is an eighth of the height, at least 1 px; at 720 high that gives 90 px, the
        // size the constructor uses.
        var band = Math.Max(1, height / 8);
        _top.Resize(width, band);
        _bottom.Resize(width, band);
        // The top band keeps Y 0, and the bottom band sits flush with the bottom edge.
        _bottom.Y = height - band;
    }
    private void Update()
    {
        RaidSoundtrack.Update();
        Visible = RaidEncounterState.Active && !LegionEncounterState.Active && !(Map.GameSprite?.IsFullScreenUiOpen ?? false);
        if (!Visible) return;
        var s = RaidEncounterState.Snapshot;
        // Speech is queued only when the boss is in the map, its lifted position projects inside
        // the stored screen size, and Take returns a non-empty line.
        if (Map.Entities.TryGetValue(s.BossId, out var boss) && Map.IsWorldPositionCurrentlyVisible(boss.Position.X, boss.Position.Y) && Camera.WorldToScreen(new(boss.Position.X, boss.Position.Y, s.BossLift), out var screen) && screen.X >= 0 && screen.X < _width && screen.Y >= 0 && screen.Y < _height && BossEntranceSpeech.Take(s, boss.ObjectId, boss.Properties.ObjectId) is { Length: > 0 } line)
            ChatLayer.QueueSpeech(new(boss, line, null));
        _cinema.Visible = (RaidEncounterState.IsIntro || RaidEncounterState.IsDeath) && !LegionEncounterState.Active;
        _cinema.Alpha = RaidEncounterState.CinematicBlend;
        _progress.Visible = _objective.Visible = !_cinema.Visible && !s.Standalone && s.Stage is "Lobby" or "Explore" or "Victory";
        _phase.Visible = false;
        var finalBoss = s.Stage == "Boss" || s.Stage?.StartsWith("Final ", StringComparison.Ordinal) == true;
        _hint.Visible = !_cinema.Visible && (s.Stage is "Lobby" or "Explore" or "Victory" || finalBoss && s.Oxygen >= 0);
        // Priority runs from oxygen during a final boss with non-negative Oxygen, to the lobby
        // commands with the departure countdown clamped at zero, to the Mechanic text.
        Set(_hint, finalBoss && s.Oxygen >= 0 ? $"Oxygen {s.Oxygen}%" : s.Stage is "Lobby" && !s.Standalone ? $"NORMAL / HARD: /raid normal or /raid hard   |   /raid start   |   {Math.Max(0, (s.DepartureInMs - RaidEncounterState.Age) / 1000)}s" : s.Mechanic);
        Center(_hint, _height - 100, 300);
        if (finalBoss)
            foreach (var hazard in s.Hazards)
                DrawHazard(hazard, RaidEncounterState.Age);
        if (_cinema.Visible) return;
        Set(_objective, s.Objective);
        Set(_progress, $"{s.Name}   {s.Room}/{s.Rooms}{(s.HardMode ? "   HARD" : "   NORMAL")}");
        Set(_phase, s.Stage == "Boss" ? s.Phase + (s.Wards > 0 ? $"  ({s.Wards} remaining)" : "") : s.Stage == "Victory" ? s.Phase : "");
        _progress.X = _objective.X = 20;
        _progress.Y = 112;
        _objective.Y = 137;
        Fit(_progress, Math.Max(140, _width - 300));
        Fit(_objective, Math.Max(140, _width - 300));
        Center(_phase, _height - 72, 280);
    }
    /// <summary>
    /// Marks a hazard on the ground for this frame, from its warning until it ends, where its
    /// geometry stands at the snapshot's age: each edge a ring that grows out while the hazard is
    /// being drawn, red faded in from black over the warning.
    /// </summary>
    private static void DrawHazard(RaidEncounterState.Hazard hazard, int age)
    {
        float warning = age >= hazard.StartsInMs ? 1 : hazard.WarningProgress(age);
        if (warning <= 0 || age > hazard.EndsInMs) return;
        var (x, y, _, radius, innerRadius, _) = hazard.GeometryAt(age);
        float drawn = hazard.DrawingMs > 0 ? hazard.DrawingProgress(age) : 1;
        uint color = (uint)(255 * warning) << 16 | (uint)(48 * warning) << 8 | (uint)(48 * warning);
        var center = new Vector2(x, y);
        new AbilityVisualEffect(AbilityVisualKind.Trap, center, center, color, radius * drawn).Update(0, 0);
        if (innerRadius > 0) new AbilityVisualEffect(AbilityVisualKind.Trap, center, center, color, innerRadius * drawn).Update(0, 0);
    }
    /// <summary>
    /// Skips SetText when the text is unchanged, so the same string is not set again every frame.
    /// </summary>
    private static void Set(SimpleText text, string value) { if (text.Text != value) text.SetText(value); }
    private void Center(SimpleText text, int y, int margin)
    {
        Fit(text, Math.Max(100, _width - margin));
        // Uses the scaled width: a 1280 screen and 800 px text at scale 1 give X 240.
        text.X = (int)((_width - text.Width * text.Scale.X) / 2);
        text.Y = y;
    }
    /// <summary>
    /// Only shrinks: 1200 px text fitted to 980 gets a scale of about 0.82. The Max guard keeps
    /// empty text from dividing by zero.
    /// </summary>
    private static void Fit(SimpleText text, int width) => text.Scale = new(Math.Min(1, width / (float)Math.Max(1, text.Width)));
    private static SimpleText Text(int size, uint color) => new(new() { Text = "", FontSize = size, FontType = FontType.OpenSans, Color = color, OutlineColor = 0, OutlineThickness = 2 }) { MouseEnabled = false };
}
