/*
 * Lists the account's characters from the last character-list request: each living character with
 * PLAY, a new-character slot while a slot is free (it opens the class picker), then the dead
 * characters, whose DETAILS opens their record. PLAY selects the character and fades to the game
 * screen; BACK returns to the title screen.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.Libraries;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Networking;
using RenlaLio.Screens.Components;
using RenlaLio.Screens.Components.CharacterList;
using RenlaLio.Screens.Components.Containers;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Scrollbars;
using RenlaLio.Utils;
using System.Globalization;

namespace RenlaLio.Screens;

public sealed class CharacterListScreen : ResponsiveTitleScreen
{
    private const int ListWidth = 1160;
    private const int RowWidth = 1130;
    private const int RowHeight = 74;
    private const int RowStep = 86;

    public CharacterListScreen() : base(ScreenType.Other)
    {
        LayoutMenu();
    }

    protected override void LayoutMenu()
    {
        // Clearing Surface first means another call rebuilds the screen instead of stacking a
        // second copy on top.
        Surface.RemoveChildren();
        // Centres the 1160-wide list: on a 1920-wide layout, left is (1920 - 1160) / 2 = 380.
        int left = (LayoutWidth - ListWidth) / 2;
        // With no stored character-list data, the screen sees zero characters and zero slots, so
        // no rows are built and the unavailable message shows below.
        var data = GlobalData.Get<CharacterListData>();
        var characters = data?.Characters ?? [];
        int maxCharacters = data?.MaxNumChars ?? 0;

        Surface.AddChild(new IconTitle("Characters", 32, LayoutWidth - 420) { X = LayoutWidth / 2, Y = 82 });
        Surface.AddChild(new TitleMenuButton("BACK", 120, 46, 22, () => ScreenManager.FadeTo(new TitleScreen()), anchor: UiAnchor.Center)
        {
            X = left,
            Y = 78
        });
        MenuUi.Rect(Surface, 0, 136, LayoutWidth, 3, 0x565656);
        MenuUi.Text(Surface, $"{characters.Length} of {maxCharacters} character slots used", LayoutWidth / 2, 156, 20, 0xE7EDA3, UiAnchor.N, 1000);

        // Rows go in this order: living characters, then at most one new-character slot, then the
        // graveyard. Each row's y is its index times RowStep.
        var rows = new List<(CharacterRectType Type, Character Character)>();
        rows.AddRange(characters.Select(character => (CharacterRectType.Character, character)));
        // Only one creation row is offered, however many slots are free.
        if (characters.Length < maxCharacters) rows.Add((CharacterRectType.NewCharacter, null));
        rows.AddRange((data?.Graveyard ?? []).Select(character => (CharacterRectType.GraveyardCharacter, character)));

        // The view fills the layout from y 200 down to 36 pixels above the bottom, but never drops
        // below 120 pixels. A 900-high layout gives 664.
        int viewHeight = Math.Max(120, LayoutHeight - 236);
        var viewport = Surface.AddChild(new Container(new ContainerConfig { X = left, Y = 200, Width = ListWidth, Height = viewHeight, EnableClip = true }));
        var list = viewport.AddChild(new Container());
        for (int i = 0; i < rows.Count; i++)
            list.AddChild(CreateRow(rows[i].Type, rows[i].Character, i * RowStep));

        // Example: eight rows take 8 × 86 = 688 pixels, which is more than a 664-pixel view, so a
        // scrollbar is added. The 12-pixel gap after the last row is counted too.
        int content = rows.Count * RowStep;
        if (content > viewHeight)
        {
            // Scrolling moves the inner list up by the scroll value while the clipping viewport
            // stays in place. One step is one row.
            viewport.AddChild(new VerticalScrollBar(viewport, new VerticalScrollBarConfig
            {
                X = 1148,
                Width = 14,
                Height = viewHeight,
                TotalContentHeight = content,
                VisibleContentHeight = viewHeight,
                ScrollStep = RowStep,
                OnValueChanged = value => list.Y = -value
            }));
        }
        // With no rows at all, a message is centred in the viewport instead.
        if (rows.Count == 0)
            MenuUi.Text(viewport, "Character data unavailable.", 580, 60, 26, 0xCFCFCF, UiAnchor.Center);
    }

    /// <summary>
    /// Builds one 1130-wide row at y inside the list. For NewCharacter rows the character is null
    /// and is never read.
    /// </summary>
    private Sprite CreateRow(CharacterRectType type, Character character, int y)
    {
        var row = new Container(new ContainerConfig { Y = y, Width = RowWidth, Height = RowHeight });
        // Hit by the pointer, so the wheel over a row reaches the list's scrollbar.
        row.MouseEnabled = true;
        // Layers a 1-pixel edge, a translucent inner fill, and a 4-pixel left stripe that is grey
        // for dead characters and the accent colour otherwise.
        MenuUi.Rect(row, 0, 0, RowWidth, RowHeight, 0x3A3C42);
        MenuUi.Rect(row, 1, 1, RowWidth - 2, RowHeight - 2).Alpha = MenuUi.TranslucentSurfaceAlpha;
        MenuUi.Rect(row, 1, 1, 4, RowHeight - 2, type == CharacterRectType.GraveyardCharacter ? 0x5A5C62u : MenuUi.Accent);

        if (type == CharacterRectType.NewCharacter)
        {
            MenuUi.Text(row, "New Character", 40, RowHeight / 2, 26, 0xFFFFFF, UiAnchor.LeftCenter, 600);
            row.AddChild(new TitleMenuButton("CREATE", 170, 50, 24, () => OverlayManager.Set(new ClassContainer()), anchor: UiAnchor.Center)
            {
                X = RowWidth - 190,
                Y = (RowHeight - 50) / 2
            });
            return row;
        }

        string className = ClassName(character.ObjectType);
        bool dead = type == CharacterRectType.GraveyardCharacter;
        row.AddChild(CharacterPortraits.Create(character, 56, 44, RowHeight / 2, UiAnchor.Center));
        MenuUi.Text(row, dead ? className + " (dead)" : className, 90, 10, 26, dead ? 0xBFC2C9u : 0xFFFFFFu, UiAnchor.TopLeft, 520);
        // Fame uses invariant grouping, so 1234 shows as "1,234 fame" in any locale.
        string details = $"Level {character.Level}   {character.CurrentFame.ToString("N0", CultureInfo.InvariantCulture)} fame";
        // DeadAt is in Unix seconds. Zero or less means there is no death time, so no date is
        // appended.
        if (dead && character.DeadAt > 0)
            details += "   died " + DateTimeOffset.FromUnixTimeSeconds(character.DeadAt).ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        MenuUi.Text(row, details, 90, 44, 18, 0xAEB1B8, UiAnchor.TopLeft, 620);
        // The DETAILS overlay receives the class name already resolved above.
        row.AddChild(new TitleMenuButton(dead ? "DETAILS" : "PLAY", 170, 50, 24,
            dead ? () => OverlayManager.Set(new GraveyardDetailsContainer(character, className)) : () => Play(character),
            anchor: UiAnchor.Center)
        {
            X = RowWidth - 190,
            Y = (RowHeight - 50) / 2
        });
        return row;
    }

    /// <summary>
    /// Stores the chosen character's id and class, clears any stored DeathData and names Nexus as
    /// the world to join, then fades to the game screen.
    /// </summary>
    private static void Play(Character character)
    {
        GlobalData.SelectedCharacterId = character.Id;
        GlobalData.CharacterType = character.ObjectType;
        GlobalData.Remove<DeathData>();
        Client.PendingWorldName = "Nexus";
        // When SfxChannel is null no sound plays, but the screen still switches.
        Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("char_select"));
        ScreenManager.FadeToScreen(new GameScreen());
    }

    /// <summary>
    /// Uses the display name when the library knows the type and the name isn't blank. Otherwise it
    /// builds a hex label: type 768 gives "Class 0x0300".
    /// </summary>
    private static string ClassName(ushort objectType) =>
        ObjectLibrary.TypeToObjectProps.TryGetValue(objectType, out var props) && !string.IsNullOrWhiteSpace(props.DisplayName)
            ? props.DisplayName
            : $"Class 0x{objectType:X4}";
}
