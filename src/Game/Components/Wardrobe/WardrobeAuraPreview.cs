/*
 * Renders a live aura preview around an avatar in three stacked layers: back aura visuals, the
 * avatar, then front aura visuals. Configure stores the encoded aura. Every frame, Update asks the
 * aura catalog for up to two sampled sprites at the current time and maps each one onto a
 * preallocated portrait rect in the layer the sample names. Sample positions and sizes are in tile
 * units and are converted to pixels with a per-tile scale before tinting and fading. Configure
 * hides everything at once when visuals are disabled or the aura is zero.
 */
using System;
using Alloy.Common.Structs;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Utils;
using global::Common.Game;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Wardrobe;

public sealed class WardrobeAuraPreview : Sprite
{
    public const int GlyphCount = 3840;
    public Sprite BackLayer { get; }
    public Sprite AvatarLayer { get; }
    public Sprite FrontLayer { get; }
    /// <summary>
    /// Reused every frame as the catalog's output buffer; its length caps the preview at two
    /// samples.
    /// </summary>
    private readonly AscendencyAuraSprite[] _samples = new AscendencyAuraSprite[2];
    /// <summary>
    /// Indexed [sample, layer]: layer 0 sits in BackLayer and layer 1 in FrontLayer, so each sample
    /// slot has a rect on both sides and only the matching one is shown.
    /// </summary>
    private readonly CharacterPortraitRect[,] _visuals = new CharacterPortraitRect[2, 2];
    private readonly float _pixelsPerTile;
    private int _encoded;

    public WardrobeAuraPreview(float pixelsPerTile = 70f)
    {
        // Falls back to 70 pixels per tile for non-finite or non-positive input.
        _pixelsPerTile = float.IsFinite(pixelsPerTile) && pixelsPerTile > 0 ? pixelsPerTile : 70f;
        MouseEnabled = false;
        BackLayer = AddChild(new Sprite());
        AvatarLayer = AddChild(new Sprite());
        FrontLayer = AddChild(new Sprite());
        for (int i = 0; i < 2; i++)
        for (int layer = 0; layer < 2; layer++)
        {
            // Rects use a 32x32 base size, which Update scales to each sample's canvas size.
            CharacterPortraitRect visual = new(32, 32) { Visible = false };
            visual.SetAnchor(UiAnchor.Center);
            _visuals[i, layer] = (layer == 0 ? BackLayer : FrontLayer).AddChild(visual);
        }
        AddEventListener(Event.EnterFrame, () => Update(Main.GetTime()));
    }

    public T AttachAvatar<T>(T avatar, int x, int y) where T : Sprite
    { avatar.X = x; avatar.Y = y; return AvatarLayer.AddChild(avatar); }

    public void Configure(int encodedAura, int auraColor)
    {
        _encoded = encodedAura;
        // Hiding here keeps stale visuals from lingering until the next frame.
        if (!AscendencyAuraCatalog.VisualsEnabled || encodedAura == 0) HideAll();
    }

    /// <summary>
    /// Elevation is subtracted from Y so raised samples draw higher. Example: X 0.5, Y 1 and
    /// Elevation 0.25 at 70 pixels per tile give (35, 52.5).
    /// </summary>
    public static Vector2 Project(in AscendencyAuraSprite sample, float pixelsPerTile)
        => new((sample.X) * pixelsPerTile, (sample.Y - sample.Elevation) * pixelsPerTile);
    public static Vector2 CanvasSize(in AscendencyAuraSprite sample, float pixelsPerTile)
        => new(sample.Width * pixelsPerTile, sample.Height * pixelsPerTile);
    public static ColorTransform Tint(uint rgb)
    { var c = AscendencyAuraVisuals.TintColor(rgb); return new ColorTransform(c.X, c.Y, c.Z, 1); }

    public void Update(double now)
    {
        if (!AscendencyAuraCatalog.VisualsEnabled) { HideAll(); return; }
        int count = AscendencyAuraCatalog.SampleSprites(
            _encoded, 0, now, _samples, AscendencyAuraDetail.Full);
        for (int i = 0; i < 2; i++)
        for (int layer = 0; layer < 2; layer++)
        {
            CharacterPortraitRect visual = _visuals[i, layer];
            // Empty slots get a default sample, which fails the test below and so hides its rect.
            AscendencyAuraSprite sample = i < count ? _samples[i] : default;
            AtlasData frame = default;
            // A rect is shown only if its slot was filled, the glyph resolves to an atlas frame,
            // the sample's layer matches this rect's layer and both sizes are positive.
            bool renderable = i < count
                && AscendencyAuraVisuals.TryGetGlyph(sample.Glyph, out frame)
                && layer == (sample.Layer == AscendencyAuraLayer.Front ? 1 : 0)
                && sample.Width > 0 && sample.Height > 0;
            // Each property is compared before it is written, so unchanged values are not
            // reassigned every frame.
            if (visual.Visible != renderable) visual.Visible = renderable;
            if (!renderable) continue;

            Vector2 point = Project(in sample, _pixelsPerTile);
            int x = (int)MathF.Round(point.X), y = (int)MathF.Round(point.Y);
            if (visual.X != x) visual.X = x;
            if (visual.Y != y) visual.Y = y;
            // Divides by the 32-pixel base size; a sample 1 by 0.5 tiles at 70 pixels per tile
            // scales to (2.1875, 1.09375).
            Vector2 scale = CanvasSize(in sample, _pixelsPerTile) / 32;
            if (visual.Scale != scale) visual.Scale = scale;
            visual.SetFrame(frame, sample.FlipX);
            visual.ColorTransformation = Tint(sample.Color);
            visual.Alpha = Math.Clamp(sample.Opacity, 0f, 1f);
        }
    }

    private void HideAll()
    {
        for (int i = 0; i < 2; i++)
        for (int layer = 0; layer < 2; layer++) _visuals[i, layer].Visible = false;
    }
}
