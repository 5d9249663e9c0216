/*
 * Builds a HUD strip with two parts: the local player's portrait, name, guild and star count on
 * the left, and three launcher buttons to their right. Player fields arrive through
 * Map.OnPlayerUpdate. The notification unread count is polled on every frame but is pushed to its
 * badge only when it changes. Clicking the character area toggles a dropdown built from the
 * CharacterListData held in GlobalData, and if that list is missing or empty it is requested
 * first. Picking a different character updates GlobalData.SelectedCharacterId and queues a text
 * packet carrying a switch command.
 */
using System;
using System.Linq;
using RenlaLio;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.AppEngine;
using RenlaLio.Data;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Notifications;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using TextureInfo = Alloy.UiLib.Data.TextureInfo;
using Alloy.UiLib.Extra;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Hud;

public sealed class CharacterDetails : Sprite
{
    /// <summary>
    /// Frame tints for the three button states. LeftDown sets the pressed tint, LeftUp goes back to
    /// the hover tint, and MouseOut goes back to this idle tint.
    /// </summary>
    private static readonly ColorTransform ButtonTint = new(0.56f, 0.56f, 0.56f);
    private static readonly ColorTransform ButtonHoverTint = new(0.72f, 0.72f, 0.72f);
    private static readonly ColorTransform ButtonPressedTint = new(0.42f, 0.42f, 0.42f);
    public const int PanelHeight = 48;
    public const int ButtonSize = 48;
    private const int ButtonGap = 4;
    public const int CharacterInfoWidth = 214;
    public const int LauncherStartX = 226;
    /// <summary>
    /// 48 * 3 + 4 * 2 = 152, which spans the three launcher buttons placed from LauncherStartX, so
    /// the strip ends at x = 226 + 152 = 378.
    /// </summary>
    public const int LauncherWidth = ButtonSize * 3 + ButtonGap * 2;
    private const int NameY = 18;
    private const int GuildY = 35;
    private const int CharacterRowHeight = 52;
    private const int DropdownWidth = 292;
    private const int DropdownHeaderHeight = 38;
    private readonly CharacterPortraitRect _skin;
    private readonly SimpleText _nameShadow;
    private readonly SimpleText _name;
    private readonly SimpleText _guildShadow;
    private readonly SimpleText _guild;
    private readonly SimpleText _starsText;
    private readonly ObjectRect _starsIcon;
    private readonly NotificationUnreadBadge _notificationBadge;
    /// <summary>
    /// Starts at -1 so the first RefreshNotificationBadge call sees a change and pushes the count,
    /// unless the count itself is -1.
    /// </summary>
    private int _lastUnreadCount = -1;
    /// <summary>
    /// Null while the dropdown is closed. ShowCharacterDropdown and HideCharacterDropdown keep it
    /// matched to the child actually on screen.
    /// </summary>
    private Sprite? _characterDropdown;

    public CharacterDetails()
    {
        _skin = new CharacterPortraitRect(36, 36)
        {
            Y = 6,
            X = 10
        };
        AddChild(_skin);

        // The name and guild are each drawn twice: a black copy one pixel right and down, then the
        // visible text on top. OnPlayerUpdate must set both copies or the shadow drifts out of
        // sync.
        _nameShadow = new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 24,
            FontType = FontType.Default_ExtraBold,
            X = 59,
            Y = NameY + 1,
            Color = 0x000000,
            OutlineThickness = 0,
            OutlineColor = 0x000000,
            Anchor = UiAnchor.Left
        });
        AddChild(_nameShadow);
        _name = new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 24,
            FontType = FontType.Default_ExtraBold,
            X = 58,
            Y = NameY,
            Color = 0xFFFFFF,
            OutlineThickness = 1,
            OutlineColor = 0x000000,
            Anchor = UiAnchor.Left
        });
        AddChild(_name);
        _guildShadow = new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 14,
            FontType = FontType.Default_Bold,
            X = 59,
            Y = GuildY + 1,
            Color = 0x000000,
            OutlineThickness = 0,
            OutlineColor = 0x000000,
            Anchor = UiAnchor.Left
        });
        AddChild(_guildShadow);
        _guild = new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 14,
            FontType = FontType.Default_Bold,
            X = 58,
            Y = GuildY,
            Color = 0xCFCFCF,
            OutlineThickness = 1,
            OutlineColor = 0x000000,
            Anchor = UiAnchor.Left
        });
        AddChild(_guild);
        _starsText = new SimpleText(new TextConfig
        {
            Text = "0",
            FontSize = 18,
            FontType = FontType.Default_Bold,
            X = 178,
            Y = 24,
            Color = 0xFFFFFF,
            OutlineThickness = 1,
            Anchor = UiAnchor.CenterRight
        });
        AddChild(_starsText);
        // Starts with the texture for zero stars; OnPlayerUpdate swaps it for the player's real
        // star count.
        _starsIcon = AddUiIcon(FameUtils.StarsToTextureLookup(0), 0, 182, 16, 19, 15);

        // The index picks the slot at x = 226 + index * 52, so the buttons sit at 226, 278 and
        // 330.
        AddLauncherButton(0, "Hud/Wiki", "", 0x000000, () => Map.GameSprite?.ToggleWiki());
        AddLauncherButton(1, "Hud/BattlePass", "", 0x000000, () => Map.GameSprite?.OpenSystemHub(SystemHubTab.BattlePass));
        // Empty atlas name plus a custom icon makes AddLauncherButton take its customIcon branch.
        // The badge is added to the returned button, so it sits at an offset from that button
        // rather than from the panel.
        Sprite notificationButton = AddLauncherButton(2, "", "",
            0xFFFFFF,
            () => Map.GameSprite?.ToggleNotificationCenter(),
            customIcon: NotificationVisuals.Letter(0, 0, 32));
        _notificationBadge = new NotificationUnreadBadge { X = 24, Y = -5 };
        notificationButton.AddChild(_notificationBadge);
        RefreshNotificationBadge();
        AddCharacterPanelHitbox();

        // Player updates drive the text and portrait, while the per-frame listener keeps the badge
        // in step with NotificationCenterState.
        Map.OnPlayerUpdate.Add(OnPlayerUpdate);
        AddEventListener(Event.EnterFrame, new Action(RefreshNotificationBadge));
    }

    private void OnPlayerUpdate(Player player)
    {
        _nameShadow.SetText(player.Name);
        _name.SetText(player.Name);
        // A null, empty or whitespace guild becomes an empty string, which clears both guild
        // texts.
        string guild = string.IsNullOrWhiteSpace(player.Guild) ? "" : player.Guild;
        _guildShadow.SetText(guild);
        _guild.SetText(guild);
        _starsText.SetText(player.Stars.ToString());
        _starsIcon.ChangeTexture(TextureHelper.FromUiAtlas(FameUtils.StarsToTextureLookup(player.Stars)));
        _skin.SetAppearance(player.Type, player.Skin, player.Texture1Id, player.Texture2Id);
    }

    private void AddCharacterPanelHitbox()
    {
        // A nearly transparent (alpha 0.01) mouse-enabled rect covering the 214x48 character area
        // catches clicks there. StopImmediatePropagation stops other listeners from also handling
        // the click.
        var hitbox = new ColorRect(new ColorRectConfig
        {
            Width = CharacterInfoWidth,
            Height = PanelHeight,
            Color = 0x000000,
            Alpha = 0.01f,
            MouseEnabled = true
        });
        hitbox.AddEventListener<MouseEvent>(MouseEvent.LeftClick, args =>
        {
            args.StopImmediatePropagation();
            ToggleCharacterDropdown();
        });
        AddChild(hitbox);
    }

    private void ToggleCharacterDropdown()
    {
        // A second click on an open dropdown closes it instead of rebuilding it.
        if (_characterDropdown != null)
        {
            HideCharacterDropdown();
            return;
        }

        CharacterListData? charList = GlobalData.Get<CharacterListData>();
        // With no usable cached list, ShowCharacterDropdown is registered for the event returned
        // by AppRequests.GetCharList(), so the dropdown opens when that fires instead of now.
        if (charList == null || charList.Characters.Length == 0)
        {
            AddEventListener(AppRequests.GetCharList(), ShowCharacterDropdown);
            return;
        }

        ShowCharacterDropdown();
    }

    private void ShowCharacterDropdown()
    {
        // Any existing dropdown is removed first, so a repeated call replaces it instead of
        // stacking a second copy.
        HideCharacterDropdown();

        Character[]? characters = GlobalData.Get<CharacterListData>()?.Characters;
        if (characters == null || characters.Length == 0)
        {
            return;
        }

        // Characters with id 0 or below are dropped. The selected character sorts first, because
        // descending order puts true before false. The rest sort by level, then fame, both highest
        // first. Example: ids 5 (selected, Lv 3), 7 (Lv 20), 9 (Lv 20, more fame) give 5, 9, 7.
        Character[] displayedCharacters = characters
            .Where(character => character.Id > 0)
            .OrderByDescending(character => character.Id == GlobalData.SelectedCharacterId)
            .ThenByDescending(character => character.Level)
            .ThenByDescending(character => character.CurrentFame)
            .ToArray();
        if (displayedCharacters.Length == 0)
        {
            return;
        }

        // Example with a screen height of 720: 720 - 48 - 38 - 52 = 582, and 582 / 52 = 11, so up
        // to min(8, 11) = 8 rows, further capped by the character count. With 3 characters the
        // height is 38 + 3 * 52 + 48 = 242. Math.Max keeps at least one row on very short screens.
        int availableHeight = Settings.ScreenHeight.Value - PanelHeight - DropdownHeaderHeight - CharacterRowHeight;
        int visibleCount = Math.Max(1, availableHeight / CharacterRowHeight);
        int rows = Math.Min(Math.Min(8, visibleCount), displayedCharacters.Length);
        int height = DropdownHeaderHeight + rows * CharacterRowHeight + PanelHeight;
        // Y = 52 places the dropdown just below the 48-pixel panel.
        _characterDropdown = new Sprite
        {
            X = 0,
            Y = CharacterRowHeight,
            MouseEnabled = true
        };
        // An outer rect and an inner rect inset by one pixel form a 1-pixel border. A 3-pixel
        // strip is then drawn along the top edge.
        _characterDropdown.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = DropdownWidth,
            Height = height,
            Color = 0x15161A,
            Alpha = 0.98f,
            MouseEnabled = true
        }));
        _characterDropdown.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 1,
            Y = 1,
            Width = DropdownWidth - 2,
            Height = height - 2,
            Color = 0x24252A,
            Alpha = 0.98f,
            MouseEnabled = true
        }));
        _characterDropdown.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 1,
            Y = 1,
            Width = DropdownWidth - 2,
            Height = 3,
            Color = 0xA93434
        }));
        _characterDropdown.AddChild(new SimpleText(new TextConfig
        {
            Text = "SWITCH CHARACTER",
            X = 14,
            Y = 13,
            FontSize = 15,
            FontType = FontType.Default_Bold,
            Color = 0xFFFFFF,
            Anchor = UiAnchor.TopLeft,
            OutlineThickness = 1
        }));
        // Shows rows shown over total, e.g. "8/12"; characters past the shown rows cannot be
        // picked from this list.
        _characterDropdown.AddChild(new SimpleText(new TextConfig
        {
            Text = $"{rows}/{displayedCharacters.Length}",
            X = DropdownWidth - 14,
            Y = 13,
            FontSize = 13,
            FontType = FontType.Default_Bold,
            Color = 0x9FA3AC,
            Anchor = UiAnchor.Right,
            OutlineThickness = 1
        }));

        for (int i = 0; i < rows; i++)
        {
            AddCharacterDropdownRow(_characterDropdown, displayedCharacters[i], i);
        }

        // Sits in the 48-pixel footer, 4 pixels below the last row. It closes the dropdown before
        // toggling achievements.
        _characterDropdown.AddChild(new GameWindowButton(
            "Achievements", 268, 34,
            () =>
            {
                HideCharacterDropdown();
                Map.GameSprite?.ToggleAchievements();
            },
            16
        )
        {
            X = 12,
            Y = DropdownHeaderHeight + rows * CharacterRowHeight + 4
        });
        AddChild(_characterDropdown);
    }

    private void HideCharacterDropdown()
    {
        if (_characterDropdown == null)
        {
            return;
        }

        // Removing the child and nulling the field together keeps the null check in
        // ToggleCharacterDropdown true to what is shown.
        RemoveChild(_characterDropdown);
        _characterDropdown = null;
    }

    private void AddCharacterDropdownRow(Sprite parent, Character character, int index)
    {
        // Position relative to the dropdown: 38 + index * 52, so index 2 lands at y = 142.
        int y = DropdownHeaderHeight + index * CharacterRowHeight;
        bool active = character.Id == GlobalData.SelectedCharacterId;
        var row = new Sprite { X = 2, Y = y, MouseEnabled = true };
        // The background is kept so the hover handlers can recolor it. The active row uses its own
        // base and hover colors, gets a 4-pixel accent strip and an "ON" label.
        ColorRect background = row.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = DropdownWidth - 4,
            Height = CharacterRowHeight - 2,
            Color = active ? 0x383121U : 0x292A2FU,
            Alpha = 0.96f,
            MouseEnabled = true
        }));
        if (active)
        {
            row.AddChild(new ColorRect(new ColorRectConfig
            {
                Width = 4,
                Height = CharacterRowHeight - 2,
                Color = 0xE2B33A
            }));
        }

        AddCharacterIcon(row, character, 13, 8, 34);

        row.AddChild(new SimpleText(new TextConfig
        {
            Text = GetClassName(character),
            X = 58,
            Y = 14,
            FontSize = 17,
            FontType = FontType.Default_Bold,
            Color = active ? 0xFFFF8FU : 0xFFFFFFU,
            Anchor = UiAnchor.Left,
            OutlineThickness = 1,
            MaxWidth = DropdownWidth - 150
        }));
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Lv {character.Level}  {character.CurrentFame} fame",
            X = 58,
            Y = GuildY,
            FontSize = 13,
            FontType = FontType.Default_Bold,
            Color = 0xCFCFCF,
            Anchor = UiAnchor.Left,
            OutlineThickness = 1,
            MaxWidth = DropdownWidth - 102
        }));
        if (active)
        {
            row.AddChild(new SimpleText(new TextConfig
            {
                Text = "ON",
                X = DropdownWidth - 16,
                Y = 26,
                FontSize = 12,
                FontType = FontType.Default_Bold,
                Color = 0xFFFF8F,
                Anchor = UiAnchor.CenterRight,
                OutlineThickness = 1
            }));
        }

        // The MouseOut colors must match the ones used at creation, or a row changes color after
        // the first hover.
        row.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () => background.SetColor(active ? 0x494029U : 0x36383EU));
        row.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => background.SetColor(active ? 0x383121U : 0x292A2FU));
        // The click is stopped here so no other listener acts on it, and then the row's character
        // id is passed on.
        row.AddEventListener<MouseEvent>(MouseEvent.LeftClick, args =>
        {
            args.StopImmediatePropagation();
            SelectCharacter(character.Id);
        });
        parent.AddChild(row);
    }

    private static void AddCharacterIcon(Sprite parent, Character character, int x, int y, int size)
    {
        CharacterPortraitRect icon = CharacterPortraits.Create(character, size, x, y);
        // Only for the selected character, and only when the local player's type equals the
        // character's class, the portrait takes the live skin and textures from the local player
        // instead of the stored character data.
        if (character.Id == GlobalData.SelectedCharacterId &&
            Map.LocalPlayer is { } local &&
            local.Type == character.ObjectType)
        {
            icon.SetAppearance(local.Type, local.Skin, local.Texture1Id, local.Texture2Id);
        }

        parent.AddChild(icon);
    }

    private void SelectCharacter(int characterId)
    {
        HideCharacterDropdown();
        // The dropdown closes in every case, but ids of 0 or below and the already-selected
        // character send nothing.
        if (characterId <= 0 || characterId == GlobalData.SelectedCharacterId)
        {
            return;
        }

        // The id is set before the packet is queued, so a dropdown opened afterwards marks the new
        // character active even before any reply.
        GlobalData.SelectedCharacterId = characterId;
        PlayerText packet = BasePacket<PlayerText>.CreatePacket();
        // The switch is requested as chat-style command text in a PlayerText packet, not as a
        // dedicated packet type.
        packet.Text = $"/switchchar {characterId}";
        Client.QueuePacket(packet);
    }

    /// <summary>
    /// Fallback chain: a non-blank DisplayName first, then the entry's ObjectId, then the hex type.
    /// For example, type 782 with no library entry gives "Class 0x030E".
    /// </summary>
    private static string GetClassName(Character character)
    {
        return ObjectLibrary.TypeToObjectProps.TryGetValue(character.ObjectType, out ObjectProperties? props) && !string.IsNullOrWhiteSpace(props.DisplayName) ? props.DisplayName
            : ObjectLibrary.TypeToObjectProps.TryGetValue(character.ObjectType, out props) ? props.ObjectId
            : $"Class 0x{character.ObjectType:X4}";
    }

    private Sprite AddLauncherButton(
        int index,
        string atlasName,
        string fallbackText,
        uint fallbackColor,
        Action onClick,
        ushort objectType = 0,
        Sprite? customIcon = null)
    {
        // Each call captures its own pressed flag, so every button keeps its own state. Only
        // MouseOver reads it, to skip the hover tint while the button is held.
        bool pressed = false;
        var button = new Sprite
        {
            X = LauncherStartX + index * (ButtonSize + ButtonGap),
            Y = 0,
            MouseEnabled = true
        };
        // The frame is always added. Its content is chosen in order: customIcon, then objectType,
        // then atlasName, and otherwise the fallback text.
        var frame = new NineSliceImage("Inventory/Slot", ButtonSize, ButtonSize,
            64, 20, true, 0, 0, false, 2, 1f);
        frame.SetTint(ButtonTint);
        button.AddChild(frame);
        Sprite? iconGroup = null;
        SimpleText? text = null;
        if (customIcon != null)
        {
            iconGroup = new Sprite { X = 8, Y = 8 };
            iconGroup.AddChild(customIcon);
            button.AddChild(iconGroup);
        }
        else if (objectType != 0)
        {
            iconGroup = new Sprite { X = 8, Y = 8 };
            iconGroup.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(objectType),
                X = 0,
                Y = 0,
                Width = 32,
                Height = 32,
                OutlineEnabled = true,
                OutlineThickness = 1,
                GlowEnabled = false
            }));
            button.AddChild(iconGroup);
        }
        else if (!string.IsNullOrEmpty(atlasName))
        {
            iconGroup = new Sprite { X = 8, Y = 8 };
            // Four black copies offset by one pixel left, right, up and down are drawn first, then
            // the icon itself in iconGroup, giving a 1-pixel outline.
            AddOutlinedUiIcon(iconGroup, atlasName, 0, 0, 0, 32, 32);
            AddUiIcon(atlasName, 0, 0, 0, 32, 32, iconGroup);
            button.AddChild(iconGroup);
        }
        else
        {
            text = new SimpleText(new TextConfig
            {
                Text = fallbackText,
                X = 24,
                Y = 24,
                FontSize = 27,
                FontType = FontType.Default_Bold,
                Color = fallbackColor,
                Anchor = UiAnchor.Center,
                OutlineThickness = 1
            });
            button.AddChild(text);
        }

        button.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
        {
            if (!pressed)
                frame.SetTint(ButtonHoverTint);
        });
        button.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () =>
        {
            pressed = false;
            // MouseOut cancels a press and moves the content back to its rest offset. LeftDown
            // shifts it one pixel down and right for a pushed look.
            if (iconGroup != null)
            {
                iconGroup.X = 8;
                iconGroup.Y = 8;
            }

            if (text != null)
            {
                text.X = 24;
                text.Y = 24;
            }

            frame.SetTint(ButtonTint);
        });
        button.AddEventListener<MouseEvent>(MouseEvent.LeftDown, () =>
        {
            pressed = true;
            if (iconGroup != null)
            {
                iconGroup.X = 9;
                iconGroup.Y = 9;
            }

            if (text != null)
            {
                text.X = 25;
                text.Y = 25;
            }

            frame.SetTint(ButtonPressedTint);
        });
        button.AddEventListener<MouseEvent>(MouseEvent.LeftUp, () =>
        {
            pressed = false;
            if (iconGroup != null)
            {
                iconGroup.X = 8;
                iconGroup.Y = 8;
            }

            if (text != null)
            {
                text.X = 24;
                text.Y = 24;
            }

            // The hover tint is used rather than the idle one because the pointer is still over
            // the button when the mouse is released.
            frame.SetTint(ButtonHoverTint);
        });
        button.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
        {
            // The click sound plays before the action. The action is skipped if onClick is null.
            SoundUtils.PlayButtonClick();
            onClick?.Invoke();
        });
        AddChild(button);
        return button;
    }

    private void RefreshNotificationBadge()
    {
        // Polled every frame, but SetCount runs only when the count differs from the last value
        // pushed.
        int unreadCount = NotificationCenterState.UnreadCount;
        if (unreadCount == _lastUnreadCount)
        {
            return;
        }

        _lastUnreadCount = unreadCount;
        _notificationBadge.SetCount(unreadCount);
    }

    private void AddOutlinedUiIcon(Sprite parent, string atlasName, int textureIndex, int x, int y, int width, int height)
    {
        TextureInfo texture = TextureHelper.FromUiAtlas(atlasName, textureIndex);
        AddShadowIcon(parent, texture, x - 1, y, width, height);
        AddShadowIcon(parent, texture, x + 1, y, width, height);
        AddShadowIcon(parent, texture, x, y - 1, width, height);
        AddShadowIcon(parent, texture, x, y + 1, width, height);
    }

    private static void AddShadowIcon(Sprite parent, TextureInfo texture, int x, int y, int width, int height)
    {
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = texture,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            OutlineEnabled = false,
            GlowEnabled = false
        })
        {
            // All three color factors are zero, so each copy acts as a dark silhouette behind the
            // real icon.
            ColorTransformation = new ColorTransform(0f, 0f, 0f)
        };

        parent.AddChild(icon);
    }

    private ObjectRect AddUiIcon(string atlasName, int textureIndex, int x, int y, int width, int height, Sprite? parent = null)
    {
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas(atlasName, textureIndex),
            X = x,
            Y = y,
            Width = width,
            Height = height,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        (parent ?? this).AddChild(icon);
        // The icon is added to this sprite when no parent is given, and returned so callers such
        // as the star display can swap its texture later.
        return icon;
    }
}
