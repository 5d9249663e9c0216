/*
 * Builds the screen shown after a character dies, laid out in a fixed 1280x720 design space and
 * rescaled to the window. The constructor plays a sound and reads the stored DeathData and
 * AccountData, falling back to placeholder text wherever a value is missing. It then adds the
 * header text, fame bar, portrait, lifetime summary and two navigation buttons. Every element goes
 * through AddScaled, which attaches it and records its design coordinates so that OnResize can
 * scale it and centre the whole layout in the window. Both navigation paths clear DeathData from
 * GlobalData before fading to the next screen. DeathActionButton is a nine-slice button that
 * changes tint on hover and runs its callback on a left release that follows a left press.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets;
using RenlaLio.AppEngine;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Scrollbars;
using RenlaLio.Utils;
using Alloy.UiLib.Data;
using RenlaLio.Assets.Libraries;

namespace RenlaLio.Screens;

public class DeathScreen : TitleScreenBase
{
    /// <summary>
    /// Each entry pairs a sprite with its position in 1280x720 design units, not current pixels;
    /// OnResize recomputes the real position from these values every time.
    /// </summary>
    private readonly List<(Sprite Element, int BaseX, int BaseY)> _scaledElements = new();
    /// <summary>
    /// Set by the first Characters click so that later clicks, while the character list request is
    /// still pending, start no second request or listener.
    /// </summary>
    private bool _charactersRequested;

    public DeathScreen() : base(ScreenType.Other)
    {
        Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("death_screen"));

        // A placeholder record is used when none is stored, so the rest of the constructor always
        // works on a non-null value.
        var death = GlobalData.Get<DeathData>() ?? new DeathData(0, 0, "Unknown");
        var account = GlobalData.Get<AccountData>();
        var characterName = account?.Name;
        if (string.IsNullOrWhiteSpace(characterName))
            characterName = "Unknown";
        var className = GetClassName(death.ObjectType);

        const int CenterX = 640;
        // A null Summary makes the lifted comparison false, as does a DiedAt of 0, and in both
        // cases the current local time is shown instead; any positive value is read as Unix
        // seconds and converted to local time.
        var diedAt = death.Summary?.DiedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(death.Summary.DiedAt).LocalDateTime : DateTime.Now;
        // The invariant culture keeps the month name in English on any machine locale; the format
        // gives the full month name, the day without a leading zero and a four-digit year.
        var date = diedAt.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);

        AddOverlay();
        AddText("You died!", CenterX, 16, 42, 0xE53935, UiAnchor.N, FontType.Bold, 2f);
        AddText($"{date} | Killed by {FormatKiller(death.KilledBy)}", CenterX, 68, 22, 0xFFFFFF, UiAnchor.N, FontType.Bold, 3f);
        AddText($"{characterName}, Level {death.Level} {className}", CenterX, 102, 23, 0xFFFFFF, UiAnchor.N, FontType.Bold, 3f);
        // TotalFame from the summary is preferred, and BaseFame is used only when there is no
        // Summary at all.
        AddFameBar(CenterX, 142, death.Summary?.TotalFame ?? death.BaseFame);
        // Elements are laid out around CenterX = 640, the horizontal centre of the 1280-wide design
        // space; CenterX - 480 gives x = 160.
        AddCharacterPortrait(death, CenterX - 480, 176);
        AddScaled(new LifetimeSummaryView(death.Summary, 960, 380) { X = CenterX - 480, Y = 224 }, CenterX - 480, 224);
        AddScaled(new TitleMenuButton("Characters", 260, 48, 24, OpenCharacters, true, UiAnchor.Center) { X = CenterX - 290, Y = 632 }, CenterX - 290, 632);
        AddScaled(new TitleMenuButton("Legends", 260, 48, 24, OpenLegends, true, UiAnchor.Center) { X = CenterX + 30, Y = 632 }, CenterX + 30, 632);
    }

    /// <summary>
    /// The design area is scaled by Stage.FitScale and centred in the window. For example, a
    /// 1920x1200 window with a scale of 1.5 gives offsetX = 0 and offsetY = (1200 - 1080) / 2 = 60,
    /// so an element at design (160, 176) lands at (240, 324).
    /// </summary>
    protected override void OnResize(ResizeEvent args)
    {
        base.OnResize(args);
        var scale = Stage.FitScale;
        var offsetX = MathF.Round((args.Width - (1280 * scale.X)) / 2f);
        var offsetY = MathF.Round((args.Height - (720 * scale.Y)) / 2f);
        foreach (var (element, baseX, baseY) in _scaledElements)
        {
            element.Scale = scale;
            // The X and Y axes use their own scale components, so a non-uniform FitScale still
            // maps each axis correctly.
            element.X = (int)offsetX + (int)MathF.Round(baseX * scale.X);
            element.Y = (int)offsetY + (int)MathF.Round(baseY * scale.Y);
        }
    }

    private void AddOverlay()
    {
        AddScaled(new ColorRect(new ColorRectConfig
        {
            X = 0,
            Y = 0,
            Width = 1280,
            Height = 720,
            Color = 0x000000,
            Alpha = 0.62f
        }), 0, 0);
    }

    private void AddCharacterPortrait(DeathData death, int x, int y)
    {
        // An object type of 0 is replaced by a fixed fallback type so the portrait still gets a
        // texture to load.
        ushort objectType = death.ObjectType == 0 ? (ushort)0x096 : death.ObjectType;
        // The game atlas texture is the default, and it is replaced only when the object library
        // has texture data for the type and that data resolves to a display texture.
        var portrait = Utils.TextureHelper.FromGameAtlas(objectType);
        if (ObjectLibrary.TypeToTextureData.TryGetValue(objectType, out var portraitTexture) &&
            Utils.TextureHelper.TryGetDisplayTexture(portraitTexture, out var portraitAtlas))
            portrait = Utils.TextureHelper.Create(portraitAtlas, TextureType.Sprite, true);

        AddScaled(new ObjectRect(new ObjectRectConfig
        {
            Texture = portrait,
            Width = 112,
            Height = 112,
            Anchor = UiAnchor.Center,
            OutlineEnabled = true,
            GlowEnabled = false,
            OutlineThickness = 1,
            X = x,
            Y = y
        }), x, y);
    }

    private void AddFameBar(int centerX, int y, uint totalFame)
    {
        // The bar is 720 wide and centred on centerX: with centerX = 640 it spans x = 280 to 1000.
        var x = centerX - 360;
        AddScaled(new ColorRect(new ColorRectConfig
        {
            X = x,
            Y = y,
            Width = 720,
            Height = 66,
            Color = 0x252525,
            Alpha = 0.93f
        }), x, y);
        AddText("Total Fame Earned", x + 24, y + 18, 26, 0xFFFFFF, UiAnchor.NW, FontType.Bold, 3);
        // "N0" formats with group separators and no decimals in the current culture, for example
        // 12345 becomes "12,345" in English. The NE anchor at x + 638 puts the number's right edge
        // just left of the fame icon at x + 652.
        AddText(totalFame.ToString("N0"), x + 720 - 82, y + 18, 26, 0xFFFFFF, UiAnchor.NE, FontType.Bold, 2);
        AddScaled(new ObjectRect(new ObjectRectConfig
        {
            Texture = RenlaLio.Utils.TextureHelper.FromUiAtlas("Currency/Fame"),
            Width = 35,
            Height = 35,
            Anchor = UiAnchor.NW,
            X = x + 720 - 68,
            Y = y + 15,
            OutlineEnabled = false,
            GlowEnabled = false
        }), x + 720 - 68, y + 15);
    }

    private void AddDownArrow(int centerX, int y)
    {
        // Three white bars 9 units tall, 60, 40 and 20 wide and each centred on centerX, stack
        // into a stepped arrow shape pointing down.
        AddScaled(new ColorRect(new ColorRectConfig { X = centerX - 30, Y = y, Width = 60, Height = 9, Color = 0xFFFFFF, Alpha = 1f }), centerX - 30, y);
        AddScaled(new ColorRect(new ColorRectConfig { X = centerX - 20, Y = y + 9, Width = 40, Height = 9, Color = 0xFFFFFF, Alpha = 1f }), centerX - 20, y + 9);
        AddScaled(new ColorRect(new ColorRectConfig { X = centerX - 10, Y = y + 18, Width = 20, Height = 9, Color = 0xFFFFFF, Alpha = 1f }), centerX - 10, y + 18);
    }

    private void AddButton(string text, int centerX, int y, int width, int height, uint color, uint hoverColor, uint borderColor, Action onClick)
    {
        var button = new DeathActionButton(text, width, height, color, hoverColor, borderColor, onClick)
        {
            X = centerX,
            Y = y
        };
        // With the N anchor, centerX is the button's horizontal centre and y is its top edge.
        button.SetAnchor(UiAnchor.N);
        AddScaled(button, centerX, y);
    }

    private SimpleText AddText(string text, int x, int y, int size, uint color, UiAnchor anchor, FontType fontType, float outline)
    {
        var label = new SimpleText(new TextConfig
        {
            Text = text,
            FontSize = size,
            FontType = fontType,
            Color = color,
            OutlineThickness = outline,
            Anchor = anchor,
            X = x,
            Y = y
        });
        AddScaled(label, x, y);
        return label;
    }

    /// <summary>
    /// Any element that is meant to follow window resizes must be added here and not with AddChild
    /// alone, or OnResize will never scale or move it.
    /// </summary>
    private void AddScaled(Sprite element, int x, int y)
    {
        AddChild(element);
        _scaledElements.Add((element, x, y));
    }

    /// <summary>
    /// A null, empty or whitespace-only killer name is shown as "Unknown".
    /// </summary>
    private static string FormatKiller(string? killedBy)
    {
        if (!string.IsNullOrWhiteSpace(killedBy))
            return killedBy;
        return "Unknown";
    }

    /// <summary>
    /// The object library's display name is used when it has one. Otherwise a nonzero type is shown
    /// as four uppercase hex digits, for example 0x30E gives "Class 0x030E", and 0 gives "Unknown
    /// Class".
    /// </summary>
    private static string GetClassName(ushort objectType)
    {
        if (objectType != 0 && ObjectLibrary.TypeToObjectProps.TryGetValue(objectType, out var props) && !string.IsNullOrWhiteSpace(props.DisplayName))
            return props.DisplayName;
        return objectType == 0 ? "Unknown Class" : $"Class 0x{objectType:X4}";
    }

    private void OpenCharacters()
    {
        if (_charactersRequested)
            return;
        _charactersRequested = true;
        // DeathData is removed only once the request has finished. Success leads to the character
        // list, and any other task state falls back to the title screen.
        AddEventListener(AppRequests.GetCharList(), state =>
        {
            GlobalData.Remove<DeathData>();
            Screen destination = state == TaskState.Success
                ? new CharacterListScreen()
                : new TitleScreen();
            ScreenManager.FadeToScreen(destination);
        });
    }

    /// <summary>
    /// Unlike OpenCharacters this needs no request, so it clears DeathData and fades away at once,
    /// with no guard against repeated clicks.
    /// </summary>
    private void OpenLegends()
    {
        GlobalData.Remove<DeathData>();
        ScreenManager.FadeToScreen(new LegendsTitleScreen());
    }
}

internal sealed class DeathActionButton : Sprite
{
    private readonly NineSliceImage _background;
    private readonly uint _color;
    private readonly uint _hoverColor;
    /// <summary>
    /// Records that a left press landed on this button, so that a release alone does not count as a
    /// click.
    /// </summary>
    private bool _leftDown;

    public DeathActionButton(string text, int width, int height, uint color, uint hoverColor, uint borderColor, Action onClick)
    {
        _color = color;
        _hoverColor = hoverColor;

        MouseEnabled = true;
        _background = new NineSliceImage("Button", width, height, corner: 4, sliceScale: 2.5f);
        _background.SetTint(color);
        AddChild(_background);

        AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = width / 2,
            Y = height / 2,
            FontSize = 24,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 2f,
            Anchor = UiAnchor.Center
        }));

        // Hover swaps between the two stored tints, and leaving restores the base colour.
        AddEventListener(MouseEvent.MouseOver, () => _background.SetTint(_hoverColor), false);
        AddEventListener(MouseEvent.MouseOut, () => _background.SetTint(_color), false);
        AddEventListener(MouseEvent.LeftDown, () => _leftDown = true, false);
        // The callback runs only when the press flag is set, and the flag is cleared after every
        // release, so each press gives at most one click.
        AddEventListener(MouseEvent.LeftUp, () =>
        {
            if (_leftDown)
            {
                SoundUtils.PlayButtonClick();
                onClick?.Invoke();
            }
            _leftDown = false;
        }, false);
    }
}
