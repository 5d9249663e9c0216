/*
 * Builds a full-screen, click-to-dismiss overlay that presents a dead character's record in two
 * side-by-side panels. The constructor adds a top bar with a title and a BACK button, then
 * BuildIdentityPanel fills the left column and BuildLifetimePanel the right. Escape is handled by
 * a keyboard listener that is registered on the stage once the overlay is added and removed when
 * it leaves, at which point the optional onClosed callback runs. LifetimeDetailsContainer reuses
 * the same layout.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Data;
using RenlaLio.Ui.Components.Panels;
using RenlaLio.Utils;
using OpenTK.Platform;
using System.Globalization;

namespace RenlaLio.Screens.Components.Containers;

public class GraveyardDetailsContainer : Overlay
{
    /// <summary>
    /// Shared geometry: both panels start at Top and span ContentHeight so they line up, and the
    /// right panel's x of 392 is Left plus LeftWidth plus a 20-pixel gap (28 + 344 + 20).
    /// </summary>
    private const int Left = 28;
    private const int Top = 90;
    private const int LeftWidth = 344;
    private const int ContentHeight = 602;

    public override bool DismissOnOutsideClick => true;
    public override bool FullscreenOverlay => true;
    public override bool BlurBackdrop => true;
    public override uint BackdropColor => 0x00000000;
    public override float BackdropAlpha => 0.52f;

    public GraveyardDetailsContainer(Character character, string className, string? playerName = null, Action? onClosed = null)
    {
        MenuUi.Rect(this, 0, 0, 1280, 76, 0x000000).Alpha = 0.58f;
        AddChild(new RenlaLio.Ui.Components.Elements.IconTitle("Character Details", 40, 700)
        {
            X = 640,
            Y = 18
        });
        AddChild(new TitleMenuButton(
            "BACK",
            118,
            46,
            22,
            CloseOverlay,
            anchor: UiAnchor.CenterRight)
        {
            X = 1154,
            Y = 8
        });
        BuildIdentityPanel(character, className, playerName);
        BuildLifetimePanel(character);

        // Stage is only available once the overlay is on stage, so the key listener is attached
        // here rather than in the constructor; the removal below passes the same handler and flag.
        AddEventListener(Event.AddedToStage, () => Stage
            .AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown, true));
        AddEventListener(Event.RemovedFromStage, () =>
        {
            // Stage may already be null during removal, hence the null-conditional; onClosed runs
            // on every removal, whether BACK or Escape triggered it.
            Stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown, true);
            onClosed?.Invoke();
        });
    }

    private void BuildIdentityPanel(Character character, string className, string? playerName)
    {
        MenuUi.Rect(this, Left, Top, LeftWidth, ContentHeight, 0x000000).Alpha = 0.58f;
        MenuUi.Rect(this, Left, Top, LeftWidth, 3, 0xB52D2D);
        MenuUi.Rect(this, 46, 172, 308, 1, 0x494B52);
        // With a player name, the header shows that name and the class name moves to a second
        // line; without one, the class name alone is the header and the subtitle is skipped.
        MenuUi.Text(this, string.IsNullOrWhiteSpace(playerName) ? className : playerName, 200, 110, 27, 0xFFFFFF,
            UiAnchor.TopCenter, 308);
        if (!string.IsNullOrWhiteSpace(playerName))
            MenuUi.Text(this, className, 200, 145, 18, 0xBFC2C9, UiAnchor.TopCenter, 308);
        AddChild(CharacterPortraits.Create(character, 92, 200, 238, UiAnchor.Center));
        MenuUi.Text(this, $"Level {character.Level}", 52, 295, 20, 0xFFFFFF, UiAnchor.TopLeft);
        MenuUi.Text(this, $"Character ID  {character.Id}", 348, 295, 17, 0xAEB1B8, UiAnchor.TopRight);
        MenuUi.Text(this, "FAME", 52, 328, 14, 0xF2B233, UiAnchor.TopLeft);
        MenuUi.Text(this, character.CurrentFame.ToString("N0", CultureInfo.InvariantCulture), 348, 322, 24, 0xFFFFFF,
            UiAnchor.TopRight, 230);
        MenuUi.Rect(this, 46, 360, 308, 1, 0x494B52);
        MenuUi.Text(this, "Created", 52, 376, 15, 0x9FA3AC, UiAnchor.TopLeft);
        MenuUi.Text(this, Date(character.CreatedAt), 348, 374, 16, 0xFFFFFF, UiAnchor.TopRight, 210);
        MenuUi.Text(this, "Died", 52, 406, 15, 0x9FA3AC, UiAnchor.TopLeft);
        MenuUi.Text(this, Date(character.DeadAt), 348, 404, 16, 0xFFFFFF, UiAnchor.TopRight, 210);
        MenuUi.Text(this, "Equipment", 52, 446, 20, 0xFFFFFF, UiAnchor.TopLeft);
        // An unknown object type leaves player null, and every slot type then falls back to 0.
        ObjectLibrary.TypeToObjectProps.TryGetValue(character.ObjectType, out ObjectProperties? player);
        ItemDesc?[] items = new ItemDesc?[4];
        List<int> slots = new();
        for (int i = 0; i < 4; i++)
        {
            // Always four slots: a shorter Equipment array pads with 0, and values outside
            // 1..65535 become null items because GetItem takes a ushort, so an entry of -1 or
            // 70000 shows as empty.
            int itemType = i < character.Equipment.Length ? character.Equipment[i] : 0;
            items[i] = itemType > 0 && itemType <= ushort.MaxValue
                ? ObjectLibrary.GetItem((ushort)itemType) : null;
            slots.Add(player != null && i < player.SlotTypes.Count ? player.SlotTypes[i] : 0);
        }

        var grid = AddChild(new RenlaLio.Game.Components.Hud.Inventory.EquippedGrid(items, slots));
        grid.X = 52;
        grid.Y = 480;
        MenuUi.Text(this, "Final stats", 52, 548, 20, 0xFFFFFF, UiAnchor.TopLeft);
        (string Label, int Value)[] stats =
        {
            ("HP", character.MaxHitPoints), ("MP", character.MaxMagicPoints),
            ("ATK", character.Attack), ("DEF", character.Defense),
            ("SPD", character.Speed), ("DEX", character.Dexterity),
            ("VIT", character.Vitality), ("WIS", character.Wisdom)
        };
        // Lays out the eight stats in a 4-by-2 grid, where i % 4 picks a column 77 px apart and i
        // / 4 picks a row 48 px apart, so DEF (i = 3) lands at x 283, y 583 and SPD (i = 4) at x
        // 52, y 631.
        for (int i = 0; i < stats.Length; i++)
        {
            int x = 52 + i % 4 * 77;
            int y = 583 + i / 4 * 48;
            MenuUi.Text(this, stats[i].Label, x, y, 13, 0x9FA3AC, UiAnchor.TopLeft);
            MenuUi.Text(this, stats[i].Value.ToString("N0", CultureInfo.InvariantCulture), x, y + 17, 18, 0xFFFFFF,
                UiAnchor.TopLeft, 68);
        }
    }

    private void BuildLifetimePanel(Character character)
    {
        MenuUi.Rect(this, 392, Top, 860, ContentHeight, 0x000000).Alpha = 0.58f;
        MenuUi.Rect(this, 392, Top, 860, 3, 0xB52D2D);
        MenuUi.Text(this, "Lifetime & Fame", 416, 108, 26, 0xFFFFFF, UiAnchor.TopLeft);
        MenuUi.Text(this, "Complete history of this character", 1228, 114, 16, 0x9FA3AC, UiAnchor.TopRight, 390);
        MenuUi.Rect(this, 412, 150, 820, 1, 0x494B52);
        // Summary may be null; killedBy is then null and the text reads Unknown, while
        // LifetimeSummaryView receives the null Summary unchanged.
        string? killedBy = character.Summary?.KilledBy;
        MenuUi.Text(this, "Cause of death", 416, 168, 15, 0x9FA3AC, UiAnchor.TopLeft);
        MenuUi.Text(this, string.IsNullOrWhiteSpace(killedBy) ? "Unknown" : killedBy, 1228, 165, 20, 0xFFFFFF,
            UiAnchor.TopRight, 560);
        AddChild(new LifetimeSummaryView(character.Summary, 812, 472) { X = 416, Y = 208 });
    }

    private void OnKeyDown(KeyboardEvent args)
    {
        if (args.Code != Scancode.Escape) return;
        // Stops other handlers from seeing this Escape press, so it only closes this overlay.
        args.StopImmediatePropagation();
        CloseOverlay();
    }

    /// <summary>
    /// Zero or negative timestamps are treated as missing and show Unavailable; otherwise the value
    /// is read as seconds since the Unix epoch and shown in local time, e.g. 86400 is 02 Jan 1970
    /// 00:00 UTC, shifted by the local offset.
    /// </summary>
    private static string Date(int timestamp) =>
        timestamp <= 0
            ? "Unavailable"
            : DateTimeOffset.FromUnixTimeSeconds(timestamp).ToLocalTime().ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>
/// Same layout as the base, but the player name is required and no onClosed callback is passed.
/// </summary>
public sealed class LifetimeDetailsContainer : GraveyardDetailsContainer
{
    public LifetimeDetailsContainer(Character character, string className, string playerName)
        : base(character, className, playerName) { }
}
