/*
 * Shows a full-screen class picker for creating a new character. An EnterFrame handler runs every
 * frame: it passes the wheel's selected class to the info panel and reads the cached character
 * list. It enables the create button only when the client is not connecting, a class is selected
 * and a slot is free, and it refreshes the availability line. The button handler re-checks the
 * same conditions, stores the chosen class in global data and fades to a creation transition
 * screen. Escape closes the overlay through a stage key listener that lives only while the overlay
 * is on stage.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Networking;
using RenlaLio.Screens.Components.CharacterSelection;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Panels;
using RenlaLio.Utils;
using OpenTK.Platform;

namespace RenlaLio.Screens.Components.Containers;

public class ClassContainer : Overlay {
    /// <summary>
    /// The popup rectangle is in absolute stage coordinates, and the other positions below are
    /// absolute too. For example, the info surface at x 184 to 1096 sits inside 160 to 1120 (PopupX
    /// + PopupWidth).
    /// </summary>
    private const int PopupX = 160;
    private const int PopupY = 90;
    private const int PopupWidth = 960;
    private const int PopupHeight = 540;

    public readonly CharacterWheel CharacterWheel;
    public readonly ClassInfo ClassInfo;
    private readonly TitleMenuButton _create;
    private readonly SimpleText _availability;
    /// <summary>
    /// Holds the last availability message shown, so SetText and SetColor run only when the message
    /// changes, not on every frame.
    /// </summary>
    private string? _availabilityText;

    public override bool FullscreenOverlay => true;
    public override bool DismissOnOutsideClick => true;
    public override bool BlurBackdrop => true;
    public override uint BackdropColor => 0x000000;
    public override float BackdropAlpha => 0.34f;

    public ClassContainer() {
        MenuUi.Rect(this, PopupX, PopupY, PopupWidth, PopupHeight).Alpha = 0.84f;
        AddEdges(PopupX, PopupY, PopupWidth, PopupHeight);
        MenuUi.Rect(this, PopupX + 1, PopupY + 1, PopupWidth - 2, 3, 0xB52D2D);

        AddChild(new IconTitle("Create Character", 34, 832) { X = 640, Y = 110 });
        MenuUi.Text(this, "Choose a class and review its role before entering the Nexus.", 192, 151, 15, 0xAEB1B8, maxWidth: 650);
        AddChild(new WindowCloseButton(CloseOverlay) { X = 1064, Y = 98 });

        Sprite infoSurface = MenuUi.Rect(this, 184, 186, 912, 358, 0x000000);
        infoSurface.Alpha = 0.58f;
        infoSurface.MouseEnabled = true;
        AddEdges(184, 186, 912, 358);
        MenuUi.Rect(this, 185, 187, 3, 356, 0xB52D2D);

        ClassInfo = AddChild(new ClassInfo { X = 184, Y = 186 });
        CharacterWheel = AddChild(new CharacterWheel(380, 218) { X = 192, Y = 198 });
        MenuUi.Rect(this, 184, 560, 912, 1, 0x3B3D43);
        _availability = MenuUi.Text(this, "", 192, 585, 16, 0xAEB1B8, maxWidth: 610);
        _create = AddChild(new TitleMenuButton("CREATE CHARACTER", 252, 44, 20, CreateCharacter, false, UiAnchor.Right) { X = 844, Y = 570 });
        AddEventListener(Event.EnterFrame, () => {
            // Stage is null until the overlay is added, and ClassInfo.Update needs its GameTime,
            // so those frames are skipped.
            if (Stage == null)
                return;
            ClassInfo.Update(Stage.GameTime, CharacterWheel.SelectedClass);
            CharacterListData? characters = GlobalData.Get<CharacterListData>();
            bool hasSelection = CharacterWheel.SelectedClass != null;
            // A missing character list counts as having no free slot. With 2 of 3 used a slot is
            // free; with 3 of 3 there is none.
            bool hasCharacterSlot = characters != null && characters.Characters.Length < characters.MaxNumChars;
            _create.SetEnabled(!Client.IsConnecting && hasSelection && hasCharacterSlot);
            // Messages are checked in order: connecting, missing data, slots full, then free
            // count. For example, 1 character of 4 shows "Available slots: 3 of 4".
            string availability = Client.IsConnecting
                ? "Connecting..."
                : characters == null
                    ? "Character data unavailable"
                    : !hasCharacterSlot
                        ? $"Character slots full ({characters.Characters.Length}/{characters.MaxNumChars})"
                        : $"Available slots: {characters.MaxNumChars - characters.Characters.Length} of {characters.MaxNumChars}";
            if (_availabilityText == availability)
                return;
            _availabilityText = availability;
            _availability.SetText(availability);
            // The colour depends only on hasCharacterSlot. Because a null list makes that false,
            // "Character data unavailable" uses the warning colour too.
            _availability.SetColor(hasCharacterSlot ? 0xAEB1B8u : 0xEB7777u, 1f);
        });

        AddEventListener(Event.AddedToStage, () => {
            Stage.AddEventListener(KeyboardEvent.KeyDown, new Action<KeyboardEvent>(OnKeyDown), true);
        });
        AddEventListener(Event.RemovedFromStage, () => {
            // A fresh Action is built for removal. .NET delegates with the same target and method
            // compare equal, so it matches the one added on stage entry.
            Stage?.RemoveEventListener(KeyboardEvent.KeyDown, new Action<KeyboardEvent>(OnKeyDown), true);
        });
    }

    private void OnKeyDown(KeyboardEvent args) {
        if (args.Key == Key.Escape)
            CloseOverlay();
    }

    private void CreateCharacter() {
        CharacterListData? characters = GlobalData.Get<CharacterListData>();
        // Repeats the per-frame checks, because the click can arrive after the connection or slot
        // state changed since the button was last updated.
        if (Client.IsConnecting || CharacterWheel.SelectedClass == null || characters == null || characters.Characters.Length >= characters.MaxNumChars)
            return;

        // The class type is written to global data and also passed to the transition screen. The
        // selected id is reset to 0 and any DeathData is dropped before the screen changes.
        GlobalData.CharacterType = CharacterWheel.SelectedClass.Type;
        GlobalData.SelectedCharacterId = 0;
        GlobalData.Remove<DeathData>();
        Client.PendingWorldName = "Nexus";
        Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("char_select"));
        CloseOverlay();
        ScreenManager.FadeToScreen(new CharacterCreationTransitionScreen(GlobalData.CharacterType));
    }

    /// <summary>
    /// Draws a one-pixel border from four rects. Top and bottom span the full width, and the sides
    /// start at y + 1 with height - 2 so corners are not drawn twice. For 960x540 that gives two
    /// 960x1 lines and two 1x538 lines.
    /// </summary>
    private void AddEdges(int x, int y, int width, int height) {
        MenuUi.Rect(this, x, y, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + height - 1, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + 1, 1, height - 2, 0x3A3C42);
        MenuUi.Rect(this, x + width - 1, y + 1, 1, height - 2, 0x3A3C42);
    }
}
