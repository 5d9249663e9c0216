/*
 * Shows the legends list inside the responsive title layout, with a Back button to the title
 * screen. LayoutMenu rebuilds the surface on each call but reuses the single LegendsView, so the
 * view's own state survives relayouts. Choosing an entry fades the surface out, hides it and opens
 * a details overlay. RestoreAfterDetails fades the surface back in, and _detailsTransitioning
 * blocks other selections from the start of the fade-out until the fade-in ends.
 */
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

namespace RenlaLio.Screens;

public sealed class LegendsTitleScreen : ResponsiveTitleScreen
{
    private readonly LegendsView _legends;
    private bool _detailsTransitioning;

    public LegendsTitleScreen() : base(ScreenType.Other)
    {
        _legends = new LegendsView(height: 504, OpenDetails);
        LayoutMenu();
    }

    protected override void LayoutMenu()
    {
        Surface.RemoveChildren();
        var shade = MenuUi.Rect(Surface, 0, 0, LayoutWidth, 76, 0x000000);
        shade.Alpha = 0.58f;
        Surface.AddChild(new IconTitle("Legends", 40, LayoutWidth - 320) { X = LayoutWidth / 2, Y = 26 });
        Surface.AddChild(new TitleMenuButton("BACK", 104, 38, 18, () => ScreenManager.FadeTo(new TitleScreen()), centerIcon: false, anchor: Alloy.UiLib.Enums.UiAnchor.W) { X = 44, Y = 8 });
        MenuUi.Rect(Surface, 24, 74, LayoutWidth - 48, 1, 0x464950);
        // This centres the 1160-wide view, so a 1280-wide layout gives X = 60.
        _legends.X = (LayoutWidth - 1160) / 2;
        _legends.Y = 88;
        // The panel height leaves 88 units for the header above it and 24 below it.
        _legends.ResizePanel(LayoutHeight - 112);
        Surface.AddChild(_legends);
    }

    private void OpenDetails(LegendEntry entry)
    {
        if (_detailsTransitioning) return;
        _detailsTransitioning = true;
        // The details overlay gets the object ID, or "Character" when the type is unknown to the
        // library.
        var className = ObjectLibrary.TypeToObjectProps.TryGetValue(entry.Character.ObjectType, out var props)
            ? props.ObjectId
            : "Character";
        SpriteUtils.AddAlphaTween(Surface, Surface.Alpha, 0f, 180, Alloy.UiLib.Extra.Easing.Linear, onFinish: () =>
        {
            Surface.Visible = false;
            OverlayManager.Set(new Components.Containers.GraveyardDetailsContainer(
                entry.Character,
                className,
                entry.Name,
                RestoreAfterDetails));
        });
    }

    private void RestoreAfterDetails()
    {
        Surface.Visible = true;
        SpriteUtils.AddAlphaTween(Surface, 0f, 1f, 240, Alloy.UiLib.Extra.Easing.Linear, onFinish: () => _detailsTransitioning = false);
    }
}
