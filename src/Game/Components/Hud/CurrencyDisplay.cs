/*
 * Builds four bold, right-aligned numbers, each with an icon, stacked 32 pixels apart in the order
 * Fame, Scrap, Material, Gold. The numbers are refreshed on every EnterFrame event. Gold is read
 * from the player's Credits, Fame from the player, and Scrap and Material from the forge state,
 * whose status is requested each frame while connected. Every value is cached, so a label's text
 * and position change only when its number differs from the last one shown.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Game;
using RenlaLio.Networking;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Hud;

/// <summary>
/// HUD panel showing Gold, Fame, Scrap and Material.
/// </summary>
public sealed class CurrencyDisplay : Sprite
{
    /// <summary>
    /// Overall panel size, presumably used by callers to lay the panel out.
    /// </summary>
    public const int DisplayWidth = 138;
    public const int DisplayHeight = 128;

    private const int IconX = 106;
    private const int TextIconGap = 6;
    private const int IconSize = 24;
    private const int FontSize = 24;
    /// <summary>
    /// Evaluates to 100, so the MiddleRight-anchored numbers end 6 pixels before the icons at X
    /// 106.
    /// </summary>
    private const int TextRightX = IconX - TextIconGap;

    private readonly SimpleText _gold;
    private readonly SimpleText _fame;
    private readonly SimpleText _scrap;
    private readonly SimpleText _material;

    /// <summary>
    /// Starting at int.MinValue forces every label to be written on the first frame with a player,
    /// unless a value really is int.MinValue.
    /// </summary>
    private int _lastGold = int.MinValue;
    private int _lastFame = int.MinValue;
    private int _lastScrap = int.MinValue;
    private int _lastMaterial = int.MinValue;

    public CurrencyDisplay()
    {
        _fame = new SimpleText(new TextConfig
        {
            Text = "0",
            FontSize = FontSize,
            FontType = FontType.Bold,
            X = TextRightX,
            Y = 12,
            Color = 0xFFFFFF,
            OutlineThickness = 3f,
            Anchor = UiAnchor.MiddleRight
        });
        AddChild(_fame);
        // Each icon top sits 11 pixels above its text's middle Y, for example 12 gives 1 and 44
        // gives 33, so a 24-pixel icon roughly centers on its number.
        AddUiCurrencyIcon("Currency/Fame", 1);

        _scrap = new SimpleText(new TextConfig
        {
            Text = "0",
            FontSize = FontSize,
            FontType = FontType.Bold,
            X = TextRightX,
            Y = 44,
            Color = 0xFFFFFF,
            OutlineThickness = 3f,
            Anchor = UiAnchor.MiddleRight
        });
        AddChild(_scrap);
        AddUiCurrencyIcon("Currency/Scrap", 33);

        _material = new SimpleText(new TextConfig
        {
            Text = "0",
            FontSize = FontSize,
            FontType = FontType.Bold,
            X = TextRightX,
            Y = 76,
            Color = 0xFFFFFF,
            OutlineThickness = 3f,
            Anchor = UiAnchor.MiddleRight
        });
        AddChild(_material);
        AddUiCurrencyIcon("Currency/Material", 65);

        _gold = new SimpleText(new TextConfig
        {
            Text = "0",
            FontSize = FontSize,
            FontType = FontType.Bold,
            X = TextRightX,
            Y = 108,
            Color = 0xFFFFFF,
            OutlineThickness = 3f,
            Anchor = UiAnchor.MiddleRight
        });
        AddChild(_gold);
        AddUiCurrencyIcon("Currency/Gold", 97);

        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter);
    }

    private void AddUiCurrencyIcon(string atlasName, int y)
    {
        // Twelve black copies form the outline. Copies 2 pixels away along an axis use alpha 0.2,
        // diagonal copies 0.32 and adjacent copies 0.65, so the outline darkens toward the icon.
        var tex = TextureHelper.FromUiAtlas(atlasName);
        // Black outline: offset copies around the icon.
        foreach (var (dx, dy, alpha) in new (int, int, float)[]
        {
            (-2, 0, 0.2f), (2, 0, 0.2f), (0, -2, 0.2f), (0, 2, 0.2f),
            (-1, -1, 0.32f), (1, -1, 0.32f), (-1, 1, 0.32f), (1, 1, 0.32f),
            (-1, 0, 0.65f), (1, 0, 0.65f), (0, -1, 0.65f), (0, 1, 0.65f)
        })
        {
            var shadow = new ObjectRect(new ObjectRectConfig
            {
                Texture = tex,
                X = IconX + dx,
                Y = y + dy,
                Width = IconSize,
                Height = IconSize,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            ((Sprite)shadow).ColorTransformation = new ColorTransform(0f, 0f, 0f, alpha, 0, 0, 0, 0);
            ((Sprite)shadow).SetColorSecondary(0, 0f);
            AddChild(shadow);
        }

        // Color icon on top.
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = tex,
            X = IconX,
            Y = y,
            Width = IconSize,
            Height = IconSize,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        // Added after all twelve copies, so the colored icon is the last child of its group.
        AddChild(icon);
    }

    private void OnFrameEnter()
    {
        var player = Map.LocalPlayer;
        if (player is null)
            return;
        // The forge status request runs before Scrap and Material are read, and only while the
        // client is connected.
        if (Client.State == ConnectionState.Connected)
            Forge.ForgeState.RequestStatusOnce();

        if (player.Credits != _lastGold)
        {
            _lastGold = player.Credits;
            _gold.SetText(_lastGold.ToString());
            AlignCurrency(_gold);
        }
        if (player.Fame != _lastFame)
        {
            _lastFame = player.Fame;
            _fame.SetText(_lastFame.ToString());
            AlignCurrency(_fame);
        }
        if (Forge.ForgeState.Scrap != _lastScrap)
        {
            _lastScrap = Forge.ForgeState.Scrap;
            _scrap.SetText(_lastScrap.ToString());
            AlignCurrency(_scrap);
        }
        if (Forge.ForgeState.Material != _lastMaterial)
        {
            _lastMaterial = Forge.ForgeState.Material;
            _material.SetText(_lastMaterial.ToString());
            AlignCurrency(_material);
        }
    }

    /// <summary>
    /// Puts X back at TextRightX after each text change, keeping each number's right edge at 100.
    /// </summary>
    private static void AlignCurrency(SimpleText text)
    {
        ((Sprite)text).X = TextRightX;
    }
}
