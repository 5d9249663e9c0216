/*
 * Builds a loading cover from an opaque black shade, a framed nine-slice panel, 84 small white
 * particles, and two centred texts: "Entering" and "Loading <name>" with cycling dots. Animate
 * takes elapsed milliseconds and advances a running clock that drives the dot count, the subtitle
 * pulse, and particle drift, wrap, size glow and alpha. OnResize stores the screen size that
 * particle positions are projected onto and re-centres the texts with the stage's fit scale.
 * Particles keep 0..1 coordinates, so a resize needs no per-particle work.
 */
using System;
using RenlaLio.Ui.Components.Elements;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Ui.Components.Graphics;

/// <summary>
/// World-entry loading screen: a framed dark cover with gently floating particles
/// and animated loading dots on top.
/// </summary>
public sealed class WorldLoadingOverlay : UiElement
{
    private const int FrameMargin = 8;
    private const int ParticleCount = 84;

    private readonly ColorRect _shade;
    private readonly Sprite _frameSurface;
    private readonly LoadingParticle[] _particles = new LoadingParticle[ParticleCount];
    private double _elapsedMs;

    private readonly SimpleText _title;
    private readonly SimpleText _subtitle;
    private string _worldName = "world";
    private string? _shownWorldName;
    private int _shownDots;
    private int _screenWidth = 1280;
    private int _screenHeight = 720;

    public WorldLoadingOverlay(string subtitle = "Loading world")
    {
        MouseEnabled = true;
        _shade = new ColorRect(new ColorRectConfig { Width = 1280, Height = 720, Color = 0x000000, Alpha = 1f, MouseEnabled = true });
        AddChild(_shade);

        _frameSurface = new Sprite { MouseEnabled = true };
        _frameSurface.AddChild(new NineSliceImage("Window/Frame",
            1280 - FrameMargin * 2, 720 - FrameMargin * 2, 48, 16, 16, 16, 16, 16, 16, false, 0, 0, false, 1, 2.5f)
        { X = FrameMargin, Y = FrameMargin, MouseEnabled = true });
        AddChild(_frameSurface);

        // A fixed seed gives the same particle layout, speeds and phases each time the overlay is
        // created.
        var random = new Random(90_210);
        for (var i = 0; i < _particles.Length; i++)
        {
            // Diameters range from 2 to 6 pixels. Animate replaces the dot's initial position and
            // alpha while the dot is visible.
            var diameter = 2 + random.Next(5);
            var dot = new ColorRect(new ColorRectConfig
            {
                X = random.Next(1280),
                Y = random.Next(720),
                Width = diameter,
                Height = diameter,
                Color = 0xFFFFFF,
                Alpha = 0.18f + random.NextSingle() * 0.55f
            });
            _particles[i] = new LoadingParticle
            {
                Dot = dot,
                X = random.NextSingle(),
                Y = random.NextSingle(),
                VelocityX = -0.012f + random.NextSingle() * 0.024f,
                VelocityY = -0.018f - random.NextSingle() * 0.028f,
                Size = diameter,
                DrawSize = diameter,
                Alpha = 0.16f + random.NextSingle() * 0.62f,
                Phase = random.NextSingle() * MathF.PI * 2f
            };
            AddChild(dot);
        }

        _title = new SimpleText(new TextConfig
        {
            Text = "Entering",
            X = 640, Y = 340,
            FontSize = 42,
            FontType = FontType.MetropolisBlack,
            Color = 0xFFFFFF,
            OutlineThickness = 3,
            Anchor = UiAnchor.Middle
        });
        AddChild(_title);

        // Backwards-compatible callers may still pass "Loading X", but the overlay layout
        // already adds that prefix, so it is stripped here.
        SetWorldName(subtitle.StartsWith("Loading ", StringComparison.OrdinalIgnoreCase)
            ? subtitle[8..]
            : subtitle);
        // The initial text shows one dot; Animate rewrites it.
        _subtitle = new SimpleText(new TextConfig
        {
            Text = $"Loading {_worldName}.",
            X = 640, Y = 394,
            FontSize = 18,
            FontType = FontType.MetropolisBlack,
            Color = 0xBDBDBD,
            OutlineThickness = 2,
            Anchor = UiAnchor.Middle
        });
        AddChild(_subtitle);
    }

    public void SetWorldName(string worldName)
    {
        // Blank names fall back to "world" and other names are trimmed. The change appears on the
        // next Animate call, which compares the name with the last one shown.
        _worldName = string.IsNullOrWhiteSpace(worldName) ? "world" : worldName.Trim();
    }

    public void Animate(double elapsedMs)
    {
        _elapsedMs += elapsedMs;
        var seconds = _elapsedMs / 1_000;

        // The count cycles through 1, 2 and 3 dots, changing about every 455 ms; e.g. at 1.0 s,
        // (int)2.2 = 2 and 2 % 3 = 2, which gives 3 dots.
        var shownDots = 1 + (int)(seconds * 2.2) % 3;
        _title.Alpha = 1f;
        // SetText runs only when the name or the dot count changes, not on every frame.
        if (_shownWorldName != _worldName || _shownDots != shownDots)
        {
            _shownWorldName = _worldName;
            _shownDots = shownDots;
            _subtitle.SetText($"Loading {_worldName}{new string('.', shownDots)}");
        }
        _subtitle.Alpha = 0.62f + 0.22f * (float)((Math.Sin(seconds * Math.PI * 2 + 1.1) + 1) * 0.5);

        // The average of the stage's fit scale on both axes, never below 0.75, scales particle
        // size and sway.
        var fitScale = Math.Max(0.75f, (Stage.FitScale.X + Stage.FitScale.Y) * 0.5f);
        for (var i = 0; i < _particles.Length; i++)
        {
            ref var particle = ref _particles[i];
            // Eye candy off hides every particle; reduced mode keeps every third one, 28 of 84.
            // Hidden particles also stop moving.
            particle.Dot.Visible = RenlaLio.State.Settings.EyeCandyParticles.Value &&
                   (!RenlaLio.State.Settings.ReducedParticles.Value || i % 3 == 0);
            if (!particle.Dot.Visible)
                continue;
            particle.X += particle.VelocityX * (float)(elapsedMs / 1_000d);
            particle.Y += particle.VelocityY * (float)(elapsedMs / 1_000d);
            // Positions wrap 2% beyond each edge, so a particle leaves just off-screen before
            // reappearing on the opposite side.
            if (particle.X < -0.02f) particle.X = 1.02f;
            if (particle.X > 1.02f) particle.X = -0.02f;
            if (particle.Y < -0.02f) particle.Y = 1.02f;
            if (particle.Y > 1.02f) particle.Y = -0.02f;

            var glow = (float)((Math.Sin(seconds * 1.8 + particle.Phase) + 1) * 0.5);
            // Glow adds up to 2 pixels before scaling; e.g. size 4 at glow 0.5 and fit scale 1
            // gives 5. Resize runs only when the truncated diameter changes.
            var diameter = Math.Max(1, (int)((particle.Size + glow * 2) * fitScale));
            if (particle.DrawSize != diameter)
            {
                particle.Dot.Resize(diameter, diameter);
                particle.DrawSize = diameter;
            }
            // Adds a ±12 pixel sine sway; subtracting half the diameter centres the dot on its
            // point.
            particle.Dot.X = (int)(particle.X * _screenWidth + Math.Sin(seconds * 0.9 + particle.Phase) * 12 * fitScale) - diameter / 2;
            particle.Dot.Y = (int)(particle.Y * _screenHeight) - diameter / 2;
            particle.Dot.Alpha = particle.Alpha * (0.48f + glow * 0.52f);
        }
    }

    protected override void OnResize(ResizeEvent args)
    {
        _screenWidth = args.Width;
        _screenHeight = args.Height;
        _shade.Resize(args.Width, args.Height);
        RenlaLio.Game.Components.Common.GameWindowStyle.LayoutCentered(_frameSurface, args.Width, args.Height);
        _title.Scale = _subtitle.Scale = Stage.FitScale;
        _title.X = args.Width / 2;
        // The texts sit 20 and 34 design pixels above and below centre, scaled by the vertical fit
        // scale.
        _title.Y = args.Height / 2 - (int)(20 * Stage.FitScale.Y);
        _subtitle.X = args.Width / 2;
        _subtitle.Y = args.Height / 2 + (int)(34 * Stage.FitScale.Y);
    }

    /// <summary>
    /// Animate updates entries through a ref, so changes land in the array rather than on a copy.
    /// </summary>
    private struct LoadingParticle
    {
        public ColorRect Dot;
        public float X, Y, VelocityX, VelocityY, Size, Alpha, Phase;
        public int DrawSize;
    }
}
