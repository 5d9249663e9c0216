/*
 * Builds a left-anchored row made of an optional square icon followed by a white outlined label,
 * and keeps the two laid out. The constructor picks the icon through CreateIcon from the title
 * text. LayoutContent then places both children and sizes the container. It runs again after
 * SetText and after each font change, because the label's measured size can change. When a
 * positive maximum width is set, the whole row is scaled down uniformly; the text is not wrapped
 * or cut.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Core.Attributes;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using System;

namespace RenlaLio.Ui.Components.Elements;

public sealed class IconTitle : Container
{
    readonly SimpleText _label;
    readonly Sprite _icon;
    readonly int _maxWidth;
    readonly int _gap;

    public IconTitle(string text, int fontSize = 40, int maxWidth = 0, string iconTitle = null)
    {
        _maxWidth = maxWidth;
        // Spacing grows with the font but never drops below 8 px; for example, fontSize 40 gives
        // 40 / 3 = 13.
        _gap = Math.Max(8, fontSize / 3);
        SetAnchor(UiAnchor.Left);
        // Only an empty string suppresses the icon; a null iconTitle still creates one, keyed on
        // the label text instead.
        if (iconTitle != "") {
            // Icon size snaps to three steps: 48 px from font size 48 up, 32 px from 28 up,
            // otherwise 24 px, so font size 40 gets a 32 px icon.
            int size = fontSize >= 48 ? 48 : fontSize >= 28 ? 32 : 24;
            _icon = AddChild(CreateIcon(iconTitle ?? text, size));
        }
        _label = AddChild(new SimpleText(new()
        {
            Text = text,
            FontSize = fontSize,
            FontType = FontType.MyriadPro,
            Color = 0xFFFFFF,
            OutlineThickness = 1,
        }));
        LayoutContent();
        AddEventListener(Event.FontChanged, () => LayoutContent());
    }

    public void SetText(string text)
    {
        _label.SetText(text);
        LayoutContent();
    }

    void LayoutContent()
    {
        // Scale is reset first so each layout starts from full size and an earlier shrink is not
        // carried over.
        Scale = OpenTK.Mathematics.Vector2.One;
        int contentHeight = Math.Max(_icon?.Height ?? 0, _label.Height);
        _label.X = _icon == null ? 0 : _icon.Width + _gap;
        // Both children are centered in the taller of the two; a 32 px icon beside a 20 px label
        // puts the label at Y = 6.
        _label.Y = (contentHeight - _label.Height) / 2;
        if (_icon != null) _icon.Y = (contentHeight - _icon.Height) / 2;
        var contentWidth = _label.X + _label.Width;
        Resize(contentWidth, contentHeight);
        // Shrinks proportionally when too wide: content 400 px wide with a 300 px limit gives a
        // scale of 0.75. A maxWidth of 0 disables this.
        if (_maxWidth > 0 && contentWidth > _maxWidth)
            Scale = new OpenTK.Mathematics.Vector2((float)_maxWidth / contentWidth);
    }

    static Sprite CreateIcon(string title, int size)
    {
        var key = title.Trim().ToUpperInvariant();
        // These two titles use the expedition key's game texture when that object type is known;
        // otherwise they fall through and get the default stat icon below.
        if ((key == "KEY SHOP" || key == "THE KEYPER") &&
            RenlaLio.Assets.Libraries.ObjectLibrary.IdToObjectType.TryGetValue("Frontier Camps Expedition Key", out var expeditionKey))
        {
            return new ObjectRect(new()
            {
                Texture = RenlaLio.Utils.TextureHelper.FromGameAtlas(expeditionKey),
                Width = size,
                Height = size,
                OutlineEnabled = true,
                OutlineThickness = 1,
                GlowEnabled = false
            });
        }

        
        if (key == "NOTIFICATION CENTER")
            return RenlaLio.Game.Components.Notifications.NotificationVisuals.Letter(0, 0, size);
        
        // A station sprite from the game atlas takes precedence: titles such as VAULT also appear
        // in the UI lookup below, but that entry is ignored whenever sprite is non-null.
        var sprite = key switch
        {
            "ANVIL" => "anvilStation",
            "FORGE" => "forgeStation",
            "ENCHANTING TABLE" => "enchantingTableStation",
            "POTION STORAGE" => "potionStorageStation",
            "VAULT" => "vaultChestStation",
            "GIFT CHEST" => "giftChestStation",
            _ => null
        };
        var lookup = key switch
        {
            "SKILL TREE" => "Inventory/TreeIcon",
            "EXALTATIONS" => "Hud/Exaltations",
            "BATTLE PASS" => "Hud/BattlePass",
            "DAILY LOGIN CALENDAR" or "CALENDAR" => "Hud/Calendar",
            "BESTIARY" or "ENCOUNTER CODEX" => "Hud/Wiki",
            "ASCENDENCY" => "Inventory/TalismanIcon",
            "MARKET" => "Currency/Gold",
            "TRADE" => "Players/Trade",
            "SELECT SERVER" => "Guild/Nexus",
            "GUILD" => "Guild/People",
            "CRATE VAULT" or "CRATES" or "VAULT" => "Inventory/BagIcon",
            "GIFT CHEST" => "Inventory/BackpackIcon",
            "POTION STORAGE" => "Inventory/FilterPlaceholderUsable",
            "ANVIL" or "FORGE" => "Currency/Scrap",
            "ENCHANTING TABLE" => "Inventory/RuneIcon",
            "ACHIEVEMENTS" or "LEGENDS" => "CharacterList/StarYellow",
            "SETTINGS" or "OPTIONS" => "Guild/Settings",
            "LOG IN" or "VERIFY ACCOUNT" => "Guild/Lock",
            "CHANGE NICKNAME" => "Players/Whisper",
            "YOUR CHARACTERS" or "CREATE ACCOUNT" or "CREATE CHARACTER"
                or "ACCOUNT" or "CHARACTER DETAILS" => "Guild/People",
            _ => "Inventory/StatIcon"
        };
        return new ObjectRect(new()
        {
            Texture = sprite == null
                ? RenlaLio.Utils.TextureHelper.FromUiAtlas(lookup)
                : RenlaLio.Utils.TextureHelper.FromGameAtlas(sprite),
            Width = size,
            Height = size,
            OutlineEnabled = true,
            OutlineThickness = 1,
            GlowEnabled = false,
        });
    }
}
