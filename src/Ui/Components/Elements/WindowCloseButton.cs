/*
 * Builds a square close control from child rectangles and a text glyph, then wires up mouse
 * listeners that change the glyph's opacity and, when the square has an opaque backdrop, its fill
 * color. The frame is made of thin tinted strips whose thickness scales with the size, and
 * embedded mode leaves out the top and right strips. A left click stops the event from going
 * further, plays the shared click sound and runs the supplied close action.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Utils;

namespace RenlaLio.Ui.Components.Elements;

/// <summary>
/// Square dialogue close affordance: a solid square of <see cref="WindowCloseButton.DefaultSize"/> pixels with
/// a tinted frame and a white X drawn in the UI font.
/// </summary>
public sealed class WindowCloseButton : Sprite
{
    public const int DefaultSize = 56;
    public const int FrameInset = 8;
    public int ButtonSize { get; }

    /// <param name="embedded">When true, the button blends INTO the titlebar instead of carrying its own backdrop. The
    /// frame is still drawn along the left, bottom and right edges only (the top edge belongs to the titlebar), and
    /// the fill is transparent.</param>
    /// <param name="backgroundVisible">Whether the square carries its own opaque backdrop. When false the fill is
    /// transparent; the frame and the X still carry the interaction states.</param>
    public WindowCloseButton(Action close, int size = DefaultSize, ColorTransform? frameTint = null, bool embedded = false,
        bool backgroundVisible = true)
    {
        ButtonSize = size;
        MouseEnabled = true;
        // The backdrop is mouse-enabled even when its alpha is zero, as it is in embedded or
        // backdrop-less mode.
        var background = AddChild(new ColorRect(new ColorRectConfig
        {
            Width = size, Height = size, Color = 0x363636, Alpha = embedded || !backgroundVisible ? 0f : 1f,
            MouseEnabled = true,
        }));
        var tint = frameTint ?? new ColorTransform(0.78f, 0.18f, 0.18f, 1f);
        // Frame thickness is the size divided by 24, rounded, but never below 2 pixels: the
        // default 56 gives round(2.33) = 2, and 96 gives 4.
        var t = Math.Max(2, (int)MathF.Round(size / 24f));
        // Each strip is white, so the shared tint transform alone decides its visible color.
        void Frame(int x, int y, int width, int height) => AddChild(new ColorRect(new ColorRectConfig
        {
            X = x, Y = y, Width = width, Height = height, Color = 0xFFFFFF,
        })).ColorTransformation = tint;
        Frame(0, 0, t, size);
        Frame(0, size - t, size, t);
        Frame(size - t, 0, t, size);
        if (!embedded) Frame(0, 0, size, t);

        // Close glyph: the UI font's X, centered on the drawn size.
        var label = AddChild(new SimpleText(new TextConfig
        {
            Text = "X", X = size / 2, Y = size / 2, FontSize = size * 0.62f, FontType = FontType.Bold,
            FontFamily = FontFamilyType.Arial, Color = 0xFFFFFF, Anchor = UiAnchor.CenterCenter,
        }));
        label.Alpha = 0.9f;

        // Hover recolors the backdrop only when it is opaque; otherwise only the glyph brightens
        // from 0.9 to full alpha.
        AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
        {
            label.Alpha = 1f;
            if (!embedded && backgroundVisible) background.SetColor(0x4A4A4A);
        });
        AddEventListener<MouseEvent>(MouseEvent.MouseOut, () =>
        {
            label.Alpha = 0.9f;
            if (!embedded && backgroundVisible) background.SetColor(0x363636);
        });
        // A press dims the glyph to 0.6 and a release restores it. Both stop immediate
        // propagation, so no other listener handles the press or release.
        AddEventListener<MouseEvent>(MouseEvent.LeftDown, args => { label.Alpha = 0.6f; args.StopImmediatePropagation(); });
        AddEventListener<MouseEvent>(MouseEvent.LeftUp, args => { label.Alpha = 1f; args.StopImmediatePropagation(); });
        AddEventListener<MouseEvent>(MouseEvent.LeftClick, args =>
        {
            args.StopImmediatePropagation();
            SoundUtils.PlayButtonClick();
            close?.Invoke();
        });
    }
}
