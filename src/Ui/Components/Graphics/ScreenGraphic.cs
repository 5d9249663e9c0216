/*
 * Draws a full-screen background from two stacked layers whose position can follow the mouse. In
 * splash mode it also cross-fades between the menu background textures on a fixed timer. It tints
 * both layers with a slow ambient colour cycle and adds a dark shade whose opacity follows that
 * cycle. All motion runs in an enter-frame handler and a stage mouse-move listener, which are
 * registered when the graphic is added to the stage and removed when it is taken off.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using Alloy.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Ui.Components.Graphics;

public sealed class ScreenGraphic : UiElement
{
    /// <summary>
    /// Each step lasts 6.5 s: 5 s held, then a 1.5 s cross-fade, so hold plus transition fills the
    /// step exactly.
    /// </summary>
    private const double FrameStepMs = 6_500;
    private const double FrameHoldMs = 5_000;
    private const double FrameTransitionMs = 1_500;

    private static readonly TextureType[] AnimationSequence =
    {
        TextureType.MenuBackground1,
        TextureType.MenuBackground2
    };

    /// <summary>
    /// Layer 0 shows the current texture and layer 1 fades the next one in over it. With depth 0,
    /// UpdateParallax never moves either layer away from its base position.
    /// </summary>
    private readonly ParallaxLayer[] _layers =
    {
        new(TextureType.MenuBackground, 1672, 941, 0.0f, BackgroundFit.Cover, 1.04f, -40, 12),
        new(TextureType.MenuBackground, 1672, 941, 0.0f, BackgroundFit.Cover, 1.04f, -40, 12)
    };

    private readonly bool _animated;
    private readonly ColorRect? _shade;
    private Vector2 _mouse;
    /// <summary>
    /// Starting at -1 means the first animated frame always assigns both textures.
    /// </summary>
    private int _frameIndex = -1;

    public ScreenGraphic(bool splash = false)
    {
        _animated = splash;

        foreach (var layer in _layers)
            AddChild(layer);

        // The upper layer starts transparent; outside splash mode nothing changes its alpha, so
        // only layer 0 is seen.
        _layers[1].Alpha = 0;

        if (_animated)
        {
            _shade = AddChild(new ColorRect(new ColorRectConfig
            {
                Width = 1280,
                Height = 720,
                Color = 0x000000,
                Alpha = 0.26f
            }));
        }
    }

    protected override void OnAddedToStage()
    {
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        Stage.AddEventListener(MouseEvent.MouseMove, OnMouseMove);
        // The pointer starts at stage centre, which maps to 0.5 on both axes and gives no offset
        // until the mouse moves.
        _mouse = new Vector2(Stage.StageWidth / 2f, Stage.StageHeight / 2f);
    }

    protected override void OnRemovedFromStage()
    {
        RemoveEventListener(Event.EnterFrame, OnFrameEnter);
        Stage.RemoveEventListener(MouseEvent.MouseMove, OnMouseMove);
    }

    protected override void OnResize(ResizeEvent args)
    {
        foreach (var layer in _layers)
            layer.Resize(args.Width, args.Height);

        _shade?.Resize(args.Width, args.Height);
    }

    private void OnMouseMove(MouseEvent args)
    {
        _mouse = new Vector2((float)args.Coords.X, (float)args.Coords.Y);
    }

    private void OnFrameEnter()
    {
        if (_animated)
        {
            var time = Stage.GameTime.TotalMs;
            // e.g. at 14,000 ms: 14000 / 6500 truncates to 2, and 2 % 2 = 0, so MenuBackground1 is
            // at the bottom and MenuBackground2 is on top.
            var frameIndex = (int)(time / FrameStepMs) % AnimationSequence.Length;

            // Textures change only on a new step. By then the cycle position has restarted and
            // layer 1's alpha is 0, while layer 0 takes the texture that was just fully shown, so
            // the swap is invisible.
            if (frameIndex != _frameIndex)
            {
                _frameIndex = frameIndex;
                _layers[0].SetTexture(AnimationSequence[frameIndex]);
                _layers[1].SetTexture(AnimationSequence[(frameIndex + 1) % AnimationSequence.Length]);
            }

            var cyclePosition = time % FrameStepMs;
            // The value stays 0 during the hold and rises linearly to 1 over the transition; e.g.
            // 5,750 ms into a step gives 0.5, which the cosine ease maps to alpha 0.5.
            var transition = Math.Clamp((cyclePosition - FrameHoldMs) / FrameTransitionMs, 0.0, 1.0);
            _layers[1].Alpha = (float)(0.5 - Math.Cos(transition * Math.PI) * 0.5);

            // Eases from 0 to 1 and back over 6.4 s. It raises every channel multiplier and lowers
            // the shade from 0.36 to 0.20.
            var ambientCycle = (float)(0.5 - Math.Cos((time / 3_200.0) * Math.PI) * 0.5);
            var ambientColor = new ColorTransform(0.94f + ambientCycle * 0.14f, 0.78f + ambientCycle * 0.17f, 0.78f + ambientCycle * 0.14f, 1f);
            foreach (var layer in _layers)
                layer.ColorTransformation = ambientColor;

            if (_shade != null)
                _shade.Alpha = 0.36f - ambientCycle * 0.16f;
        }

        // The pointer becomes a clamped 0..1 fraction of the stage, with a zero-size stage
        // guarded. This runs in both modes.
        var horizontal = Stage.StageWidth <= 0 ? 0f : Math.Clamp(_mouse.X / Stage.StageWidth, 0f, 1f);
        var vertical = Stage.StageHeight <= 0 ? 0f : Math.Clamp(_mouse.Y / Stage.StageHeight, 0f, 1f);

        foreach (var layer in _layers)
            layer.UpdateParallax(horizontal, vertical);
    }
}

/// <summary>
/// A textured quad scaled to fit or cover the screen, placed around a centred base and shifted by
/// up to its overhang times depth.
/// </summary>
internal sealed class ParallaxLayer : UiElement
{
    private readonly int _textureWidth;
    private readonly int _textureHeight;
    private readonly float _depth;
    private readonly BackgroundFit _fit;
    private readonly float _scaleMultiplier;
    private readonly int _offsetX;
    private readonly int _offsetY;
    private int _screenWidth;
    private int _screenHeight;
    private int _drawWidth;
    private int _drawHeight;
    private int _baseX;
    private int _baseY;
    private int _xAmplitude;
    private int _yAmplitude;

    public ParallaxLayer(TextureType textureType, int textureWidth, int textureHeight, float depth, BackgroundFit fit = BackgroundFit.Cover, float scaleMultiplier = 1f, int offsetX = 0, int offsetY = 0)
    {
        TextureId = textureType;
        _textureWidth = textureWidth;
        _textureHeight = textureHeight;
        _depth = depth;
        _fit = fit;
        _scaleMultiplier = scaleMultiplier;
        _offsetX = offsetX;
        _offsetY = offsetY;
        Alpha = 1f;

        VertexData = new Alloy.UiLib.Rendering.VertexUi[4];
        Indices = new ushort[] { 0, 1, 2, 0, 2, 3 };
        FillData(1, 1);
    }

    public void Resize(int screenWidth, int screenHeight)
    {
        _screenWidth = screenWidth;
        _screenHeight = screenHeight;
        Layout();
    }

    private void Layout()
    {
        if (_screenWidth <= 0 || _screenHeight <= 0)
            return;

        // Cover takes the larger ratio so both axes are filled, and Contain takes the smaller.
        // e.g. at 1280x720 with 1672x941, cover is 0.7656 and 1.04 times that is 0.7962. The
        // overscan needed for offset (-40, 12) is 1360/1672 = 0.8134, so that wins and gives a
        // draw size of 1360x765 at base (-80, -10).
        var coverScale = Math.Max(_screenWidth / (float)_textureWidth, _screenHeight / (float)_textureHeight);
        var containScale = Math.Min(_screenWidth / (float)_textureWidth, _screenHeight / (float)_textureHeight);
        var fitScale = _fit == BackgroundFit.Contain ? containScale : coverScale;
        var overscanScale = Math.Max((_screenWidth + Math.Abs(_offsetX) * 2) / (float)_textureWidth, (_screenHeight + Math.Abs(_offsetY) * 2) / (float)_textureHeight);
        var scale = Math.Max(fitScale * _scaleMultiplier, overscanScale);
        _drawWidth = Math.Max(1, (int)MathF.Round(_textureWidth * scale));
        _drawHeight = Math.Max(1, (int)MathF.Round(_textureHeight * scale));
        _baseX = (_screenWidth - _drawWidth) / 2 + _offsetX;
        _baseY = (_screenHeight - _drawHeight) / 2 + _offsetY;
        // Only Cover layers can drift, by half the overhang on each axis (40 and 22 in the example
        // above); Contain layers never drift.
        _xAmplitude = _fit == BackgroundFit.Cover ? Math.Max(0, (_drawWidth - _screenWidth) / 2) : 0;
        _yAmplitude = _fit == BackgroundFit.Cover ? Math.Max(0, (_drawHeight - _screenHeight) / 2) : 0;

        FillData(_drawWidth, _drawHeight);
        // Places the layer at the neutral pointer position until the next UpdateParallax call.
        UpdateParallax(0.5f, 0.5f);
    }

    public void UpdateParallax(float mouseX, float mouseY)
    {
        if (_screenWidth <= 0 || _screenHeight <= 0)
            return;

        // Maps 0..1 to -1..1, so the full amplitude times depth is reached only at the stage
        // edges.
        var offsetX = (mouseX - 0.5f) * 2f * _xAmplitude * _depth;
        var offsetY = (mouseY - 0.5f) * 2f * _yAmplitude * _depth;
        X = _baseX + (int)MathF.Round(offsetX);
        Y = _baseY + (int)MathF.Round(offsetY);
    }

    public void SetTexture(TextureType textureType) => TextureId = textureType;

    /// <summary>
    /// Quad corners are in pixels with UVs 0..1, drawn as triangles 0-1-2 and 0-2-3. The
    /// constructor fills a 1x1 quad until Layout knows the screen size.
    /// </summary>
    private void FillData(int width, int height)
    {
        VertexData[0] = new Alloy.UiLib.Rendering.VertexUi(new Vector2(0f, height), new Vector2(0f, 1f));
        VertexData[1] = new Alloy.UiLib.Rendering.VertexUi(new Vector2(0f, 0f), new Vector2(0f, 0f));
        VertexData[2] = new Alloy.UiLib.Rendering.VertexUi(new Vector2(width, 0f), new Vector2(1f, 0f));
        VertexData[3] = new Alloy.UiLib.Rendering.VertexUi(new Vector2(width, height), new Vector2(1f, 1f));
        SetGraphicsBuffer();
    }
}
