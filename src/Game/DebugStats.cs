/*
 * A small debug readout in the top-right corner: frames per second and the world's object, shot,
 * particle and vertex counts. F3 shows and hides it; it starts hidden.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Platform;
using RenlaLio.Rendering;

namespace RenlaLio.Game;

/// <summary>
/// Counts frames against elapsed game time and turns each window of at least one second into a
/// frame rate. When visible, it redraws the readout each frame at the stage's right edge. The F3
/// listener lives on the stage, so it is added on AddedToStage and removed from the stored stage on
/// removal.
/// </summary>
public sealed class DebugStats : Sprite
{
    private readonly SimpleText _text;
    private Stage _stage;
    private double _windowMs;
    private int _frames;
    private int _fps;

    public DebugStats()
    {
        MouseEnabled = false;
        Visible = false;
        _text = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 12,
            Color = 0xC8C8C8,
            OutlineThickness = 1,
            Anchor = UiAnchor.TopRight
        }));
        AddEventListener(Event.EnterFrame, OnFrame);
        AddEventListener(Event.AddedToStage, () =>
        {
            _stage = Stage;
            _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        });
        AddEventListener(Event.RemovedFromStage, () =>
        {
            _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
            _stage = null;
        });
    }

    private void OnKeyDown(KeyboardEvent e)
    {
        if (e.Key == Key.F3) Visible = !Visible;
    }

    private void OnFrame()
    {
        _frames++;
        _windowMs += Main.GameTime.ElapsedMs;
        if (_windowMs >= 1000)
        {
            // For example, 60 frames over 1004 ms gives 60 × 1000 / 1004 ≈ 59.76, which rounds to
            // 60.
            _fps = (int)Math.Round(_frames * 1000 / _windowMs);
            _frames = 0;
            _windowMs = 0;
        }

        // Counting goes on while hidden, so the rate is already current when F3 shows it.
        if (!Visible) return;
        // With the top-right anchor, the text ends 8 pixels from the right edge, using 1280 as the
        // width when there is no stage.
        X = (int)(_stage?.StageWidth ?? 1280) - 8;
        Y = 8;
        _text.SetText($"FPS {_fps}  Objects {Map.Entities.Count}  Shots {Map.Projectiles.Count}  " +
                      $"Particles {Map.Particles.Count}  Vertices {Map.Vertices.Count}  Tiles {Render.Models.Count}");
    }
}
