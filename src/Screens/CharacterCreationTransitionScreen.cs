/*
 * Plays a short timed reveal of the chosen class's portrait, title, subtitle and progress bar,
 * then fades to the game screen. The constructor builds every element on one surface laid out at
 * 1280x720 and leaves the animated ones hidden or at zero size. Each Update adds the elapsed time,
 * derives all alphas, sizes and the portrait frame from it, and starts the fade once when the time
 * runs out. OnResize scales and centres the surface to the window.
 */
using System;
using Alloy.Common;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets.Libraries;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Screens.Components.CharacterSelection;
using OpenTK.Mathematics;

namespace RenlaLio.Screens;
public sealed class CharacterCreationTransitionScreen : Screen
{
    /// <summary>
    /// Length of the interlude in ms; progress runs from 0 to 1 over it, then the fade to the game
    /// begins.
    /// </summary>
    private const double LaunchDelayMs = 760;
    private const int LayoutWidth = 1280;
    private const int LayoutHeight = 720;

    private readonly Sprite _surface = new();
    private readonly ushort _classType;
    private readonly ColorRect _shade;
    private readonly ColorRect _leftBeam;
    private readonly ColorRect _rightBeam;
    private readonly ColorRect _progress;
    private readonly ObjectRect _portrait;
    private readonly SimpleText _title;
    private readonly SimpleText _subtitle;
    private double _elapsedMs;
    private bool _launchStarted;
    private int _lastFrame = -1;

    public CharacterCreationTransitionScreen(ushort classType)
    {
        _classType = classType;
        // Kept outside _surface so it is not scaled; OnResize stretches it to the full window.
        _shade = AddChild(new ColorRect(new ColorRectConfig
        {
            Width = LayoutWidth,
            Height = LayoutHeight,
            Color = 0x00000000,
            MouseEnabled = true
        }));

        AddChild(_surface);

        const int centerX = LayoutWidth / 2;
        const int portraitY = 324;
        _ = _surface.AddChild(new ColorRect(new ColorRectConfig
        {
            X = centerX,
            Y = portraitY,
            Width = 174,
            Height = 174,
            Color = 0x0024262C,
            Anchor = UiAnchor.Center
        })).Alpha = 0.96f;

        _ = _surface.AddChild(new ColorRect(new ColorRectConfig
        {
            X = centerX,
            Y = portraitY - 87,
            Width = 174,
            Height = 4,
            Color = 0x00E53935,
            Anchor = UiAnchor.TopCenter
        }));

        // Beams start 102 px either side of centre, just past the backdrop's half-width of 87, at
        // zero width until Update grows them.
        _leftBeam = _surface.AddChild(new ColorRect(new ColorRectConfig
        {
            X = centerX - 102,
            Y = portraitY,
            Width = 0,
            Height = 3,
            Color = 0x00E53935,
            Anchor = UiAnchor.TopRight
        }));

        _rightBeam = _surface.AddChild(new ColorRect(new ColorRectConfig
        {
            X = centerX + 102,
            Y = portraitY,
            Width = 0,
            Height = 3,
            Color = 0x00E53935
        }));

        _portrait = _surface.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = ClassPortraitTexture.Get(classType),
            X = centerX,
            Y = portraitY,
            Width = 128,
            Height = 128,
            Anchor = UiAnchor.Center,
            OutlineEnabled = true,
            GlowEnabled = true,
            OutlineThickness = 1
        }));
        // These start values equal what Update gives at zero elapsed time.
        _portrait.Alpha = 0;
        _portrait.Scale = new Vector2(0.72f);

        // Unknown class types fall back to the word character.
        var className = ObjectLibrary.TypeToObjectProps.TryGetValue(classType, out var props)
            ? props.DisplayName
            : "character";

        _title = _surface.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Creating {className}",
            X = centerX,
            Y = portraitY + 122,
            FontSize = 32,
            FontType = FontType.TitleBold,
            Color = 0x00FFFFFF,
            OutlineThickness = 3,
            Anchor = UiAnchor.Center
        }));
        _title.Alpha = 0;

        _subtitle = _surface.AddChild(new SimpleText(new TextConfig
        {
            Text = "Preparing your journey...",
            X = centerX,
            Y = portraitY + 166,
            FontSize = 17,
            FontType = FontType.TitleBold,
            Color = 0x00AEB1B8,
            OutlineThickness = 2,
            Anchor = UiAnchor.Center
        }));
        _subtitle.Alpha = 0;

        _ = _surface.AddChild(new ColorRect(new ColorRectConfig
        {
            X = centerX - 170,
            Y = portraitY + 199,
            Width = 340,
            Height = 6,
            Color = 0x00292B30
        }));

        _progress = _surface.AddChild(new ColorRect(new ColorRectConfig
        {
            X = centerX - 170,
            Y = portraitY + 199,
            Width = 1,
            Height = 6,
            Color = 0x00E53935
        }));

    }

    public override void Update(GameTime gameTime)
    {
        _elapsedMs += gameTime.ElapsedMs;
        var progress = Math.Clamp(_elapsedMs / LaunchDelayMs, 0, 1);
        // Quarter-sine ease that completes at progress 1/2.4, about 317 ms; at 190 ms progress is
        // 0.25, the sine argument is 0.6, and reveal is about 0.81.
        var reveal = (float)Math.Sin(Math.Min(1, progress * 2.4) * Math.PI / 2);
        // Swings the portrait scale by 3.5% either way, one cycle about every 534 ms.
        var pulse = 1 + 0.035f * (float)Math.Sin(_elapsedMs / 85.0);
        _portrait.Alpha = reveal;
        _portrait.Scale = new Vector2((0.72f + reveal * 0.28f) * pulse);
        // The title is fully shown by about 238 ms; the subtitle appears near 70 ms and holds at
        // 0.82 from about 301 ms.
        _title.Alpha = Math.Clamp((float)(progress * 3.2), 0f, 1f);
        _subtitle.Alpha = Math.Clamp((float)(progress * 2.7 - 0.25), 0f, 0.82f);
        var beamLength = (int)Math.Round(210 * reveal);
        _leftBeam.Resize(beamLength, 3);
        _rightBeam.Resize(beamLength, 3);
        _progress.Resize(Math.Max(1, (int)Math.Round(340 * progress)), 6);
        // Alternates 1 and 2 every 160 ms: at 200 ms, 1.25 % 2 gives frame 2. _lastFrame starting
        // at -1 forces the first swap, and later swaps happen only when the frame changes.
        var frame = 1 + (int)((_elapsedMs / 160.0) % 2);
        if (frame != _lastFrame)
        {
            _portrait.ChangeTexture(ClassPortraitTexture.Get(_classType, frame));
            _lastFrame = frame;
        }

        // The flag lets the fade start just once, even if Update is called again after progress
        // reaches 1.
        if (progress < 1 || _launchStarted)
        {
            return;
        }

        _launchStarted = true;
        ScreenManager.FadeToScreen(new GameScreen(), Easing.InOut, 760);
    }

    protected override void OnResize(ResizeEvent args)
    {
        _shade.Resize(args.Width, args.Height);
        // A uniform scale keeps the aspect ratio: 1920x1200 gives min(1.5, 1.67) = 1.5, leaving
        // 120 px of height, so Y becomes 60; the 0.1 floor keeps the surface from collapsing.
        var scale = Math.Max(0.1f, Math.Min(args.Width / (float)LayoutWidth, args.Height / (float)LayoutHeight));
        _surface.Scale = new Vector2(scale);
        _surface.X = (int)MathF.Round((args.Width - LayoutWidth * scale) / 2.0f);
        _surface.Y = (int)MathF.Round((args.Height - LayoutHeight * scale) / 2.0f);
    }
}
